using System.Text.Json.Serialization;

namespace Synolin.DownloadManager.Core.Domain.Models;

/// <summary>
/// Offsets are inclusive: a segment from 0 to 99 holds 100 bytes. EndOffset below StartOffset marks
/// an unknown or empty range.
/// </summary>
public sealed class DownloadSegment
{
    public int Index { get; set; }

    public long StartOffset { get; set; }

    public long CurrentOffset { get; set; }

    public long EndOffset { get; set; }

    public SegmentStatus Status { get; set; }

    public double CurrentSpeedBytesPerSec { get; set; }

    public string? LastError { get; set; }

    [JsonIgnore]
    public DownloadSegment? StolenFrom { get; set; }

    /// <summary>
    /// With a known end the count is clamped to the segment size; with an unknown end it only stops
    /// below zero. Example: start 100, current 150, end 199 gives 50.
    /// </summary>
    [JsonIgnore]
    public long DownloadedBytes => EndOffset < StartOffset
        ? Math.Max(0L, CurrentOffset - StartOffset)
        : Math.Clamp(CurrentOffset - StartOffset, 0L, TotalBytes);

    [JsonIgnore]
    public long TotalBytes => EndOffset < StartOffset
        ? 0L
        : EndOffset - StartOffset + 1L;

    /// <summary>
    /// Example: current 150, end 199 leaves 50; a current past the end gives 0.
    /// </summary>
    [JsonIgnore]
    public long RemainingBytes => EndOffset < CurrentOffset
        ? 0L
        : EndOffset - CurrentOffset + 1L;

    [JsonIgnore]
    public double ProgressPercent => TotalBytes > 0
        ? Math.Clamp((double)DownloadedBytes / TotalBytes * 100d, 0d, 100d)
        : Status == SegmentStatus.Completed ? 100d : 0d;

    /// <summary>
    /// StolenFrom is left out, so a clone never links back to another segment.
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
