/*
 * One byte range of a multi-connection download, with its progress and the figures derived from
 * its offsets. Offsets are inclusive at both ends, and only the stored fields go to JSON; the
 * computed sizes and the StolenFrom link do not.
 */
using System.Text.Json.Serialization;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed class DownloadSegment
{
    public int Index { get; set; }
    public long StartOffset { get; set; }
    public long CurrentOffset { get; set; }
    /// <summary>
    /// Inclusive: StartOffset 0 and EndOffset 99 give TotalBytes 100; with CurrentOffset 40,
    /// DownloadedBytes is 40 and RemainingBytes is 60.
    /// </summary>
    public long EndOffset { get; set; }
    public SegmentStatus Status { get; set; } = SegmentStatus.Pending;
    public double CurrentSpeedBytesPerSec { get; set; }
    public string? LastError { get; set; }

    [JsonIgnore]
    public DownloadSegment? StolenFrom { get; set; }

    [JsonIgnore]
    public long DownloadedBytes
    {
        get
        {
            // When EndOffset is below StartOffset the range has no set size, so the count is only
            // floored at zero, not capped.
            if (EndOffset < StartOffset)
            {
                return Math.Max(0, CurrentOffset - StartOffset);
            }

            return Math.Clamp(CurrentOffset - StartOffset, 0, TotalBytes);
        }
    }

    [JsonIgnore]
    public long TotalBytes
    {
        get
        {
            if (EndOffset < StartOffset)
            {
                return 0;
            }

            return EndOffset - StartOffset + 1;
        }
    }

    [JsonIgnore]
    public long RemainingBytes
    {
        get
        {
            // CurrentOffset past EndOffset means the range is finished, so 0 is returned instead
            // of a negative count.
            if (EndOffset < CurrentOffset)
            {
                return 0;
            }

            return EndOffset - CurrentOffset + 1;
        }
    }

    [JsonIgnore]
    public double ProgressPercent
    {
        get
        {
            if (TotalBytes <= 0)
            {
                return Status == SegmentStatus.Completed ? 100 : 0;
            }

            return Math.Clamp((double)DownloadedBytes / TotalBytes * 100d, 0, 100);
        }
    }

    /// <summary>
    /// Copies every stored field but not StolenFrom, so the copy carries no link to another
    /// segment.
    /// </summary>
    public DownloadSegment Clone()
    {
        return new DownloadSegment
        {
            Index = Index,
            StartOffset = StartOffset,
            CurrentOffset = CurrentOffset,
            EndOffset = EndOffset,
            Status = Status,
            CurrentSpeedBytesPerSec = CurrentSpeedBytesPerSec,
            LastError = LastError
        };
    }
}
