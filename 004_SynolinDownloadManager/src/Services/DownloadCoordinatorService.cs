/*
 * Coordinates every download job in the app: it analyses URLs into downloadable stream candidates,
 * builds jobs, runs them on the right engine, and afterwards remuxes, extracts, or opens the
 * result. Analysis tries HLS playlist probing first, then playlist extraction through the yt-dlp
 * service, then scanning the page HTML, and finally the yt-dlp service's single-page stream list.
 * RunJobAsync tracks each running job by a cancellation source keyed on its id, and the pause,
 * schedule and queue methods act on that shared map. InitializeAsync loads the saved settings and
 * queues that the other methods read, and SaveStateAsync writes them back.
 */
using Synolin.DownloadManager;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Domain.Services;
using Synolin.DownloadManager.Core.Infrastructure.Downloading;
using Synolin.DownloadManager.Core.Infrastructure.Http;
using Synolin.DownloadManager.Core.Infrastructure.Ipc;
using Synolin.DownloadManager.Core.Infrastructure.Media;
using Synolin.DownloadManager.Core.Infrastructure.Persistence;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Synolin.DownloadManager.Services;

/// <summary>
/// One instance owns the engines, the shared rate limiters and the browser bridge server, and
/// Dispose releases them.
/// </summary>
public sealed class DownloadCoordinatorService : IDisposable
{
    private readonly JobStateRepository _repository;
    /// <summary>
    /// A key is present only while RunJobAsync is running that job, so this map is both the "is
    /// running" flag and the handle that pause uses to cancel.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _activeTokens = new();
    /// <summary>
    /// Entries are never removed here, so a job run again reuses its limiter and
    /// UpdateJobSpeedLimit can reach it between runs.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TokenBucketRateLimiter> _jobLimiters = new();
    private readonly MultiSegmentDownloadEngine _httpEngine = new();
    private readonly HlsStreamDownloader _hlsEngine = new();
    private readonly HttpUrlProber _urlProber = new();

    public MediaRemuxService RemuxService { get; }

    public AppSettings Settings { get; private set; } = new();
    public List<DownloadQueueConfig> Queues { get; private set; } = DownloadQueueConfig.CreateDefaults();
    /// <summary>
    /// Starts with limit 0; InitializeAsync and UpdateGlobalSpeedLimit replace this with the
    /// setting value.
    /// </summary>
    public TokenBucketRateLimiter GlobalRateLimiter { get; } = new(0);
    public BrowserIntegrationServer BrowserServer { get; } = new();
    public YtDlpIntegrationService YtDlpService { get; } = new();

    /// <summary>
    /// The remux service is given the same yt-dlp service instance that this class uses for
    /// analysis and downloads.
    /// </summary>
    public DownloadCoordinatorService(JobStateRepository? repository = null)
    {
        _repository = repository ?? new JobStateRepository();
        RemuxService = new MediaRemuxService(YtDlpService);
    }

    /// <summary>
    /// Call this before relying on Settings or Queues, which until then hold defaults. If starting
    /// the browser bridge throws, the exception is ignored and loading still returns the state.
    /// </summary>
    public async Task<AppPersistedState> InitializeAsync()
    {
        var state = await _repository.LoadAsync().ConfigureAwait(false);
        Settings = state.Settings;
        Queues = state.Queues;
        GlobalRateLimiter.SetLimit(Settings.GlobalSpeedLimitBytesPerSec);
        try
        {
            BrowserServer.Start(Settings.BrowserBridgePort);
        }
        catch
        {
        }

        return state;
    }

    /// <summary>
    /// True from the moment RunJobAsync registers the job until its finally block removes it.
    /// </summary>
    public bool IsJobRunning(Guid jobId) => _activeTokens.ContainsKey(jobId);

    public bool TargetFileExists(DownloadJob job) => File.Exists(job.TargetFilePath);

    public Task<UrlProbeResult> ProbeUrlAsync(string url, IDictionary<string, string?>? headers = null, string? referer = null, CancellationToken cancellationToken = default)
        => _urlProber.ProbeAsync(url, headers, referer, cancellationToken);

    /// <summary>
    /// Analyses without forcing playlist extraction and with "m4a" as the preferred playlist
    /// extension.
    /// </summary>
    public Task<IReadOnlyList<MediaStreamCandidate>> AnalyzeMediaUrlAsync(string url, Action<string>? onStatus = null, CancellationToken cancellationToken = default)
        => AnalyzeMediaUrlAsync(url, onStatus, null, null, false, "m4a", cancellationToken);

    /// <summary>
    /// Same defaults as the shorter overload, but passes caller headers and referer through.
    /// </summary>
    public Task<IReadOnlyList<MediaStreamCandidate>> AnalyzeMediaUrlAsync(string url, Action<string>? onStatus, IDictionary<string, string?>? headers, string? referer = null, CancellationToken cancellationToken = default)
        => AnalyzeMediaUrlAsync(url, onStatus, headers, referer, false, "m4a", cancellationToken);

    /// <summary>
    /// Strategies run in a fixed order and the first non-empty result wins: HLS probing, forced
    /// playlist extraction, an HTML scan for hosts not in the dedicated platform list, a second
    /// playlist attempt, and finally the yt-dlp service's stream list. Whenever an external step
    /// may be needed, the yt-dlp tool is installed first if it cannot be found.
    /// </summary>
    public async Task<IReadOnlyList<MediaStreamCandidate>> AnalyzeMediaUrlAsync(string url, Action<string>? onStatus, IDictionary<string, string?>? headers, string? referer, bool extractPlaylist, string? preferredPlaylistExtension = "m4a", CancellationToken cancellationToken = default)
    {
        // This is a substring test, so an ".m3u8" in the query string also sends the URL down the
        // HLS path.
        if (url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            onStatus?.Invoke("Đang kiểm tra chất lượng video...");
            var parseResult = await _hlsEngine.ProbePlaylistAsync(url, headers, referer, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<MediaStreamCandidate> streams;
            // A media playlist, or a master playlist with no variants, becomes one candidate. Its
            // Resolution field shows the segment count instead of a size.
            if (!parseResult.IsMasterPlaylist || parseResult.Variants.Count == 0)
            {
                streams = new List<MediaStreamCandidate>
                {
                    new()
                    {
                        Title = FileCategoryResolver.ExtractFileNameFromUrlAndHeaders(url, null, "application/vnd.apple.mpegurl"),
                        PageUrl = url,
                        StreamUrl = url,
                        Extension = "ts",
                        Resolution = $"{parseResult.Segments.Count} đoạn video",
                        IsHls = true
                    }
                };
            }
            else
            {
                // Each variant becomes one candidate. A missing resolution falls back to bandwidth
                // in kbps, so a Bandwidth of 2500000 shows "2500 kbps".
                streams = parseResult.Variants
                    .Select(v => new MediaStreamCandidate
                    {
                        Title = string.IsNullOrWhiteSpace(v.Name) ? "Video" : v.Name,
                        PageUrl = url,
                        StreamUrl = v.Uri.ToString(),
                        Extension = "ts",
                        Resolution = v.Resolution ?? $"{v.Bandwidth / 1000} kbps",
                        IsHls = true
                    })
                    .ToList();
            }

            // Caller headers overwrite any header the candidate already has. The referer argument
            // is only added when no Referer is present, so a Referer inside headers wins over it.
            foreach (var stream in streams)
            {
                if (headers != null)
                {
                    foreach (var kv in headers)
                    {
                        if (!string.IsNullOrWhiteSpace(kv.Value))
                        {
                            stream.Headers[kv.Key] = kv.Value;
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(referer) && !stream.Headers.ContainsKey("Referer"))
                {
                    stream.Headers["Referer"] = referer.Trim();
                }
            }

            return streams;
        }

        // Forced when the caller asks for it, or when the URL has no "v=" and looks like a
        // playlist or album. For example, a URL with both "v=" and a list parameter is only forced
        // if extractPlaylist is true.
        var forcePlaylist = extractPlaylist
            || (!url.Contains("v=", StringComparison.OrdinalIgnoreCase) && YtDlpIntegrationService.IsLikelyPlaylistOrAlbumUrl(url));
        if (forcePlaylist)
        {
            // If extraction returns an empty list, analysis falls through to the HTML scan and the
            // later steps instead of returning nothing.
            if (IsDedicatedVideoPlatformUrl(url) || YtDlpIntegrationService.IsLikelyPlaylistOrAlbumUrl(url))
            {
                if (YtDlpService.FindExecutablePath() == null)
                {
                    onStatus?.Invoke("Đang tải bộ hỗ trợ video lần đầu...");
                    await YtDlpService.EnsureYtDlpInstalledAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                }

                onStatus?.Invoke("Đang lấy danh sách bài hát...");
                var playlistStreams = await YtDlpService.ExtractPlaylistStreamsAsync(url, headers, referer, preferredPlaylistExtension, cancellationToken).ConfigureAwait(false);
                if (playlistStreams.Count > 0)
                {
                    return playlistStreams;
                }
            }
        }

        // For non-video-platform pages: first try to find media embedded directly in the HTML via our own parser.
        if (!IsDedicatedVideoPlatformUrl(url))
        {
            // Any exception in this block is caught below, so a failed fetch or parse simply moves
            // on to the yt-dlp service.
            onStatus?.Invoke("Đang tìm video / nhạc trên trang...");
            try
            {
                // The returned page URL is what the extractor resolves against, and it becomes the
                // Referer of every candidate found.
                var (html, finalPageUrl, setCookieHeader) = await _urlProber.FetchPageHtmlAsync(url, headers, referer, cancellationToken).ConfigureAwait(false);
                var htmlStreams = HtmlExtractionAnalyzer.ExtractStreams(html, finalPageUrl);
                if (htmlStreams.Count > 0)
                {
                    foreach (var stream in htmlStreams)
                    {
                        if (headers != null)
                        {
                            foreach (var kv in headers)
                            {
                                // Unlike the HLS branch, caller headers here do not overwrite
                                // headers the extractor already set.
                                if (!string.IsNullOrWhiteSpace(kv.Value) && !stream.Headers.ContainsKey(kv.Key))
                                {
                                    stream.Headers[kv.Key] = kv.Value;
                                }
                            }
                        }
                        // Combines any Cookie the candidate already carries with the page
                        // response's Set-Cookie value, so later requests send the cookies the page
                        // set.
                        var mergedCookie = HttpUrlProber.MergeCookieHeader(stream.Headers.TryGetValue("Cookie", out var existingCookie) ? existingCookie : null, setCookieHeader);
                        if (!string.IsNullOrWhiteSpace(mergedCookie))
                        {
                            stream.Headers["Cookie"] = mergedCookie;
                        }
                        // Always replaced, even if the extractor or the caller supplied a Referer.
                        stream.Headers["Referer"] = finalPageUrl;

                        // Sizes are probed one by one and only for small result sets of at most 10
                        // candidates, which caps the extra requests. Only non-HLS candidates with
                        // unknown size are probed, and a failed probe leaves the size unknown.
                        if (htmlStreams.Count <= 10 && !stream.IsHls && stream.EstimatedSizeBytes <= 0)
                        {
                            try
                            {
                                var probe = await _urlProber.ProbeAsync(stream.StreamUrl, stream.Headers, finalPageUrl, cancellationToken).ConfigureAwait(false);
                                if (probe.ContentLength > 0)
                                {
                                    stream.EstimatedSizeBytes = probe.ContentLength;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    return htmlStreams;
                }
            }
            catch
            {
            }
        }

        // Every path below needs the external tool, so it is installed before the remaining calls.
        if (YtDlpService.FindExecutablePath() == null)
        {
            onStatus?.Invoke("Đang tải bộ hỗ trợ video lần đầu...");
            await YtDlpService.EnsureYtDlpInstalledAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // This is reached by forced URLs that skipped the first playlist block, or that got an
        // empty list there. Extraction is asked again now that the HTML scan found nothing.
        if (forcePlaylist)
        {
            onStatus?.Invoke("Đang lấy danh sách bài hát...");
            var playlistStreams = await YtDlpService.ExtractPlaylistStreamsAsync(url, headers, referer, preferredPlaylistExtension, cancellationToken).ConfigureAwait(false);
            if (playlistStreams.Count > 0)
            {
                return playlistStreams;
            }
        }

        // This is the last resort: an empty list from here is returned to the caller as is.
        onStatus?.Invoke("Đang lấy danh sách chất lượng...");
        return await YtDlpService.ExtractMediaStreamsAsync(url, headers, referer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches by substring of the lowercased host, so any subdomain of the listed sites matches,
    /// as does any host that merely contains one of these names. Strings that are not absolute URIs
    /// return false.
    /// </summary>
    private static bool IsDedicatedVideoPlatformUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        return host.Contains("youtube.com") ||
               host.Contains("youtu.be") ||
               host.Contains("tiktok.com") ||
               host.Contains("facebook.com") ||
               host.Contains("fb.watch") ||
               host.Contains("instagram.com") ||
               host.Contains("bilibili.com") ||
               host.Contains("vimeo.com") ||
               host.Contains("soundcloud.com") ||
               host.Contains("bandcamp.com");
    }

    /// <summary>
    /// The allocator keeps the new target path off both existing files and the targets of
    /// existingJobs.
    /// </summary>
    public DownloadJob CreateJobFromMediaCandidate(MediaStreamCandidate candidate, string saveDirectory, IEnumerable<DownloadJob>? existingJobs = null) =>
        DownloadJobFactory.CreateFromMediaCandidate(candidate, saveDirectory, Settings.DefaultConnectionsPerFile, UniquePathAllocator(existingJobs));

    public DownloadJob CreateJobFromBrowserRequest(BrowserDownloadRequest request, IEnumerable<DownloadJob>? existingJobs = null) =>
        DownloadJobFactory.CreateFromExternalRequest(request.Url, request.FileName, request.Referer, request.Cookies, request.UserAgent, request.FileSize, request.MimeType, Settings, UniquePathAllocator(existingJobs));

    // Paths of jobs in the list count as taken too, so two queued jobs never share a target file.
    private static Func<string, string, string> UniquePathAllocator(IEnumerable<DownloadJob>? existingJobs) =>
        existingJobs is null
            ? LocalFileStorageService.AllocateUniqueFilePath
            : (directory, fileName) => LocalFileStorageService.AllocateUniqueFilePath(directory, fileName, existingJobs.Select(j => j.TargetFilePath));

    /// <summary>
    /// Builds a job that the yt-dlp service downloads straight from the page URL; the stream URL is
    /// the page itself, and the format selector comes from the request.
    /// </summary>
    public DownloadJob CreateDirectYtDlpJob(BrowserPageVideoRequest request, IEnumerable<DownloadJob>? existingJobs = null)
    {
        // Trims whitespace and leading dots, so ".MP3" becomes "MP3". It then counts as audio-only
        // because the comparison ignores case.
        var extension = string.IsNullOrWhiteSpace(request.Extension) ? "mp4" : request.Extension.Trim().TrimStart('.');
        var isAudioOnly = extension.Equals("m4a", StringComparison.OrdinalIgnoreCase) || extension.Equals("mp3", StringComparison.OrdinalIgnoreCase);
        var title = string.IsNullOrWhiteSpace(request.PageTitle) ? "video" : request.PageTitle.Trim();
        // A title like "Song - YouTube" becomes "Song".
        if (title.EndsWith(" - YouTube", StringComparison.OrdinalIgnoreCase))
        {
            title = title[..^" - YouTube".Length].Trim();
        }

        var candidate = new MediaStreamCandidate
        {
            Title = title,
            PageUrl = request.PageUrl,
            StreamUrl = request.PageUrl,
            Extension = extension,
            HasVideo = !isAudioOnly,
            HasAudio = true,
            IsYtDlpManaged = true,
            YtDlpFormatSelector = request.FormatSelector,
            ThumbnailUrl = request.ThumbnailUrl
        };

        if (!string.IsNullOrWhiteSpace(request.Referer))
        {
            candidate.Headers["Referer"] = request.Referer;
        }
        if (!string.IsNullOrWhiteSpace(request.Cookies))
        {
            candidate.Headers["Cookie"] = request.Cookies;
        }
        if (!string.IsNullOrWhiteSpace(request.UserAgent))
        {
            candidate.Headers["User-Agent"] = request.UserAgent;
        }

        // Audio-only jobs go to the Music folder and everything else to the Video folder.
        var saveDirectory = Settings.ResolveSaveDirectory(isAudioOnly ? DownloadCategory.Music : DownloadCategory.Video);
        return DownloadJobFactory.CreateFromMediaCandidate(candidate, saveDirectory, Settings.DefaultConnectionsPerFile, UniquePathAllocator(existingJobs));
    }

    /// <summary>
    /// Passes no job list, so only the storage service's own checks decide uniqueness.
    /// </summary>
    public string AllocateUniquePath(string directory, string fileName) =>
        LocalFileStorageService.AllocateUniqueFilePath(directory, fileName);

    public void DeleteJobArtifacts(DownloadJob job) =>
        LocalFileStorageService.DeleteJobArtifacts(job);

    /// <summary>
    /// ComputedChecksum is always overwritten. ChecksumMatched is only updated when an expected
    /// value exists, otherwise it keeps its previous value.
    /// </summary>
    public async Task<string> VerifyJobChecksumAsync(DownloadJob job, CancellationToken cancellationToken = default)
    {
        var actual = await FileChecksumService.ComputeFileHashAsync(job.TargetFilePath, job.ChecksumAlgorithm, cancellationToken).ConfigureAwait(false);
        job.ComputedChecksum = actual;
        if (!string.IsNullOrWhiteSpace(job.ExpectedChecksum))
        {
            job.ChecksumMatched = ChecksumVerifier.Verify(actual, job.ExpectedChecksum);
        }

        return actual;
    }

    /// <summary>
    /// The concurrency policy receives the queue configs, the running test and the global maximum,
    /// and decides which jobs start.
    /// </summary>
    public IReadOnlyList<DownloadJob> SelectNextJobsToStart(IEnumerable<DownloadJob> jobs) =>
        QueueConcurrencyPolicy.SelectJobsToStart(jobs, Queues, IsJobRunning, Settings.MaxConcurrentDownloads);

    /// <summary>
    /// Once a running queue has no active or queued jobs left, it is marked stopped even when it
    /// has no post action. A later call for the same queue then returns false, so the action fires
    /// at most once per run.
    /// </summary>
    public bool ShouldRunQueuePostAction(string queueId, IEnumerable<DownloadJob> jobs, out PostQueueAction action)
    {
        action = PostQueueAction.None;
        var queue = Queues.FirstOrDefault(q => q.Id == queueId);
        if (queue == null || !queue.IsRunning)
        {
            return false;
        }

        if (QueueConcurrencyPolicy.HasRemainingActiveOrQueuedJobs(jobs, queueId))
        {
            return false;
        }

        queue.IsRunning = false;
        action = queue.PostAction;
        return action != PostQueueAction.None;
    }

    /// <summary>
    /// Start is checked before stop for each queue, so a queue that matches both only starts. When
    /// several queues trigger, the message describes the last one.
    /// </summary>
    public (bool Triggered, string? Message) EvaluateSchedules(IEnumerable<DownloadJob> jobs, DateTime localNow)
    {
        var jobList = jobs.ToList();
        var triggered = false;
        string? message = null;

        foreach (var queue in Queues)
        {
            if (SchedulePolicyEvaluator.ShouldStartNow(queue, localNow))
            {
                queue.IsRunning = true;
                queue.LastScheduledStartDate = DateOnly.FromDateTime(localNow);

                // Scheduled jobs of the queue become Queued, so the normal selection can pick them
                // up.
                foreach (var job in jobList.Where(j => j.QueueId == queue.Id && j.Status == DownloadStatus.Scheduled))
                {
                    job.Status = DownloadStatus.Queued;
                }

                message = $"Hàng đợi \"{queue.Name}\" đã bắt đầu theo lịch.";
                triggered = true;
            }
            else if (SchedulePolicyEvaluator.ShouldStopNow(queue, localNow))
            {
                queue.IsRunning = false;
                // Queued jobs go back to Scheduled directly. Downloading and Merging jobs are
                // cancelled through PauseJob, which only affects jobs with an active token.
                foreach (var job in jobList.Where(j => j.QueueId == queue.Id && (j.Status == DownloadStatus.Downloading ||
                                                                                 j.Status == DownloadStatus.Merging ||
                                                                                 j.Status == DownloadStatus.Queued)))
                {
                    if (job.Status == DownloadStatus.Queued)
                    {
                        job.Status = DownloadStatus.Scheduled;
                    }
                    else
                    {
                        PauseJob(job.Id);
                    }
                }

                message = $"Hàng đợi \"{queue.Name}\" đã dừng theo lịch.";
                triggered = true;
            }
        }

        return (triggered, message);
    }

    /// <summary>
    /// A second call for a job that is already running returns at once without starting another
    /// download. onFinished runs after every run that was actually started, whether it completed,
    /// was cancelled or failed.
    /// </summary>
    public async Task RunJobAsync(DownloadJob job, Action<DownloadJobSnapshot> onSnapshot, Action<DownloadJob>? onFinished = null)
    {
        if (!_activeTokens.TryAdd(job.Id, new CancellationTokenSource()))
        {
            return;
        }

        // The source stored in the map is read back, because that is the one PauseJob cancels.
        var cts = _activeTokens[job.Id];
        var limiter = _jobLimiters.GetOrAdd(job.Id, _ => new TokenBucketRateLimiter(job.SpeedLimitBytesPerSec));
        // Applied on every run, so a limit changed while the job was idle takes effect now.
        limiter.SetLimit(job.SpeedLimitBytesPerSec);

        // Progress<T> captures the SynchronizationContext current at this line, so onSnapshot runs
        // on that context when one exists.
        var progress = new Progress<DownloadJobSnapshot>(onSnapshot);

        try
        {
            // The yt-dlp flag is checked first. Then an HLS flag or ".m3u8" in the URL chooses the
            // HLS engine; that branch sets the flag so format resolution below treats the file as
            // a stream. All other jobs go to the multi-segment HTTP engine.
            if (job.IsYtDlpManaged)
            {
                await YtDlpService.DownloadWithYtDlpAsync(job, progress, cts.Token).ConfigureAwait(false);
            }
            else if (job.IsHlsStream || job.Url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                job.IsHlsStream = true;
                await _hlsEngine.DownloadAsync(job, GlobalRateLimiter, limiter, progress, cts.Token).ConfigureAwait(false);
            }
            else
            {
                await _httpEngine.DownloadAsync(job, GlobalRateLimiter, limiter, progress, cts.Token).ConfigureAwait(false);
            }

            // Each post step runs only if the job is Completed and the file exists. A remux can
            // change TargetFilePath, so the archive check re-reads the new path.
            if (job.Status == DownloadStatus.Completed && File.Exists(job.TargetFilePath))
            {
                var tsFormat = MediaRemuxPlanner.ResolveAutoOutputFormat(
                    job.TargetTsOutputFormat,
                    Settings.HlsOutputFormat,
                    job.TargetFilePath,
                    job.IsHlsStream);
                if (tsFormat != HlsOutputFormat.Ts)
                {
                    await RemuxCompletedTsJobAsync(job, tsFormat, onSnapshot, cts.Token).ConfigureAwait(false);
                }
            }

            if (job.Status == DownloadStatus.Completed && File.Exists(job.TargetFilePath))
            {
                if (job.AutoExtractAfterDownload || Settings.AutoExtractArchives)
                {
                    if (ArchiveExtractionService.IsSupportedArchive(job.TargetFilePath))
                    {
                        await ExtractCompletedArchiveAsync(job, onSnapshot, cts.Token).ConfigureAwait(false);
                    }
                }
            }

            // Cancelled or failed runs skip the post action. The exceptions are caught below, and
            // the job keeps whatever status the engine gave it.
            if (job.Status == DownloadStatus.Completed)
            {
                ExecutePostDownloadAction(job);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // The token is removed before onFinished runs, so IsJobRunning already reports false
            // inside the callback.
            _activeTokens.TryRemove(job.Id, out _);
            cts.Dispose();
            onFinished?.Invoke(job);
        }
    }

    /// <summary>
    /// Any output format other than Mkv maps to Mp4. During the conversion the job shows
    /// Converting, and it always ends as Completed.
    /// </summary>
    private async Task RemuxCompletedTsJobAsync(
        DownloadJob job,
        HlsOutputFormat outputFormat,
        Action<DownloadJobSnapshot> onSnapshot,
        CancellationToken cancellationToken)
    {
        var targetFormat = outputFormat == HlsOutputFormat.Mkv ? MediaContainerFormat.Mkv : MediaContainerFormat.Mp4;
        var formatLabel = targetFormat.ToString().ToUpperInvariant();
        job.Status = DownloadStatus.Converting;
        onSnapshot(new DownloadJobSnapshot(
            job.Id, DownloadStatus.Converting, job.TotalBytes, job.DownloadedBytes, 0,
            null, true,
            job.Segments.Select(s => s.Clone()).ToList(), null,
            $"[{DateTime.Now:HH:mm:ss}] Đang đóng gói sang {formatLabel}..."));

        try
        {
            // Output goes next to the current file, or to SaveDirectory if the path has no
            // directory part.
            var saveDir = Path.GetDirectoryName(job.TargetFilePath) ?? job.SaveDirectory;
            var remuxResult = await RemuxService.ConvertAsync(
                job.TargetFilePath,
                saveDir,
                targetFormat,
                verify: true,
                progress: null,
                cancellationToken).ConfigureAwait(false);

            // On success the job then describes the new file. The byte counts equal the output
            // size, so the job reads fully downloaded, and InitializeFilePaths runs after the path
            // fields change.
            job.TargetFilePath = remuxResult.OutputPath;
            job.FileName = Path.GetFileName(remuxResult.OutputPath);
            job.SaveDirectory = Path.GetDirectoryName(remuxResult.OutputPath) ?? job.SaveDirectory;
            job.TotalBytes = remuxResult.OutputBytes;
            job.DownloadedBytes = remuxResult.OutputBytes;
            job.MimeType = targetFormat == MediaContainerFormat.Mkv ? "video/x-matroska" : "video/mp4";
            job.ErrorMessage = null;
            job.InitializeFilePaths();
            job.Status = DownloadStatus.Completed;
            job.CompletedAtUtc = DateTime.UtcNow;

            onSnapshot(new DownloadJobSnapshot(
                job.Id, DownloadStatus.Completed, job.TotalBytes, job.DownloadedBytes, 0,
                TimeSpan.Zero, true,
                job.Segments.Select(s => s.Clone()).ToList(), null,
                $"[{DateTime.Now:HH:mm:ss}] Hoàn tất đóng gói sang {formatLabel}: {job.FileName}"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation and failure both keep the original TS file and the Completed status.
            // Only a failure records an error message.
            job.Status = DownloadStatus.Completed;
            onSnapshot(new DownloadJobSnapshot(
                job.Id, DownloadStatus.Completed, job.TotalBytes, job.DownloadedBytes, 0,
                TimeSpan.Zero, true,
                job.Segments.Select(s => s.Clone()).ToList(), null,
                $"[{DateTime.Now:HH:mm:ss}] Đã hủy đóng gói {formatLabel}, giữ nguyên tệp TS gốc."));
        }
        catch (Exception ex)
        {
            job.Status = DownloadStatus.Completed;
            job.ErrorMessage = $"Đóng gói {formatLabel} thất bại (đã giữ nguyên tệp TS): {ex.Message}";
            onSnapshot(new DownloadJobSnapshot(
                job.Id, DownloadStatus.Completed, job.TotalBytes, job.DownloadedBytes, 0,
                TimeSpan.Zero, true,
                job.Segments.Select(s => s.Clone()).ToList(), job.ErrorMessage,
                $"[{DateTime.Now:HH:mm:ss}] {job.ErrorMessage}"));
        }
    }

    /// <summary>
    /// A job that is not running is ignored. The try covers a token the finishing run may already
    /// have disposed, because Cancel on a disposed source throws.
    /// </summary>
    public void PauseJob(Guid jobId)
    {
        if (_activeTokens.TryGetValue(jobId, out var cts))
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Cancels every running job; each run then ends through its own cancellation handling and
    /// finally block.
    /// </summary>
    public void PauseAll()
    {
        foreach (var cts in _activeTokens.Values)
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Negative values become 0. The value is stored in Settings as well, so SaveStateAsync
    /// persists it.
    /// </summary>
    public void UpdateGlobalSpeedLimit(long bytesPerSec)
    {
        Settings.GlobalSpeedLimitBytesPerSec = Math.Max(0, bytesPerSec);
        GlobalRateLimiter.SetLimit(Settings.GlobalSpeedLimitBytesPerSec);
    }

    /// <summary>
    /// The running limiter, or the one kept from an earlier run, is updated at once. Otherwise the
    /// value is picked up when RunJobAsync creates the limiter.
    /// </summary>
    public void UpdateJobSpeedLimit(DownloadJob job, long bytesPerSec)
    {
        job.SpeedLimitBytesPerSec = Math.Max(0, bytesPerSec);
        if (_jobLimiters.TryGetValue(job.Id, out var limiter))
        {
            limiter.SetLimit(job.SpeedLimitBytesPerSec);
        }
    }

    /// <summary>
    /// Saves the live Settings and Queues objects along with a list copy of the jobs.
    /// </summary>
    public Task SaveStateAsync(IEnumerable<DownloadJob> jobs)
    {
        var state = new AppPersistedState
        {
            Settings = Settings,
            Queues = Queues,
            Jobs = jobs.ToList()
        };

        return _repository.SaveAsync(state);
    }

    /// <summary>
    /// The first snapshot reports Converting without changing job.Status. The job ends Completed
    /// whether extraction succeeds or not, and a failure shows only as ErrorMessage.
    /// </summary>
    private static async Task ExtractCompletedArchiveAsync(DownloadJob job, Action<DownloadJobSnapshot> onSnapshot, CancellationToken cancellationToken)
    {
        onSnapshot(new DownloadJobSnapshot(
            job.Id, DownloadStatus.Converting, job.TotalBytes, job.DownloadedBytes, 0,
            null, job.SupportsRange,
            job.Segments.Select(s => s.Clone()).ToList(), null,
            $"[{DateTime.Now:HH:mm:ss}] Đang giải nén tệp..."));

        var result = await ArchiveExtractionService.ExtractArchiveAsync(job.TargetFilePath, cancellationToken).ConfigureAwait(false);

        job.Status = DownloadStatus.Completed;
        job.ErrorMessage = result.Success ? null : result.ErrorMessage;

        var statusMsg = result.Success
            ? $"[{DateTime.Now:HH:mm:ss}] Đã giải nén vào: {result.ExtractedDirectory}"
            : $"[{DateTime.Now:HH:mm:ss}] {result.ErrorMessage}";

        onSnapshot(new DownloadJobSnapshot(
            job.Id, DownloadStatus.Completed, job.TotalBytes, job.DownloadedBytes, 0,
            null, job.SupportsRange,
            job.Segments.Select(s => s.Clone()).ToList(), job.ErrorMessage,
            statusMsg));
    }

    /// <summary>
    /// Opens the file with its associated application through the shell; does nothing when the file
    /// is missing.
    /// </summary>
    public static void OpenFile(DownloadJob job)
    {
        if (!File.Exists(job.TargetFilePath))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(job.TargetFilePath) { UseShellExecute = true });
    }

    /// <summary>
    /// Needs a media job and at least one of the target, temp or ".part" files on disk.
    /// </summary>
    public static bool CanPreviewMediaJob(DownloadJob job)
    {
        if (!IsPreviewableMediaJob(job))
        {
            return false;
        }

        return ResolveExistingPreviewSourcePath(job) != null;
    }

    /// <summary>
    /// A finished file is opened directly. Otherwise the first 64 MiB of the partial data is copied
    /// into a preview file under local application data, and that copy is opened.
    /// </summary>
    public static (bool Success, string? Message) PreviewMedia(DownloadJob job)
    {
        if (!IsPreviewableMediaJob(job))
        {
            return (false, "Chỉ hỗ trợ xem trước cho tệp video hoặc âm thanh.");
        }

        if (job.Status == DownloadStatus.Completed && File.Exists(job.TargetFilePath))
        {
            OpenFile(job);
            return (true, $"Đang phát: {job.FileName}");
        }

        var sourcePath = ResolveExistingPreviewSourcePath(job);
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return (false, "Chưa có dữ liệu tải về để xem trước.");
        }

        // The preview gets the target's extension so the shell chooses a matching player. Targets
        // without an extension default to ".mp4".
        var extension = Path.GetExtension(job.TargetFilePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".mp4";
        }

        var previewDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SynolinDownloadManager",
            "preview");
        Directory.CreateDirectory(previewDir);

        // That is 64 × 1024 × 1024 = 67,108,864 bytes.
        const long maxPreviewBytes = 64L * 1024 * 1024;
        var previewPath = Path.Combine(previewDir, $"preview{extension}");
        try
        {
            if (CopyLeadingBytesSafely(sourcePath, previewPath, maxPreviewBytes) <= 0)
            {
                return (false, "Tệp đang tải chưa đủ dữ liệu để xem trước.");
            }
        }
        catch (IOException)
        {
            // Falls back to a per-job file name when the shared preview file cannot be written.
            previewPath = Path.Combine(previewDir, $"preview_{job.Id:N}{extension}");
            try
            {
                if (CopyLeadingBytesSafely(sourcePath, previewPath, maxPreviewBytes) <= 0)
                {
                    return (false, "Tệp đang tải chưa đủ dữ liệu để xem trước.");
                }
            }
            catch (IOException ex)
            {
                // Both preview files may still be held open by the player.
                return (false, "Không thể tạo bản xem trước: " + ex.Message);
            }
        }

        // Reached only after a copy of at least one byte.
        Process.Start(new ProcessStartInfo(previewPath) { UseShellExecute = true });
        return (true, $"Đang mở bản xem trước: {job.FileName}");
    }

    /// <summary>
    /// Only absolute http or https URLs are opened; anything else is silently ignored.
    /// </summary>
    public static void OpenUrlInBrowser(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Video and Music categories always qualify; other jobs qualify by the target path's
    /// lowercased extension.
    /// </summary>
    private static bool IsPreviewableMediaJob(DownloadJob job)
    {
        if (job.Category is DownloadCategory.Video or DownloadCategory.Music)
        {
            return true;
        }

        var ext = Path.GetExtension(job.TargetFilePath).ToLowerInvariant();
        return ext is ".mp4" or ".mkv" or ".mov" or ".m4v" or ".flv" or ".wav"
               or ".avi" or ".mp3" or ".m4a" or ".aac" or ".ogg" or ".webm" or ".flac" or ".opus" or ".ts";
    }

    /// <summary>
    /// Looks for the finished target first, then the recorded temp file, and finally the target
    /// path with ".part" appended.
    /// </summary>
    private static string? ResolveExistingPreviewSourcePath(DownloadJob job)
    {
        if (File.Exists(job.TargetFilePath))
        {
            return job.TargetFilePath;
        }

        if (!string.IsNullOrWhiteSpace(job.TempFilePath) && File.Exists(job.TempFilePath))
        {
            return job.TempFilePath;
        }

        var partFile = $"{job.TargetFilePath}.part";
        return File.Exists(partFile) ? partFile : null;
    }

    /// <summary>
    /// The share flags let this read a file that the downloader may still be writing. The amount to
    /// copy is fixed from the length at open time. An empty source returns 0 without creating the
    /// destination; otherwise the method returns the number of bytes copied, which can be fewer if
    /// a read returns 0. For example, a 10 MiB source copies 10,485,760 bytes in 128 reads of
    /// 81,920 bytes.
    /// </summary>
    private static long CopyLeadingBytesSafely(string sourcePath, string destinationPath, long maxBytes)
    {
        using var stream = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var toCopy = Math.Min(maxBytes, stream.Length);
        if (toCopy <= 0)
        {
            return 0;
        }

        using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long copied = 0;
        while (copied < toCopy)
        {
            var remaining = toCopy - copied;
            var chunk = (int)Math.Min(buffer.Length, remaining);
            var read = stream.Read(buffer, 0, chunk);
            if (read <= 0)
            {
                break;
            }

            output.Write(buffer, 0, read);
            copied += read;
        }

        return copied;
    }

    /// <summary>
    /// The "/select," argument makes Explorer open the folder with the file highlighted. Without
    /// the file it opens the save directory, and without either it does nothing.
    /// </summary>
    public static void OpenContainingFolder(DownloadJob job)
    {
        if (File.Exists(job.TargetFilePath))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{job.TargetFilePath}\"")
            {
                UseShellExecute = true
            });
            return;
        }

        if (Directory.Exists(job.SaveDirectory))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{job.SaveDirectory}\"")
            {
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// The directory is created first so Explorer always has an existing folder to open.
    /// </summary>
    public static void OpenDirectory(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return;
        }

        Directory.CreateDirectory(directoryPath);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directoryPath}\"")
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Runs the Windows shutdown command with a 30-second delay and a message. It is started
    /// directly and without a console window.
    /// </summary>
    public static void ScheduleSystemShutdown()
    {
        Process.Start(new ProcessStartInfo("shutdown", "/s /t 30 /c \"Synolin Download Manager đã hoàn tất tải xuống.\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Any other PostAction value does nothing.
    /// </summary>
    private static void ExecutePostDownloadAction(DownloadJob job)
    {
        switch (job.PostAction)
        {
            case PostDownloadAction.OpenFile:
                OpenFile(job);
                break;
            case PostDownloadAction.OpenFolder:
                OpenContainingFolder(job);
                break;
            case PostDownloadAction.ShutdownPc:
                ScheduleSystemShutdown();
                break;
        }
    }

    /// <summary>
    /// Running jobs are cancelled before the server, prober and engines they use are disposed.
    /// </summary>
    public void Dispose()
    {
        PauseAll();
        BrowserServer.Dispose();
        _urlProber.Dispose();
        _httpEngine.Dispose();
        _hlsEngine.Dispose();
    }
}
