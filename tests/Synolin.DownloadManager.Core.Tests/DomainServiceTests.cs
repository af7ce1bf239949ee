/*
 * Unit tests for the core's domain services: segment planning, work stealing over a shared segment
 * list, queue and schedule rules, resume checks, speed and ETA, rate limiting, ffmpeg remux
 * planning, yt-dlp retry ordering, HLS parsing, duplicate detection, job building and HTML stream
 * extraction. Each fact builds its own inputs and asserts exact outputs, so no test relies on
 * another or on shared state. Only the rate limiter test depends on real elapsed time; the speed
 * test drives an injected clock instead.
 */
using Synolin.DownloadManager;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Domain.Services;
using Synolin.DownloadManager.Core.Infrastructure.Http;
using Synolin.DownloadManager.Core.Infrastructure.Media;
using Xunit;

namespace Synolin.DownloadManager.Core.Tests;

public class DomainServiceTests
{
    [Fact]
    public void SegmentPlanner_SplitsBySizeAndConnections()
    {
        // 1 MiB with range support and 8 connections gives 4 segments, fewer than allowed, so a
        // size floor also limits the count; the next case passes a 1-byte floor to reach the
        // connection count.
        Assert.Equal(4, SegmentPlanner.CreateInitialSegments(1024 * 1024, true, 8).Count);
        var ten = SegmentPlanner.CreateInitialSegments(10, true, 3, minSegmentSizeBytes: 1);
        // 10 bytes over 3 segments puts the spare byte in the first segment (4 + 3 + 3), and ends
        // are inclusive, so the last segment ends at 9.
        Assert.Equal(new long[] { 4, 3, 3 }, ten.Select(s => s.TotalBytes));
        Assert.Equal(9, ten[^1].EndOffset);
        // An empty file still gets one segment, whose inclusive end is 0 - 1 = -1.
        Assert.Equal(-1, Assert.Single(SegmentPlanner.CreateInitialSegments(0, true, 8)).EndOffset);
        // Without range support one segment covers all 100 bytes (0 to 99), whatever the
        // connection limit.
        Assert.Equal(99, Assert.Single(SegmentPlanner.CreateInitialSegments(100, false, 8)).EndOffset);
    }

    [Fact]
    public void WorkStealer_ClaimsIdleThenSplitsBusyAndRollsBack()
    {
        var gate = new object();
        var segments = new List<DownloadSegment> { new() { Index = 0, StartOffset = 0, CurrentOffset = 0, EndOffset = 2_999_999 } };
        // The first call claims the single idle segment and moves it to Connecting instead of
        // splitting it.
        Assert.Equal(SegmentStatus.Connecting, DynamicWorkStealer.AcquireNextOrStealSegment(segments, gate, true)!.Status);
        segments[0].CurrentOffset = 1_000_000;
        // A source without range support gives nothing to steal, even with 2,000,000 bytes left.
        Assert.Null(DynamicWorkStealer.AcquireNextOrStealSegment(segments, gate, supportsRange: false));
        // The busy segment has 1,000,000 to 2,999,999 left; halving that gives a tail from
        // 2,000,000 with index 1 and cuts the original to end at 1,999,999.
        var tail = DynamicWorkStealer.AcquireNextOrStealSegment(segments, gate, true)!;
        Assert.Equal((2_000_000L, 1, 1_999_999L), (tail.StartOffset, tail.Index, segments[0].EndOffset));
        // Rolling back a tail that has not moved merges it back, restoring one segment ending at
        // 2,999,999.
        Assert.True(DynamicWorkStealer.TryRollbackStolenSegment(segments, gate, tail));
        Assert.Equal(2_999_999, Assert.Single(segments).EndOffset);
        tail = DynamicWorkStealer.TrySplitLargestRemainingSegment(segments, gate, 5)!;
        tail.CurrentOffset += 10;
        // Once the split-off tail has advanced 10 bytes, its rollback is refused.
        Assert.False(DynamicWorkStealer.TryRollbackStolenSegment(segments, gate, tail));
    }

    [Fact]
    public void WorkStealer_KeepsNewerTailOfARolledBackTail()
    {
        var gate = new object();
        var segments = new List<DownloadSegment> { new() { StartOffset = 0, CurrentOffset = 0, EndOffset = 2_999_999 } };
        // Claims the idle segment; the next call, with this one still at offset 0, steals the back
        // of it.
        var first = DynamicWorkStealer.AcquireNextOrStealSegment(segments, gate, true)!;
        var stolen = DynamicWorkStealer.AcquireNextOrStealSegment(segments, gate, true)!;
        first.CurrentOffset = 1_000_000;
        // A third split after the first segment reaches 1,000,000; rolling back the earlier stolen
        // tail must leave this newer one standing, so the list still ends at 2,999,999 while this
        // tail's own rollback is refused.
        var newer = DynamicWorkStealer.AcquireNextOrStealSegment(segments, gate, true)!;
        Assert.True(DynamicWorkStealer.TryRollbackStolenSegment(segments, gate, stolen));
        Assert.False(DynamicWorkStealer.TryRollbackStolenSegment(segments, gate, newer));
        Assert.Equal(2_999_999, segments[^1].EndOffset);
    }

    [Fact]
    public void QueuePolicy_RespectsQueueAndGlobalCaps()
    {
        var queues = new List<DownloadQueueConfig> { new() { Id = "a", MaxConcurrentJobs = 1 }, new() { Id = "b", MaxConcurrentJobs = 5 } };
        var jobs = new[] { "a", "a", "b", "b", "b" }.Select(q => new DownloadJob { QueueId = q }).ToList();
        // Queue a allows 1 job and b allows 5, with 3 in total: jobs[1] is skipped because a is
        // full, and b's first two jobs fill the remaining slots in list order.
        var picked = QueueConcurrencyPolicy.SelectJobsToStart(jobs, queues, _ => false, 3);
        Assert.Equal(new[] { jobs[0], jobs[2], jobs[3] }, picked);
        // With the predicate true for jobs[0] and jobs[2] and a total cap of 2, nothing is picked.
        Assert.Empty(QueueConcurrencyPolicy.SelectJobsToStart(jobs, queues, id => id == jobs[0].Id || id == jobs[2].Id, 2));
        Assert.True(QueueConcurrencyPolicy.HasRemainingActiveOrQueuedJobs(jobs, "b"));
    }

    [Fact]
    public void Schedule_WrapsPastMidnightAndStartsOncePerDay()
    {
        // The 22:00 to 06:00 window crosses midnight, so the stop time is earlier than the start
        // time.
        var queue = new DownloadQueueConfig { EnableSchedule = true, StartTime = TimeSpan.FromHours(22), StopTime = TimeSpan.FromHours(6) };
        var night = new DateTime(2026, 1, 1, 23, 30, 0);
        Assert.True(SchedulePolicyEvaluator.ShouldStartNow(queue, night));
        queue.LastScheduledStartDate = DateOnly.FromDateTime(night);
        // Once today's date is recorded as the last scheduled start, 23:35 does not start the
        // queue again.
        Assert.False(SchedulePolicyEvaluator.ShouldStartNow(queue, night.AddMinutes(5)));
        queue.IsRunning = true;
        // 23:30 plus 5 hours is 04:30 the next day, still inside the window; plus 7.5 hours is
        // 07:00, past the 06:00 stop.
        Assert.False(SchedulePolicyEvaluator.ShouldStopNow(queue, night.AddHours(5)));
        Assert.True(SchedulePolicyEvaluator.ShouldStopNow(queue, night.AddHours(7.5)));
    }

    [Fact]
    public void ResumeValidator_DiscardsWhenRemoteChanged()
    {
        var job = new DownloadJob { ETag = "\"a\"", TotalBytes = 10, Segments = SegmentPlanner.CreateInitialSegments(10, true, 1) };
        UrlProbeResult Probe(string etag, long len, bool range) => new("u", null, len, range, etag, null, null, false, 200);
        // The expected pair is (true, false) when ETag, length and range support all match, turns
        // to (false, true) when the ETag or the length differs, and becomes (false, false) when
        // range support is lost.
        Assert.Equal(new ResumeEvaluation(true, false), ResumeValidator.Evaluate(job, Probe("\"a\"", 10, true), true));
        Assert.Equal(new ResumeEvaluation(false, true), ResumeValidator.Evaluate(job, Probe("\"b\"", 10, true), true));
        Assert.Equal(new ResumeEvaluation(false, true), ResumeValidator.Evaluate(job, Probe("\"a\"", 11, true), true));
        Assert.Equal(new ResumeEvaluation(false, false), ResumeValidator.Evaluate(job, Probe("\"a\"", 10, false), true));
    }

    [Fact]
    public void SpeedAndEta_UsesRecentWindow()
    {
        long now = 0;
        var calc = new SpeedAndEtaCalculator(3, () => now, 1000);
        calc.RecordBytes(1000);
        now = 1000;
        calc.RecordBytes(1000);
        // Two 1000-byte records at clock 0 and 1000 give 2000 bytes per second, and 4000 bytes
        // left at that rate is 2 seconds.
        Assert.Equal(2000, calc.GetCurrentBytesPerSecond());
        Assert.Equal(TimeSpan.FromSeconds(2), calc.EstimateRemaining(4000));
        now = 10_000;
        // At 10,000 both records are outside the recent window, so there is no estimate at all
        // instead of an infinite one.
        Assert.Null(calc.EstimateRemaining(4000));
    }

    [Fact]
    public async Task RateLimiter_ThrottlesAndPassesOversizedRequests()
    {
        // A limiter built without arguments is handed 1 MiB in one call; the test only needs it to
        // complete.
        await new TokenBucketRateLimiter().ThrottleAsync(1 << 20, CancellationToken.None);
        var limiter = new TokenBucketRateLimiter(20_000);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        for (var i = 0; i < 4; i++)
        {
            // At 20,000 bytes per second, four 8,192-byte requests total 32,768 bytes; the whole
            // loop must take 0.9 to 4 seconds, and each call is cut off after 5 seconds so a hang
            // fails instead of blocking the run.
            await limiter.ThrottleAsync(8192, CancellationToken.None).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        }

        Assert.InRange(watch.ElapsedMilliseconds, 900, 4000);
        // An already canceled token makes even a 1-byte request throw OperationCanceledException
        // or a subtype.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => limiter.ThrottleAsync(1, new CancellationToken(true)).AsTask());
    }

    [Fact]
    public void RemuxPlanner_ParsesProgressAndBuildsArguments()
    {
        // out_time_us is in microseconds, so 1,500,000 is 1.5 seconds; in the Duration line .50 is
        // hundredths, giving 500 ms.
        Assert.Equal(TimeSpan.FromSeconds(1.5), MediaRemuxPlanner.TryParseOutTimeFromProgressLine("out_time_us=1500000"));
        Assert.Equal(new TimeSpan(0, 1, 2, 3, 500), MediaRemuxPlanner.TryParseDurationFromStderrLine("  Duration: 01:02:03.50, start"));
        Assert.Equal(25d, MediaRemuxPlanner.CalculateProgressPercent(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(120)));
        // 0:s? is ffmpeg's optional map of every subtitle stream of the first input, so inputs
        // without subtitles still remux.
        Assert.Contains("0:s?", MediaRemuxPlanner.BuildFfmpegArguments("in.ts", "out.mkv", MediaContainerFormat.Mkv));
        // With the extra flag set, MP4 output re-encodes audio as AAC, and the output path is the
        // last argument.
        var mp4 = string.Join(' ', MediaRemuxPlanner.BuildFfmpegArguments("in.ts", "out.mp4", MediaContainerFormat.Mp4, true));
        Assert.Contains("-c:a aac", mp4);
        Assert.EndsWith("out.mp4", mp4);
        // The query string after .m3u8 does not stop the URL from counting as HLS.
        Assert.True(MediaRemuxPlanner.IsTsOrHlsUrlOrFileName("https://x/a/index.m3u8?token=1"));
        // A .zip name with false resolves to Ts, whichever two formats are passed.
        Assert.Equal(HlsOutputFormat.Ts, MediaRemuxPlanner.ResolveAutoOutputFormat(HlsOutputFormat.Mp4, HlsOutputFormat.Mkv, "a.zip", false));
        Assert.Equal("clip.mkv", MediaRemuxPlanner.BuildOutputFileName("clip.ts", MediaContainerFormat.Mkv));
    }

    [Fact]
    public void YtDlpRetry_OrdersCookieAttemptsAndRecognisesErrors()
    {
        // For a mobile YouTube URL the attempts are the requested format without cookies, then
        // bv*+ba/b without and then with cookies.
        var youTube = YtDlpRetryPolicy.BuildAttempts("https://m.youtube.com/watch?v=1", "best", true, false);
        Assert.Equal(new YtDlpAttempt[] { new("best", false), new("bv*+ba/b", false), new("bv*+ba/b", true) }, youTube);
        // For another host with the last flag true, cookies go first and the format stays as
        // given.
        var other = YtDlpRetryPolicy.BuildAttempts("https://video.example/1", "ba/b", true, true);
        Assert.Equal(new YtDlpAttempt[] { new("ba/b", true), new("ba/b", false) }, other);
        Assert.True(YtDlpRetryPolicy.IsRetryableYtDlpError("ERROR: Sign in to confirm you're not a bot"));
        Assert.False(YtDlpRetryPolicy.IsRetryableYtDlpError("HTTP Error 404"));
    }

    /// <summary>
    /// A playlist query or an /album/ path counts as a collection; a single watch URL does not.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/playlist?list=PL1", true)]
    [InlineData("https://artist.example/album/first", true)]
    [InlineData("https://www.youtube.com/watch?v=1", false)]
    public void YtDlp_RecognisesPlaylistAndAlbumUrls(string url, bool expected) =>
        Assert.Equal(expected, YtDlpIntegrationService.IsLikelyPlaylistOrAlbumUrl(url));

    [Fact]
    public void HlsParser_ReadsByteRangesInitMapAndKeys()
    {
        var result = HlsPlaylistParser.Parse("""
            #EXTM3U
            #EXT-X-MEDIA-SEQUENCE:3
            #EXT-X-MAP:URI="init.mp4"
            #EXT-X-KEY:METHOD=AES-128,URI="/k",IV=0x01
            #EXTINF:4.0,
            #EXT-X-BYTERANGE:100@0
            main.mp4
            #EXT-X-KEY:METHOD=NONE
            #EXTINF:4.0,
            #EXT-X-BYTERANGE:50
            main.mp4
            #EXT-X-ENDLIST
            """, new Uri("https://h.example/v/x.m3u8"));
        // The first segment takes its sequence number from EXT-X-MEDIA-SEQUENCE, 3.
        Assert.Equal((false, true, 3L), (result.IsMasterPlaylist, result.IsEndList, result.Segments[0].Sequence));
        // A BYTERANGE without @ continues from the end of the previous range: 0 + 100 = 100.
        Assert.Equal(new long?[] { 0, 100 }, result.Segments.Select(s => s.ByteRangeOffset));
        // /k resolves against the host root, init.mp4 against the playlist folder, and the map
        // from the top still applies to the second segment.
        Assert.Equal(("https://h.example/k", "https://h.example/v/init.mp4"), (result.Segments[0].KeyUri!.ToString(), result.Segments[1].MapInitUri!.ToString()));
        // METHOD=NONE clears encryption for the segments after it.
        Assert.Null(result.Segments[1].KeyMethod);
    }

    [Fact]
    public void DuplicateDetector_MatchesActiveOrRecentButNotCanceled()
    {
        var now = DateTime.UtcNow;
        var active = new DownloadJob { Url = "https://www.youtube.com/watch?v=abc", Status = DownloadStatus.Downloading, CreatedAtUtc = now.AddHours(-1) };
        // youtu.be/abc matches the watch?v=abc job, so YouTube links are compared by video id, not
        // by raw URL.
        Assert.Same(active, DuplicateDownloadDetector.FindActiveOrRecentDuplicate([active], "https://youtu.be/abc", null, null, now));
        var done = new DownloadJob { Url = "https://f.example/a.zip", FileName = "a.zip", Status = DownloadStatus.Completed, CreatedAtUtc = now.AddSeconds(-5) };
        Assert.Same(done, DuplicateDownloadDetector.FindActiveOrRecentDuplicate([done], done.Url, ".zip", null, now));
        // A completed job matches 5 seconds after creation but not 9 seconds after, so the recent
        // window ends between those ages.
        Assert.Null(DuplicateDownloadDetector.FindActiveOrRecentDuplicate([done], done.Url, ".zip", null, now.AddSeconds(4)));
        done.Status = DownloadStatus.Canceled;
        // A canceled job never matches, even at once.
        Assert.Null(DuplicateDownloadDetector.FindActiveOrRecentDuplicate([done], done.Url, null, null, now));
    }

    [Fact]
    public void JobFactory_BuildsJobsFromUrlAndMedia()
    {
        var dir = Path.GetTempPath();
        var hls = DownloadJobFactory.CreateFromUrl("https://cdn.example/live/index.m3u8?t=1", null, dir, DownloadCategory.Video, -5, true, null, null, null, 99, "main",
            new Dictionary<string, string>(), " ", null, "", false, true, Path.Combine);
        // The .m3u8 name becomes index.ts with the query dropped, the unknown size stays 0,
        // MaxConnections comes out 32, and the job starts HLS and Queued.
        Assert.Equal(("index.ts", 32, 0L, true, DownloadStatus.Queued), (hls.FileName, hls.MaxConnections, hls.TotalBytes, hls.IsHlsStream, hls.Status));
        Assert.Null(hls.PageReferer);
        var audio = DownloadJobFactory.CreateFromMediaCandidate(new MediaStreamCandidate { Title = "Song", StreamUrl = "https://a.example/s", Extension = "webm", HasVideo = false }, dir, 0, Path.Combine);
        // An audio-only candidate gets its title plus extension as the name, the Music category
        // and 1 connection, although 0 was passed.
        Assert.Equal(("Song.webm", DownloadCategory.Music, 1), (audio.FileName, audio.Category, audio.MaxConnections));
        var video = DownloadJobFactory.CreateFromMediaCandidate(new MediaStreamCandidate { Title = "v", StreamUrl = "https://youtu.be/abc" }, dir, 4, Path.Combine);
        // A youtu.be stream URL yields the hqdefault thumbnail for video id abc.
        Assert.Equal("https://i.ytimg.com/vi/abc/hqdefault.jpg", video.ThumbnailUrl);
    }

    [Fact]
    public void JobFactory_TakesNullCustomHeadersAndQueue()
    {
        // Null custom headers become an empty collection and a null queue id becomes "main".
        var job = DownloadJobFactory.CreateFromUrl("https://f.example/a.zip", null, Path.GetTempPath(),
            DownloadCategory.General, 0, false, null, null, null, 1, null, null, null, null, "SHA-256", false, true, Path.Combine);
        Assert.Empty(job.CustomHeaders);
        Assert.Equal("main", job.QueueId);
    }

    [Fact]
    public void HtmlAnalyzer_ExtractsPageMediaAndSkipsAds()
    {
        const string html = """
            <meta property="og:title" content="Tom &amp; Jerry"><meta name="twitter:image" content="https://p.example/t.jpg">
            <video src="/media/clip.mp4"></video><source src="https://ads.example/ads/spot.mp4">
            <script>player({file: "//cdn.example/live/master.m3u8?k=1", file: "//cdn.example/live/master.m3u8?k=1"})</script>
            """;
        var streams = HtmlExtractionAnalyzer.ExtractStreams(html, "https://site.example/watch/1");
        // The repeated file entry appears once, the protocol-relative URL takes the page's https
        // scheme, /media/clip.mp4 resolves against the site, the /ads/ source is skipped, and the
        // HLS stream is listed first.
        Assert.Equal(["https://cdn.example/live/master.m3u8?k=1", "https://site.example/media/clip.mp4"], streams.Select(s => s.StreamUrl));
        Assert.True(streams[0].IsHls);
        // The og:title entity is decoded, and the twitter:image content becomes the thumbnail.
        Assert.Equal(("Tom & Jerry", "https://p.example/t.jpg"), (streams[0].Title, streams[0].ThumbnailUrl));
        // A page with no media gives an empty list, not null.
        Assert.Empty(HtmlExtractionAnalyzer.ExtractStreams("<p>none</p>", "https://site.example/"));
    }
}
