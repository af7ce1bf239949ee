/*
 * Integration tests that run the multi-segment engine, the URL prober, the yt-dlp service and the
 * JSON state repository against a small HTTP server on the loopback address. xUnit builds a new
 * instance for each test, so every test gets its own temp folder, server and engine, and Dispose
 * removes them afterwards. Tests steer the server by setting its public flags and Pages before
 * starting a download; the server reads them on each request. Progress snapshots are collected
 * synchronously, so the last one is already in the list when the awaited call returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Domain.Services;
using Synolin.DownloadManager.Core.Infrastructure.Downloading;
using Synolin.DownloadManager.Core.Infrastructure.Http;
using Synolin.DownloadManager.Core.Infrastructure.Media;
using Synolin.DownloadManager.Core.Infrastructure.Persistence;
using Xunit;

namespace Synolin.DownloadManager.Core.Tests;

public sealed class DownloadEngineTests : IDisposable
{
    // A one-request-per-connection HTTP server on 127.0.0.1 serving Data, honouring Range unless told not to.
    private sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; Base reads the chosen one back after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Random content makes any misplaced or repeated segment show up in the byte-for-byte
        /// comparisons.
        /// </summary>
        public byte[] Data = System.Security.Cryptography.RandomNumberGenerator.GetBytes(2 * 1024 * 1024);
        public bool Ranges = true, NotFound, RequireReferer;
        /// <summary>
        /// DropAfter -1 means bodies are never cut; RangeRequests is raised with Interlocked
        /// because requests are handled in parallel.
        /// </summary>
        public int DropAfter = -1, RangeRequests;
        public readonly Dictionary<string, (string Headers, byte[] Body)> Pages = new();
        public string Base => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        public string Url => Base + "file.bin";
        public Server() { _listener.Start(); _ = Task.Run(AcceptAsync); }
        public void Dispose() => _listener.Stop();

        /// <summary>
        /// Each client is handled without being awaited, so parallel segment connections are served
        /// at once; the loop ends only when Stop makes the accept throw, and that fault stays in
        /// the discarded task.
        /// </summary>
        private async Task AcceptAsync()
        {
            while (true) _ = HandleAsync(await _listener.AcceptTcpClientAsync());
        }

        private async Task HandleAsync(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            long from = 0, to = Data.Length - 1;
            var ranged = false;
            // The path is the second token of the request line; a connection closed before any
            // line gives "/".
            var path = (await reader.ReadLineAsync())?.Split(' ')[1] ?? "/";
            // With RequireReferer set, the request is refused unless at least one header line
            // starts with Referer:.
            var refused = RequireReferer;
            for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            {
                refused &= !line.StartsWith("Referer:", StringComparison.OrdinalIgnoreCase);
                // Headers are read up to the blank line; a Range header counts only while Ranges
                // is on, and an open end such as bytes=500- keeps to at the last byte.
                var m = Regex.Match(line, @"^Range: bytes=(\d+)-(\d*)", RegexOptions.IgnoreCase);
                if (!m.Success || !Ranges) continue;
                ranged = true;
                from = long.Parse(m.Groups[1].Value);
                if (m.Groups[2].Length > 0) to = long.Parse(m.Groups[2].Value);
            }

            // Pages entries always get a full 200 and ignore Range; their extra headers must each
            // end with CRLF.
            if (Pages.TryGetValue(path, out var page))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\n{page.Headers}Content-Length: {page.Body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(page.Body);
                return;
            }

            // A Range ending at byte 0 is not counted.
            if (ranged && to > 0) Interlocked.Increment(ref RangeRequests);
            // Precedence is 403, then 404, then 206 for a range, else 200.
            var head = refused ? "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n"
                : NotFound ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n"
                : ranged ? $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{to}/{Data.Length}\r\nContent-Length: {to - from + 1}\r\n"
                : $"HTTP/1.1 200 OK\r\nContent-Length: {Data.Length}\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n"));
            var length = NotFound || refused ? 0 : (int)(to - from + 1);
            // Content-Length still promises the full body, so cutting it at DropAfter leaves the
            // client with a short read; one-byte bodies are never cut.
            if (DropAfter >= 0 && length > 1) length = Math.Min(length, DropAfter);
            // A client that closes early makes the write throw IOException, which is ignored.
            try { await stream.WriteAsync(Data.AsMemory((int)from, length)); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts each report to a captured context or the thread pool,
    /// this adds to the list on the reporting thread, under a lock because segments report in
    /// parallel.
    /// </summary>
    private sealed class SyncProgress(List<DownloadJobSnapshot> list) : IProgress<DownloadJobSnapshot>
    {
        public void Report(DownloadJobSnapshot value) { lock (list) list.Add(value); }
    }

    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly Server _server = new();
    private readonly MultiSegmentDownloadEngine _engine = new();

    public void Dispose()
    {
        _engine.Dispose();
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    private DownloadJob NewJob() => new() { Url = _server.Url, SaveDirectory = _dir, FileName = "file.bin", MaxConnections = 4 };

    /// <summary>
    /// Both limiters are built with 0 unless a test passes its own second limiter.
    /// </summary>
    private Task RunAsync(DownloadJob job, TokenBucketRateLimiter? limiter = null, CancellationToken ct = default, List<DownloadJobSnapshot>? snaps = null)
        => _engine.DownloadAsync(job, new TokenBucketRateLimiter(0), limiter ?? new TokenBucketRateLimiter(0), new SyncProgress(snaps ?? []), ct);

    [Fact]
    public async Task DownloadsInRangeSegmentsAndJoinsThemIntoTheTarget()
    {
        var job = NewJob();
        var snaps = new List<DownloadJobSnapshot>();
        await RunAsync(job, snaps: snaps);

        // The joined file must match byte for byte and the part file must be gone once the job
        // completes.
        Assert.Equal(_server.Data, File.ReadAllBytes(job.TargetFilePath));
        Assert.False(File.Exists(job.TempFilePath));
        Assert.True(job.Segments.Count >= 4 && _server.RangeRequests >= 4);
        Assert.Equal((DownloadStatus.Completed, _server.Data.LongLength), (snaps[^1].Status, snaps[^1].DownloadedBytes));
    }

    [Fact]
    public async Task FallsBackToOneStreamWithoutRangeSupport()
    {
        _server.Ranges = false;
        var job = NewJob();
        await RunAsync(job);

        Assert.False(job.SupportsRange);
        Assert.Single(job.Segments);
        Assert.Equal(_server.Data, File.ReadAllBytes(job.TargetFilePath));
    }

    [Fact]
    public async Task PauseKeepsThePartFileAndResumeFinishesIt()
    {
        var job = NewJob();
        // At 400,000 bytes per second the 2 MiB file needs over 5 seconds, so canceling after 1
        // second stops it partway.
        using var cts = new CancellationTokenSource(1000);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RunAsync(job, new TokenBucketRateLimiter(400_000), cts.Token));

        Assert.Equal(DownloadStatus.Paused, job.Status);
        Assert.True(File.Exists(job.TempFilePath) && job.DownloadedBytes > 0 && job.DownloadedBytes < _server.Data.Length);
        var requestsBefore = _server.RangeRequests;

        // The resumed run has to fetch the remaining ranges with new range requests instead of
        // starting over.
        await RunAsync(job);
        Assert.Equal(DownloadStatus.Completed, job.Status);
        Assert.Equal(_server.Data, File.ReadAllBytes(job.TargetFilePath));
        Assert.True(_server.RangeRequests > requestsBefore);
    }

    [Fact]
    public async Task RateLimitSlowsTheDownload()
    {
        // 300,000 bytes at 150,000 bytes per second takes about 2 seconds; the test only asks for
        // more than 1.
        _server.Data = _server.Data[..300_000];
        var started = DateTime.UtcNow;
        await RunAsync(NewJob(), new TokenBucketRateLimiter(150_000));
        Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task NotFoundFailsTheJob()
    {
        _server.NotFound = true;
        var job = NewJob();
        await Assert.ThrowsAsync<HttpRequestException>(() => RunAsync(job));
        Assert.Equal(DownloadStatus.Failed, job.Status);
        // A 404 leaves no target file behind.
        Assert.False(File.Exists(job.TargetFilePath));
    }

    [Fact]
    public async Task DroppedConnectionFailsAndARetryResumes()
    {
        // Every response is cut at 100,000 bytes, so the first run fails; the retry after turning
        // the cut off must finish from the saved state.
        _server.DropAfter = 100_000;
        var job = NewJob();
        await Assert.ThrowsAnyAsync<IOException>(() => RunAsync(job));
        Assert.Equal(DownloadStatus.Failed, job.Status);
        Assert.NotNull(job.ErrorMessage);

        _server.DropAfter = -1;
        await RunAsync(job);
        Assert.Equal(_server.Data, File.ReadAllBytes(job.TargetFilePath));
    }

    [Fact]
    public async Task HlsMasterPlaylistIsFollowedDecryptedCleanedAndJoined()
    {
        // Three TS-like parts (a sync byte every 188 bytes), AES-128 with the IV taken from the
        // media sequence; part 1 is served behind a fake image header.
        var key = RandomNumberGenerator.GetBytes(16);
        // Each part is 20 packets of 188 bytes with 0x47 at every packet start.
        var parts = Enumerable.Range(0, 3).Select(_ => RandomNumberGenerator.GetBytes(188 * 20)).ToArray();
        foreach (var part in parts) for (var i = 0; i < part.Length; i += 188) part[i] = 0x47;
        using var aes = Aes.Create();
        aes.Key = key;
        var media = new StringBuilder("#EXTM3U\n#EXT-X-MEDIA-SEQUENCE:7\n#EXT-X-KEY:METHOD=AES-128,URI=\"key.bin\"\n");
        for (var i = 0; i < 3; i++)
        {
            var iv = new byte[16];
            // With no IV attribute, HLS takes the media sequence number as a big-endian 128-bit
            // IV, so sequence 7 + i sits in the last byte.
            iv[15] = (byte)(7 + i);
            // Part 1 is encrypted with the 8-byte PNG signature in front, which the engine has to
            // strip before joining.
            var plain = i == 1 ? [.. "\x89PNG\r\n\x1a\n"u8, .. parts[i]] : parts[i];
            // EncryptCbc pads with PKCS7 by default, as the AES-128 HLS method expects.
            _server.Pages[$"/hls/s{i}.ts"] = ("", aes.EncryptCbc(plain, iv));
            media.Append($"#EXTINF:2.0,\ns{i}.ts\n");
        }

        _server.Pages["/hls/key.bin"] = ("", key);
        _server.Pages["/hls/low.m3u8"] = ("", Encoding.ASCII.GetBytes(media + "#EXT-X-ENDLIST\n"));
        // The master playlist lists a single variant, so the engine must follow it to low.m3u8 to
        // find the segments.
        _server.Pages["/hls/master.m3u8"] = ("", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360\nlow.m3u8\n"u8.ToArray());
        var job = new DownloadJob { Url = _server.Base + "hls/master.m3u8", IsHlsStream = true, SaveDirectory = _dir, FileName = "v.ts", MaxConnections = 2 };

        await RunAsync(job);
        Assert.Equal(DownloadStatus.Completed, job.Status);
        Assert.Equal(parts.SelectMany(p => p), File.ReadAllBytes(job.TargetFilePath));
        // No subfolders may remain in the save folder after the join.
        Assert.Empty(Directory.GetDirectories(_dir));
    }

    [Fact]
    public async Task ProberReportsSizeRangeSupportRefererRetryAndServerErrors()
    {
        using var prober = new HttpUrlProber();
        var probe = await prober.ProbeAsync(_server.Url);
        // The name comes from the URL path, and 206 shows that the probe's range request
        // succeeded.
        Assert.Equal((true, _server.Data.LongLength, "file.bin", 206, (string?)null),
            (probe.SupportsRange, probe.ContentLength, probe.SuggestedFileName, probe.HttpStatusCode, probe.ErrorMessage));

        _server.RequireReferer = true;
        probe = await prober.ProbeAsync(_server.Url);
        // With a referer required, the probe still ends with 206 and reports the server root as
        // the referer it resolved.
        Assert.Equal((206, _server.Base), (probe.HttpStatusCode, probe.ResolvedReferer));

        _server.NotFound = true;
        // A 404 is reported through the status code and an error message, not an exception, even
        // when a referer is passed.
        probe = await prober.ProbeAsync(_server.Url, null, "https://page.example/");
        Assert.Equal(404, probe.HttpStatusCode);
        Assert.NotNull(probe.ErrorMessage);
    }

    [Fact]
    public async Task PageFetchReturnsHtmlAndCookiesThatMergeIntoAStreamCookie()
    {
        _server.Pages["/page.html"] = ("Content-Type: text/html\r\nSet-Cookie: sid=2; Path=/; HttpOnly\r\nSet-Cookie: t=9\r\n", "<video src=a.mp4>"u8.ToArray());
        using var prober = new HttpUrlProber();
        var (html, finalUrl, cookie) = await prober.FetchPageHtmlAsync(_server.Base + "page.html");
        // The two Set-Cookie headers become sid=2; t=9, with Path and HttpOnly dropped.
        Assert.Equal(("<video src=a.mp4>", _server.Base + "page.html", "sid=2; t=9"), (html, finalUrl, cookie));
        // Merging keeps a=1, replaces the old sid with the new value and appends t.
        Assert.Equal("a=1; sid=2; t=9", HttpUrlProber.MergeCookieHeader("a=1; sid=old", cookie));
    }

    [Fact]
    public async Task YtDlpListsAPageStreamDownloadsItAndFailsOnAMissingOne()
    {
        _server.Pages["/clip.mp4"] = ("Content-Type: video/mp4\r\n", _server.Data[..300_000]);
        var ytDlp = new YtDlpIntegrationService();
        // A direct MP4 URL gives exactly one candidate, marked to be downloaded through yt-dlp.
        var candidate = Assert.Single(await ytDlp.ExtractMediaStreamsAsync(_server.Base + "clip.mp4", null, null));
        Assert.True(candidate.IsYtDlpManaged);

        var job = DownloadJobFactory.CreateFromMediaCandidate(candidate, _dir, 4, Path.Combine);
        var snaps = new List<DownloadJobSnapshot>();
        await ytDlp.DownloadWithYtDlpAsync(job, new SyncProgress(snaps));
        Assert.Equal(_server.Data[..300_000], File.ReadAllBytes(job.TargetFilePath));
        Assert.Equal((DownloadStatus.Completed, 300_000L), (snaps[^1].Status, snaps[^1].DownloadedBytes));

        _server.NotFound = true;
        job = DownloadJobFactory.CreateFromMediaCandidate(new MediaStreamCandidate { Title = "gone", StreamUrl = _server.Url, IsYtDlpManaged = true }, _dir, 4, Path.Combine);
        // A 404 makes the yt-dlp download throw InvalidOperationException, mark the job Failed and
        // keep 404 in the error message.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ytDlp.DownloadWithYtDlpAsync(job, null));
        Assert.Equal(DownloadStatus.Failed, job.Status);
        Assert.Contains("404", job.ErrorMessage);
    }

    [Fact]
    public async Task SavedJobsQueuesAndSettingsLoadBack()
    {
        // The state folder does not exist yet, and loading from the missing file still gives an
        // empty job list.
        var repository = new JobStateRepository(Path.Combine(_dir, "state", "state.json"));
        Assert.Empty((await repository.LoadAsync()).Jobs);

        var job = NewJob();
        job.Segments.Add(new DownloadSegment { StartOffset = 0, CurrentOffset = 10, EndOffset = 99, Status = SegmentStatus.Paused });
        var state = new AppPersistedState { Jobs = [job] };
        state.Settings.GlobalSpeedLimitBytesPerSec = 1234;
        // A new AppPersistedState already holds at least one queue, so Queues[0] exists.
        state.Queues[0].Name = "Q";
        await repository.SaveAsync(state);

        // A second repository instance makes the load read the file on disk instead of anything
        // kept in memory.
        var loaded = await new JobStateRepository(Path.Combine(_dir, "state", "state.json")).LoadAsync();
        Assert.Equal((job.Id, job.Url, 10L), (loaded.Jobs[0].Id, loaded.Jobs[0].Url, loaded.Jobs[0].Segments[0].CurrentOffset));
        Assert.Equal(1234, loaded.Settings.GlobalSpeedLimitBytesPerSec);
        Assert.Equal("Q", loaded.Queues[0].Name);
    }
}
