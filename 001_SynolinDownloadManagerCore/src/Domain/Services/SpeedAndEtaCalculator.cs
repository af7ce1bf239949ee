/*
 * Estimates speed from timestamped byte samples kept in a sliding window. Speed is the sum of
 * those bytes divided by the time since the oldest retained sample. ETA divides the remaining
 * bytes by that speed. All queue access goes through one lock, and both the timestamp source and
 * the tick frequency can be injected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// Estimates download speed using a recent tick-based window instead of the lifetime average.
/// This keeps speed and ETA stable even after minute-long pauses.
/// </summary>
public sealed class SpeedAndEtaCalculator
{
    private readonly double _windowSeconds;
    private readonly long _frequency;
    private readonly Func<long> _timestampProvider;
    private readonly Queue<(long Timestamp, long Bytes)> _samples = new();
    private readonly object _sync = new();

    public SpeedAndEtaCalculator(
        double windowSeconds = 3,
        Func<long>? timestampProvider = null,
        long? tickFrequency = null)
    {
        // The window is never shorter than 0.5 seconds.
        _windowSeconds = Math.Max(0.5, windowSeconds);
        _timestampProvider = timestampProvider ?? Stopwatch.GetTimestamp;
        _frequency = tickFrequency ?? Stopwatch.Frequency;
    }

    public void RecordBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return;
        }

        lock (_sync)
        {
            var now = _timestampProvider();
            _samples.Enqueue((now, bytes));
            // Pruning on every record keeps the queue limited to samples inside the window.
            PruneOldSamplesLocked(now);
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _samples.Clear();
        }
    }

    public double GetCurrentBytesPerSecond()
    {
        lock (_sync)
        {
            var now = _timestampProvider();
            PruneOldSamplesLocked(now);

            if (_samples.Count == 0)
            {
                return 0;
            }

            long totalBytes = 0;
            long firstSampleTimestamp = now;
            foreach (var sample in _samples)
            {
                totalBytes += sample.Bytes;
                if (sample.Timestamp < firstSampleTimestamp)
                {
                    firstSampleTimestamp = sample.Timestamp;
                }
            }

            // The sample scan starts from now, so a single fresh sample gives zero elapsed time.
            // The 0.25-second floor turns 100,000 bytes into 400,000 B/s instead of dividing by
            // about zero.
            var elapsed = Math.Max(0.25, (now - firstSampleTimestamp) / (double)_frequency);
            return totalBytes / elapsed;
        }
    }

    public TimeSpan? EstimateRemaining(long remainingBytes)
    {
        if (remainingBytes <= 0)
        {
            return TimeSpan.Zero;
        }

        var speed = GetCurrentBytesPerSecond();
        // A speed of 1 B/s or less, or an ETA above 31,536,000 seconds, is reported as unknown
        // (null).
        if (speed <= 1)
        {
            return null;
        }

        var etaSeconds = remainingBytes / speed;
        return etaSeconds > 31_536_000d
            ? null
            : TimeSpan.FromSeconds(etaSeconds);
    }

    private void PruneOldSamplesLocked(long nowTicks)
    {
        // Samples are dequeued in insertion order, so pruning stops at the first sample inside the
        // window.
        var cutoff = nowTicks - (long)(_windowSeconds * _frequency);
        while (_samples.Count > 0 && _samples.Peek().Timestamp < cutoff)
        {
            _samples.Dequeue();
        }
    }
}
