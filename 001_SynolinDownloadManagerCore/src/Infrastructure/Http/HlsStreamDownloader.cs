/*
 * Downloads an HLS stream into one file: it fetches the playlist, follows the first variant of a
 * master playlist, splits the media segments into contiguous runs, and downloads each run on its
 * own task into a temporary folder. Each segment is decrypted when AES-128 and normalized before
 * being written under a sequence-numbered name. A background reporter snapshots shared progress
 * every 250 ms under one lock that the workers also take. Once all workers finish,
 * HlsSegmentMerger joins the parts into the target file. Caller cancellation leaves the job Paused
 * with the parts kept for a later run; any other error marks it Failed.
 */
using System.Collections.Concurrent;
using System.IO;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Domain.Services;
using Synolin.DownloadManager.Core.Infrastructure.Persistence;

namespace Synolin.DownloadManager.Core.Infrastructure.Http;

/// <summary>
/// Disposable because it may own its two HTTP clients; see Dispose.
/// </summary>
public sealed class HlsStreamDownloader : IDisposable
{
    private readonly HttpClient _textClient;
    private readonly HttpClient _binaryClient;
    private readonly bool _ownsTextClient;
    private readonly bool _ownsBinaryClient;

    public HlsStreamDownloader(HttpClient? textClient = null, HttpClient? binaryClient = null)
    {
        // Only a client created here is owned and disposed.
        _ownsTextClient = textClient is null;
        _ownsBinaryClient = binaryClient is null;
        // Playlists are small, so the text client gets a 30-second timeout, while segment bodies
        // get 10 minutes on the binary client.
        _textClient = textClient ?? HttpClientFactoryHelper.CreateTextClient(TimeSpan.FromSeconds(30));
        _binaryClient = binaryClient ?? HttpClientFactoryHelper.CreateBinaryClient(TimeSpan.FromMinutes(10));
    }

    /// <summary>
    /// The playlist URL must be absolute, since the Uri constructor throws on a relative string;
    /// the same Uri is handed to the parser as the base.
    /// </summary>
    public async Task<HlsPlaylistParseResult> ProbePlaylistAsync(
        string playlistUrl,
        IDictionary<string, string>? customHeaders = null,
        string? referer = null,
        CancellationToken cancellationToken = default)
    {
        var baseUri = new Uri(playlistUrl);
        var content = await FetchStringAsync(baseUri, customHeaders, referer, cancellationToken).ConfigureAwait(false);
        return HlsPlaylistParser.Parse(content, baseUri);
    }

    public async Task DownloadAsync(
        DownloadJob job,
        TokenBucketRateLimiter? globalRateLimiter = null,
        TokenBucketRateLimiter? jobRateLimiter = null,
        IProgress<DownloadJobSnapshot>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        job.InitializeFilePaths();

        var speedCalc = new SpeedAndEtaCalculator();
        var recentLogs = new ConcurrentQueue<string>();
        // Messages queue up here until ReportHlsProgress drains them into the next snapshot.
        void Log(string msg) => recentLogs.Enqueue($"[{DateTime.Now:HH:mm:ss}] {msg}");

        // Guards job.Segments and every DownloadSegment field that the workers and the reporter
        // share.
        var segmentLock = new object();
        job.Status = DownloadStatus.Probing;

        // A variant chosen earlier wins over the job URL.
        var targetUri = new Uri(string.IsNullOrWhiteSpace(job.SelectedHlsVariantUrl) ? job.Url : job.SelectedHlsVariantUrl);
        var parseResult = await ProbePlaylistAsync(targetUri.ToString(), job.CustomHeaders, job.PageReferer, cancellationToken).ConfigureAwait(false);

        if (parseResult.IsMasterPlaylist)
        {
            if (parseResult.Variants.Count == 0)
                throw new InvalidDataException("Playlist HLS chính không chứa luồng phát hợp lệ.");
            
            // Only the first listed variant is used, and only one level of master playlist is
            // followed.
            targetUri = parseResult.Variants[0].Uri;
            parseResult = await ProbePlaylistAsync(targetUri.ToString(), job.CustomHeaders, job.PageReferer, cancellationToken).ConfigureAwait(false);
        }

        if (parseResult.Segments.Count == 0)
            throw new InvalidDataException("Playlist HLS không có phân đoạn nào để tải.");

        var mediaSegments = parseResult.Segments;
        // The folder sits beside the target file, or in the default downloads folder when the path
        // has no directory. Its name comes from the job id, so a later run of the same job finds
        // the parts written before.
        var tempFolder = Path.Combine(Path.GetDirectoryName(job.TargetFilePath) ?? AppSettings.GetDefaultDownloadsFolder(), $".fdmhls_{job.Id:N}");
        Directory.CreateDirectory(tempFolder);

        // This replaces job.Segments, so it must run before the reporter starts reading them.
        var chunkBuckets = BuildWorkerBuckets(job, mediaSegments);
        job.Status = DownloadStatus.Downloading;
        Log($"Tải luồng HLS gồm {mediaSegments.Count} phân đoạn trên {chunkBuckets.Count} luồng.");

        // AES key cache for this session
        var keyCache = new ConcurrentDictionary<Uri, byte[]>();

        // Counts only bytes fetched in this run; parts that already exist on disk are not added.
        long totalBytesDownloaded = 0;

        void RecordBytes(long bytesAdded)
        {
            Interlocked.Add(ref totalBytesDownloaded, bytesAdded);
        }

        try
        {
            // Prefetch init.mp4 if needed
            var initUri = mediaSegments.Select(s => s.MapInitUri).FirstOrDefault(u => u is not null);
            if (initUri is not null)
            {
                var initBytes = await FetchBytesAsync(initUri, null, null, job.CustomHeaders, job.PageReferer, cancellationToken).ConfigureAwait(false);
                await File.WriteAllBytesAsync(Path.Combine(tempFolder, "init.mp4"), initBytes, cancellationToken).ConfigureAwait(false);
            }

            using var reporterCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The loop ends when its token is cancelled; Task.Delay then throws
            // OperationCanceledException, which is swallowed below.
            Task reporterTask = Task.Run(async () =>
            {
                while (!reporterCts.IsCancellationRequested)
                {
                    await Task.Delay(250, reporterCts.Token).ConfigureAwait(false);
                    ReportHlsProgress(job, segmentLock, speedCalc, Interlocked.Read(ref totalBytesDownloaded), mediaSegments.Count, progress, recentLogs);
                }
            }, reporterCts.Token);

            // One task per bucket, all started at once; each walks its own items in order.
            var tasks = chunkBuckets.Select(bucket => DownloadBucketAsync(
                job, bucket.Segment, bucket.Items, tempFolder, segmentLock, keyCache,
                globalRateLimiter, jobRateLimiter, speedCalc, chunkBuckets.Count, RecordBytes, cancellationToken)).ToArray();

            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            finally
            {
                // In finally so the reporter stops even when a worker throws; WhenAll then
                // rethrows the first worker exception.
                await reporterCts.CancelAsync().ConfigureAwait(false);
                try { await reporterTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
            }

            job.Status = DownloadStatus.Merging;
            Log("Đang ghép các phân đoạn HLS thành tệp hoàn chỉnh.");
            ReportHlsProgress(job, segmentLock, speedCalc, Interlocked.Read(ref totalBytesDownloaded), mediaSegments.Count, progress, recentLogs);

            // Returns the merged size, which replaces the running estimate as both total and
            // downloaded bytes.
            var finalSize = await HlsSegmentMerger.MergeAndCleanupAsync(job.TargetFilePath, tempFolder, mediaSegments, cancellationToken).ConfigureAwait(false);

            job.TotalBytes = finalSize;
            job.DownloadedBytes = finalSize;
            job.Status = DownloadStatus.Completed;
            job.CompletedAtUtc = DateTime.UtcNow;
            job.ErrorMessage = null;
            Log($"Hoàn tất ghép luồng HLS ({finalSize:N0} bytes).");
            ReportHlsProgress(job, segmentLock, speedCalc, finalSize, mediaSegments.Count, progress, recentLogs);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            job.Status = DownloadStatus.Paused;
            foreach (var s in job.Segments.Where(s => s.Status != SegmentStatus.Completed))
                s.Status = SegmentStatus.Paused;
            ReportHlsProgress(job, segmentLock, speedCalc, Interlocked.Read(ref totalBytesDownloaded), mediaSegments.Count, progress, recentLogs);
            throw;
        }
        catch (Exception ex)
        {
            job.Status = DownloadStatus.Failed;
            job.ErrorMessage = ex.Message;
            ReportHlsProgress(job, segmentLock, speedCalc, Interlocked.Read(ref totalBytesDownloaded), mediaSegments.Count, progress, recentLogs);
            throw;
        }
    }

    /// <summary>
    /// Example: 10 segments with MaxConnections 4 give 4 workers and chunkSize ceil(10/4) = 3, so
    /// the buckets cover indexes 0-2, 3-5, 6-8 and 9. With 9 segments the fourth start index is 9,
    /// so the loop breaks after 3 buckets.
    /// </summary>
    private static List<(DownloadSegment Segment, List<HlsMediaSegment> Items)> BuildWorkerBuckets(
        DownloadJob job,
        IReadOnlyList<HlsMediaSegment> mediaSegments)
    {
        // Capped at 16 workers and at one per segment; the caller has already ensured there is at
        // least one segment, so Clamp's bounds stay ordered.
        var workerCount = Math.Clamp(job.MaxConnections, 1, Math.Min(16, mediaSegments.Count));
        var chunkSize = (int)Math.Ceiling(mediaSegments.Count / (double)workerCount);

        job.SupportsRange = true;
        job.TotalBytes = 0; // Final total size is unknown until completion
        job.DownloadedBytes = 0;
        job.Segments = new List<DownloadSegment>();

        var buckets = new List<(DownloadSegment Segment, List<HlsMediaSegment> Items)>();
        for (var i = 0; i < workerCount; i++)
        {
            // Here the offsets count playlist segments, not bytes, and EndOffset is inclusive.
            var startIndex = i * chunkSize;
            if (startIndex >= mediaSegments.Count) break;

            var endIndex = Math.Min(mediaSegments.Count - 1, startIndex + chunkSize - 1);
            var segment = new DownloadSegment
            {
                Index = i,
                StartOffset = startIndex,
                CurrentOffset = startIndex,
                EndOffset = endIndex,
                Status = SegmentStatus.Pending
            };
            job.Segments.Add(segment);

            var items = mediaSegments.Skip(startIndex).Take(endIndex - startIndex + 1).ToList();
            buckets.Add((segment, items));
        }

        return buckets;
    }

    /// <summary>
    /// Works through one bucket sequentially, advancing segment.CurrentOffset by one per media
    /// segment, whether fetched now or found on disk.
    /// </summary>
    private async Task DownloadBucketAsync(
        DownloadJob job,
        DownloadSegment segment,
        List<HlsMediaSegment> items,
        string tempFolder,
        object segmentLock,
        ConcurrentDictionary<Uri, byte[]> keyCache,
        TokenBucketRateLimiter? globalRateLimiter,
        TokenBucketRateLimiter? jobRateLimiter,
        SpeedAndEtaCalculator speedCalc,
        int bucketCount,
        Action<long> onBytesRecorded,
        CancellationToken cancellationToken)
    {
        lock (segmentLock) { segment.Status = SegmentStatus.Receiving; }

        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sequence 42 becomes seg_00000042.ts; the zero padding keeps names in sequence order.
            var partPath = Path.Combine(tempFolder, $"seg_{item.Sequence:D8}.ts");

            // A part that exists from an earlier run is not fetched again.
            if (!File.Exists(partPath))
            {
                var raw = await FetchBytesAsync(item.Uri, item.ByteRangeOffset, item.ByteRangeLength, job.CustomHeaders, job.PageReferer, cancellationToken).ConfigureAwait(false);

                // Throttling runs after the whole body has arrived, so it delays the next fetch
                // rather than slowing this one.
                if (globalRateLimiter is not null) await globalRateLimiter.ThrottleAsync(raw.Length, cancellationToken).ConfigureAwait(false);
                if (jobRateLimiter is not null) await jobRateLimiter.ThrottleAsync(raw.Length, cancellationToken).ConfigureAwait(false);

                // Decrypt if AES-128
                if (string.Equals(item.KeyMethod, "AES-128", StringComparison.OrdinalIgnoreCase) && item.KeyUri is not null)
                {
                    var key = await GetOrFetchKeyAsync(keyCache, item.KeyUri, job.CustomHeaders, job.PageReferer, cancellationToken).ConfigureAwait(false);
                    // The IV comes from the playlist when given, otherwise from the sequence
                    // number.
                    var iv = HlsSegmentDecryptor.BuildIv(item.KeyIv, item.Sequence);
                    raw = HlsSegmentDecryptor.DecryptAes128Cbc(raw, key, iv);
                }

                raw = HlsSegmentPayloadNormalizer.NormalizeSegmentBytes(raw);
                // Written under another name first, so a part cut short by a pause is not skipped as done.
                await File.WriteAllBytesAsync(partPath + ".part", raw, cancellationToken).ConfigureAwait(false);
                File.Move(partPath + ".part", partPath, true);
                
                // Counted after decryption and normalization, so the totals reflect what is on
                // disk.
                onBytesRecorded(raw.Length);
                speedCalc.RecordBytes(raw.Length);
            }

            lock (segmentLock)
            {
                segment.CurrentOffset++;
                // Each worker is shown an even share of the overall speed, not its own measured
                // rate.
                segment.CurrentSpeedBytesPerSec = speedCalc.GetCurrentBytesPerSecond() / Math.Max(1, bucketCount);
            }
        }

        lock (segmentLock)
        {
            segment.Status = SegmentStatus.Completed;
            segment.CurrentSpeedBytesPerSec = 0;
        }
    }

    /// <summary>
    /// Any non-success status throws HttpRequestException through EnsureSuccessStatusCode.
    /// </summary>
    private async Task<string> FetchStringAsync(Uri uri, IDictionary<string, string>? headers, string? referer, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        HttpClientFactoryHelper.ApplyCustomHeaders(request, headers, referer);
        // Drops the identity encoding that ApplyCustomHeaders asked for, so the text client may
        // get the playlist compressed and decode it.
        request.Headers.AcceptEncoding.Clear();
        using var response = await _textClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: offset 100 with length 50 sends Range bytes=100-149. A missing or non-positive
    /// length sends no Range header and fetches the whole resource.
    /// </summary>
    private async Task<byte[]> FetchBytesAsync(Uri uri, long? byteRangeOffset, long? byteRangeLength, IDictionary<string, string>? headers, string? referer, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        HttpClientFactoryHelper.ApplyCustomHeaders(request, headers, referer);

        if (byteRangeOffset is long offset)
        {
            var length = byteRangeLength ?? 0;
            if (length > 0)
            {
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, offset + length - 1);
            }
        }

        using var response = await _binaryClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Two workers missing the cache at the same moment may both fetch the key; the later write
    /// replaces the earlier one with the bytes it fetched.
    /// </summary>
    private async Task<byte[]> GetOrFetchKeyAsync(ConcurrentDictionary<Uri, byte[]> keyCache, Uri keyUri, IDictionary<string, string>? headers, string? referer, CancellationToken cancellationToken)
    {
        if (keyCache.TryGetValue(keyUri, out var cachedKey)) return cachedKey;

        var keyBytes = await FetchBytesAsync(keyUri, null, null, headers, referer, cancellationToken).ConfigureAwait(false);
        keyCache[keyUri] = keyBytes;
        return keyBytes;
    }

    private static void ReportHlsProgress(
        DownloadJob job,
        object segmentLock,
        SpeedAndEtaCalculator speedCalc,
        long bytesDownloaded,
        int totalChunks,
        IProgress<DownloadJobSnapshot>? progress,
        ConcurrentQueue<string> logs)
    {
        // Without a progress sink, job.DownloadedBytes and job.TotalBytes are not refreshed here
        // at all.
        if (progress is null) return;

        List<DownloadSegment> segmentsSnapshot;
        long chunksDone;
        lock (segmentLock)
        {
            segmentsSnapshot = job.Segments.Select(s => s.Clone()).ToList();
            // The total is extrapolated from bytes per segment. For example, 5 MB written with
            // 10 of 100 chunks done gives an estimate of 50 MB. It is never less than the bytes
            // already downloaded.
            chunksDone = job.Segments.Sum(s => s.DownloadedBytes);
            job.DownloadedBytes = bytesDownloaded;
            
            // Estimate total size if still downloading
            if (job.Status != DownloadStatus.Completed && totalChunks > 0 && chunksDone > 0)
            {
                job.TotalBytes = Math.Max(bytesDownloaded, (long)(bytesDownloaded * (totalChunks / (double)chunksDone)));
            }
        }

        string? latestLogBuffer = null;
        // Drains every queued message into one newline-joined block, so each log line is reported
        // once.
        if (logs.TryDequeue(out var firstLog))
        {
            var lines = new List<string> { firstLog };
            while (logs.TryDequeue(out var nextLog)) lines.Add(nextLog);
            latestLogBuffer = string.Join(Environment.NewLine, lines);
        }

        // Speed is shown only while downloading; merging, paused and failed snapshots report zero.
        var speedBps = job.Status == DownloadStatus.Downloading ? speedCalc.GetCurrentBytesPerSecond() : 0;
        // No ETA while the total is unknown (zero) or already reached.
        var etaRemaining = job.TotalBytes <= bytesDownloaded ? null : speedCalc.EstimateRemaining(job.TotalBytes - bytesDownloaded);

        progress.Report(new DownloadJobSnapshot(
            job.Id,
            job.Status,
            job.TotalBytes,
            bytesDownloaded,
            speedBps,
            etaRemaining,
            true,
            segmentsSnapshot,
            job.ErrorMessage,
            latestLogBuffer));
    }

    /// <summary>
    /// Clients passed in by the caller are left for the caller to dispose.
    /// </summary>
    public void Dispose()
    {
        if (_ownsTextClient)
            _textClient.Dispose();
        if (_ownsBinaryClient)
            _binaryClient.Dispose();
    }
}
