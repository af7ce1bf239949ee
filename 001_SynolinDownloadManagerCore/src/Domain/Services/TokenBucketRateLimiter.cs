using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// Shared token bucket rate limiter for bandwidth limiting.
/// </summary>
public sealed class TokenBucketRateLimiter
{
    private long _bytesPerSecond;
    private double _availableTokens;
    private long _lastTimestamp;
    private readonly object _sync = new();

    /// <summary>
    /// Initializes the token bucket. A limit &lt;= 0 represents unlimited speed.
    /// </summary>
    /// <param name="bytesPerSecond">Maximum speed in bytes per second.</param>
    public TokenBucketRateLimiter(long bytesPerSecond = 0)
    {
        _bytesPerSecond = Math.Max(0, bytesPerSecond);
        _lastTimestamp = Stopwatch.GetTimestamp();
        // The initial burst is a tenth of a second of budget but at most 64 KiB, so workers can
        // start without waiting.
        _availableTokens = _bytesPerSecond > 0
            ? Math.Min(65_536, _bytesPerSecond * 0.1)
            : 0;
    }

    /// <summary>
    /// Gets the current maximum bytes-per-second threshold.
    /// </summary>
    public long BytesPerSecond
    {
        get
        {
            lock (_sync)
            {
                return _bytesPerSecond;
            }
        }
    }

    /// <summary>
    /// Updates the global speed limit dynamically without restarting workers.
    /// </summary>
    public void SetLimit(long bytesPerSecond)
    {
        lock (_sync)
        {
            _bytesPerSecond = Math.Max(0, bytesPerSecond);
            // The clock is reset, so time spent under the old limit is not credited at the new
            // rate.
            _lastTimestamp = Stopwatch.GetTimestamp();
            // The cap matches the capacity in ThrottleAsync, so stored tokens never exceed a
            // quarter second of the new rate, with 4096 bytes as the minimum.
            var cap = _bytesPerSecond > 0
                ? Math.Max(4096, _bytesPerSecond * 0.25)
                : 0;
            if (_availableTokens > cap)
            {
                _availableTokens = cap;
            }
        }
    }

    /// <summary>
    /// Throttles execution based on requested byte count.
    /// </summary>
    public async ValueTask ThrottleAsync(int bytesRequested, CancellationToken cancellationToken)
    {
        if (bytesRequested <= 0)
        {
            return;
        }

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int delayMs;
            lock (_sync)
            {
                if (_bytesPerSecond <= 0)
                {
                    // A limit of 0 means unlimited, so callers return at once after a live
                    // SetLimit(0).
                    break;
                }

                var now = Stopwatch.GetTimestamp();
                var elapsed = (now - _lastTimestamp) / (double)Stopwatch.Frequency;
                _lastTimestamp = now;

                // The capacity limits a burst after idle time to about 0.25 s of traffic; for
                // example 1 MB/s allows about 250 KB.
                var capacity = Math.Max(4096, _bytesPerSecond * 0.25);
                _availableTokens = Math.Min(capacity, _availableTokens + elapsed * _bytesPerSecond);

                // Tokens are taken once the request fits; a request larger than the capacity waits
                // for a full bucket and leaves the rest as debt.
                var needed = Math.Min(bytesRequested, capacity);
                if (_availableTokens >= needed)
                {
                    _availableTokens -= bytesRequested;
                    break;
                }

                var missing = needed - _availableTokens;
                // The wait is the time to earn the missing tokens, kept between 1 and 250 ms so
                // that a changed limit or cancellation is seen quickly.
                delayMs = Math.Clamp((int)Math.Ceiling(missing / _bytesPerSecond * 1000), 1, 250);
            }

            await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
        }
    }
}
