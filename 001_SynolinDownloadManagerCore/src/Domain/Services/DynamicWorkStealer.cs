/*
 * Divides the byte ranges of one file among download workers, doing all list changes inside the
 * caller's lock object. AcquireNextOrStealSegment first hands out an idle segment. When none is
 * idle and the server supports ranges, it cuts the busy segment with the most bytes left in two
 * and hands out the tail. TrySplitLargestRemainingSegment splits the same way without claiming the
 * tail. TryRollbackStolenSegment merges an unused tail back while its source is still adjacent and
 * running.
 */
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// Implements dynamic work-stealing: when an idle segment exists, split the largest
/// remaining tail so that two threads can work in parallel on the unfinished region.
/// </summary>
public static class DynamicWorkStealer
{
    /// <summary>
    /// 512 KiB; a segment needs at least twice this left before it is split, so each half starts
    /// with about this much.
    /// </summary>
    public const long DefaultMinSplitRemainderBytes = 512 * 1024;

    /// <summary>
    /// Tries to split the active segment with the largest remaining work and reserve
    /// the tail as a new pending segment. Returns null if no splittable candidate exists.
    /// </summary>
    public static DownloadSegment? TrySplitLargestRemainingSegment(
        IList<DownloadSegment> segments,
        object segmentLock,
        int newSegmentIndex,
        long minSplitRemainderBytes = DefaultMinSplitRemainderBytes)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(segmentLock);

        var minRemainder = Math.Max(1, minSplitRemainderBytes);

        lock (segmentLock)
        {
            var largest = FindLargestSplittableSegment(segments, minRemainder);
            if (largest is null)
            {
                return null;
            }

            // The tail returns Pending and unclaimed, so AcquireNextOrStealSegment can later hand
            // it out as idle.
            return SplitSegmentLocked(segments, largest, newSegmentIndex);
        }
    }

    /// <summary>
    /// Finds a pending/paused/failed segment to work on, or steals the largest remaining
    /// tail from an active segment if none are idle. Marks the claimed segment as Connecting
    /// under the same lock so no other worker can claim it simultaneously.
    /// </summary>
    public static DownloadSegment? AcquireNextOrStealSegment(
        IList<DownloadSegment> segments,
        object segmentLock,
        bool supportsRange,
        long minSplitRemainderBytes = DefaultMinSplitRemainderBytes)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(segmentLock);

        lock (segmentLock)
        {
            // Idle means Pending, Paused or Failed with bytes left, or with a negative EndOffset.
            // Marking it Connecting inside the lock stops two workers from claiming it; its old
            // error is cleared.
            var idle = segments.FirstOrDefault(s =>
                (s.Status is SegmentStatus.Pending or SegmentStatus.Paused or SegmentStatus.Failed) &&
                (s.EndOffset < 0 || s.RemainingBytes > 0));

            if (idle is not null)
            {
                idle.Status = SegmentStatus.Connecting;
                idle.LastError = null;
                return idle;
            }

            if (!supportsRange)
            {
                // Single-connection fallback — no stealing.
                return null;
            }

            var minRemainder = Math.Max(1, minSplitRemainderBytes);
            var largest = FindLargestSplittableSegment(segments, minRemainder);
            if (largest is null)
            {
                return null;
            }

            // One past the highest index, so the new index never clashes even though list order
            // follows StartOffset, not Index.
            var newIndex = segments.Count == 0 ? 0 : segments.Max(s => s.Index) + 1;
            var tail = SplitSegmentLocked(segments, largest, newIndex);
            tail.Status = SegmentStatus.Connecting;
            return tail;
        }
    }

    private static DownloadSegment? FindLargestSplittableSegment(
        IList<DownloadSegment> segments,
        long minSplitRemainderBytes)
    {
        DownloadSegment? largest = null;
        var largestRemaining = 0L;

        foreach (var s in segments)
        {
            // A segment whose end lies before its start, including one with a negative EndOffset,
            // has no fixed range to split.
            if (s.EndOffset < s.StartOffset)
            {
                continue;
            }

            if (s.Status is not (SegmentStatus.Connecting or SegmentStatus.Downloading or SegmentStatus.Pending))
            {
                continue;
            }

            var remaining = s.RemainingBytes;
            // With the default minimum, a segment with 800 KiB left is skipped and 1 MiB
            // qualifies; the strict comparison below keeps the earliest segment on ties.
            if (remaining < minSplitRemainderBytes * 2)
            {
                continue;
            }

            if (remaining > largestRemaining)
            {
                largest = s;
                largestRemaining = remaining;
            }
        }

        return largest;
    }

    private static DownloadSegment SplitSegmentLocked(
        IList<DownloadSegment> segments,
        DownloadSegment largest,
        int newSegmentIndex)
    {
        // At CurrentOffset 1,000,000 with RemainingBytes 2,000,000 the split point is 2,000,000,
        // so the tail runs from there to the old EndOffset and the source now ends at 1,999,999.
        // The division rounds down.
        var splitPoint = largest.CurrentOffset + (largest.RemainingBytes / 2);

        var newSegment = new DownloadSegment
        {
            Index = newSegmentIndex,
            StartOffset = splitPoint,
            CurrentOffset = splitPoint,
            EndOffset = largest.EndOffset,
            Status = SegmentStatus.Pending,
            StolenFrom = largest
        };

        largest.EndOffset = splitPoint - 1;

        // Insert sorted by StartOffset to preserve disk layout order.
        var insertIndex = 0;
        while (insertIndex < segments.Count && segments[insertIndex].StartOffset < newSegment.StartOffset)
        {
            insertIndex++;
        }

        segments.Insert(insertIndex, newSegment);
        return newSegment;
    }

    /// <summary>
    /// Gives a stolen segment's range back to its original owner while that owner is
    /// still active and no data has been written to the stolen segment.
    /// </summary>
    public static bool TryRollbackStolenSegment(
        IList<DownloadSegment> segments,
        object segmentLock,
        DownloadSegment stolen)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(segmentLock);
        ArgumentNullException.ThrowIfNull(stolen);

        lock (segmentLock)
        {
            if (stolen.DownloadedBytes != 0)
            {
                return false;
            }

            var original = stolen.StolenFrom;
            // The source must still be in the list and end just before the tail; if it was split
            // again since then, merging would overlap the newer tail.
            if (original is null || !segments.Contains(original) || original.EndOffset != stolen.StartOffset - 1)
            {
                return false;
            }

            // Only a source that is still Connecting or Downloading takes the range back;
            // otherwise the tail stays for another worker.
            if (original.Status is not (SegmentStatus.Connecting or SegmentStatus.Downloading))
            {
                return false;
            }

            original.EndOffset = stolen.EndOffset;
            segments.Remove(stolen);
            return true;
        }
    }
}
