/*
 * Builds DownloadJob records from three inputs: a direct link with metadata already probed, a
 * media stream candidate, and an external request that carries browser headers. Each path works
 * out a sanitized file name and passes it, with a directory, to the caller's uniquePathAllocator.
 * It then reads the final name back from the returned path, clamps size to zero or more and
 * connections to 1–32, copies headers into a case-insensitive dictionary, and calls
 * InitializeFilePaths last. ResolveMediaFileName is shared by the link and stream paths to swap a
 * playlist or container suffix for the output extension.
 */
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Infrastructure.Downloading;
using Synolin.DownloadManager.Core.Infrastructure.Media;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// Pure factory methods for building DownloadJob instances from various sources.
/// </summary>
public static class DownloadJobFactory
{
    /// <summary>
    /// Ensures a known media container extension for muxed output files.
    /// </summary>
    public static string ResolveMediaFileName(string baseTitle, string ext)
    {
        // A blank ext falls back to ".mp4"; otherwise a missing dot is added, so "mkv" becomes
        // ".mkv".
        var normalizedExt = string.IsNullOrWhiteSpace(ext)
            ? ".mp4"
            : ext.StartsWith('.') ? ext.Trim() : "." + ext.Trim();

        // A title that already ends with the target extension, in any letter case, is returned
        // unchanged, e.g. "Clip.MP4" with ".mp4".
        if (baseTitle.EndsWith(normalizedExt, StringComparison.OrdinalIgnoreCase))
            return baseTitle;

        // At most one known suffix is replaced, so "clip.m3u8" with ".ts" becomes "clip.ts" rather
        // than "clip.m3u8.ts"; a title with no known suffix just gets the extension appended, e.g.
        // "clip.part" becomes "clip.part.mp4".
        foreach (var known in KnownMediaExtensions)
        {
            if (baseTitle.EndsWith(known, StringComparison.OrdinalIgnoreCase))
                return baseTitle[..^known.Length] + normalizedExt;
        }

        return baseTitle + normalizedExt;
    }

    private static readonly string[] KnownMediaExtensions =
    [
        ".mkv", ".mp4", ".ts", ".m3u8", ".webm",
        ".avi", ".mov", ".flv", ".m4v", ".m4a", ".mp3", ".aac", ".ogg", ".opus"
    ];

    /// <summary>
    /// Creates a new DownloadJob from a direct URL and pre-resolved metadata.
    /// </summary>
    public static DownloadJob CreateFromUrl(
        string url,
        string? explicitFileName,
        string saveDirectory,
        DownloadCategory category,
        long totalBytes,
        bool supportsRange,
        string? eTag,
        string? lastModified,
        string? mimeType,
        int maxConnections,
        string? queueId,
        IDictionary<string, string>? customHeaders,
        string? referer,
        string? expectedChecksum,
        string checksumAlgorithm,
        bool isHls,
        bool startImmediately,
        Func<string, string, string> uniquePathAllocator)
    {
        ArgumentNullException.ThrowIfNull(uniquePathAllocator);

        // A link counts as HLS if the caller says so or if ".m3u8" appears anywhere in it, query
        // string included.
        var isHlsResolved = isHls
            || url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);

        var fileName = !string.IsNullOrWhiteSpace(explicitFileName)
            ? FileCategoryResolver.SanitizeFileName(explicitFileName)
            : FileCategoryResolver.ExtractFileNameFromUrlAndHeaders(url, contentDispositionFileName: null, mimeType: mimeType);

        // An HLS job whose name ends in ".m3u8" is saved with ".ts" instead, so "index.m3u8"
        // becomes "index.ts".
        if (isHlsResolved && fileName.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            fileName = ResolveMediaFileName(fileName, ".ts");

        // The allocator may return a different name to avoid a clash, so FileName is read back
        // from the returned path to keep both fields in agreement.
        var targetPath = uniquePathAllocator(saveDirectory, fileName);
        var resolvedFileName = Path.GetFileName(targetPath);

        // Starts Queued when startImmediately is set, otherwise Paused; a blank referer or
        // checksum becomes null, and a blank algorithm defaults to "SHA-256". The thumbnail comes
        // from the download URL first and from the referer only when that gives null.
        var job = new DownloadJob
        {
            Url = url,
            PageReferer = string.IsNullOrWhiteSpace(referer) ? null : referer.Trim(),
            FileName = resolvedFileName,
            SaveDirectory = saveDirectory,
            TargetFilePath = targetPath,
            TotalBytes = Math.Max(0L, totalBytes),
            SupportsRange = supportsRange,
            ETag = eTag,
            LastModified = lastModified,
            MimeType = mimeType,
            Category = category,
            Status = startImmediately ? DownloadStatus.Queued : DownloadStatus.Paused,
            MaxConnections = Math.Clamp(maxConnections, 1, 32),
            CustomHeaders = new Dictionary<string, string>(customHeaders ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            QueueId = queueId ?? "main",
            ExpectedChecksum = string.IsNullOrWhiteSpace(expectedChecksum) ? null : expectedChecksum.Trim(),
            ChecksumAlgorithm = string.IsNullOrWhiteSpace(checksumAlgorithm) ? "SHA-256" : checksumAlgorithm,
            IsHlsStream = isHlsResolved,
            ThumbnailUrl = YtDlpIntegrationService.NormalizeThumbnailUrl(null, url) ??
                           YtDlpIntegrationService.NormalizeThumbnailUrl(null, referer)
        };

        job.InitializeFilePaths();
        return job;
    }

    /// <summary>
    /// Creates a new DownloadJob from a media page candidate (video or HLS stream).
    /// </summary>
    public static DownloadJob CreateFromMediaCandidate(
        MediaStreamCandidate candidate,
        string saveDirectory,
        int defaultConnections,
        Func<string, string, string> uniquePathAllocator)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(uniquePathAllocator);

        // Sanitizing can leave a blank title, so "video_stream" keeps the name from being a bare
        // extension.
        var baseTitle = FileCategoryResolver.SanitizeFileName(candidate.Title);
        if (string.IsNullOrWhiteSpace(baseTitle))
            baseTitle = "video_stream";

        // With no extension the job uses ".ts" for HLS and ".mp4" otherwise; a bare "webm" gains
        // its dot, but unlike ResolveMediaFileName this path does not trim.
        var ext = string.IsNullOrWhiteSpace(candidate.Extension)
            ? (candidate.IsHls ? ".ts" : ".mp4")
            : candidate.Extension.StartsWith('.') ? candidate.Extension : "." + candidate.Extension;

        if (candidate.IsHls && ext.Equals(".m3u8", StringComparison.OrdinalIgnoreCase))
            ext = ".ts";

        var fileName = ResolveMediaFileName(baseTitle, ext);
        var targetPath = uniquePathAllocator(saveDirectory, fileName);
        var resolvedFileName = Path.GetFileName(targetPath);

        // Audio-only candidates, or ".m4a"/".mp3" output, go to Music; everything else, including
        // a candidate with neither flag set, goes to Video. For example, HasVideo false, HasAudio
        // true and ".webm" gives Music.
        var category = (!candidate.HasVideo && candidate.HasAudio) ||
                       ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase) ||
                       ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            ? DownloadCategory.Music
            : DownloadCategory.Video;

        // Always starts Queued. The candidate's own thumbnail is tried first against its page URL,
        // then one derived from the stream URL.
        var job = new DownloadJob
        {
            Url = candidate.StreamUrl,
            PageReferer = string.IsNullOrWhiteSpace(candidate.PageUrl) ? null : candidate.PageUrl,
            FileName = resolvedFileName,
            SaveDirectory = saveDirectory,
            TargetFilePath = targetPath,
            TotalBytes = Math.Max(0L, candidate.EstimatedSizeBytes),
            Category = category,
            Status = DownloadStatus.Queued,
            MaxConnections = Math.Clamp(defaultConnections, 1, 32),
            CustomHeaders = new Dictionary<string, string>(candidate.Headers, StringComparer.OrdinalIgnoreCase),
            IsHlsStream = candidate.IsHls,
            IsYtDlpManaged = candidate.IsYtDlpManaged,
            YtDlpFormatSelector = candidate.YtDlpFormatSelector,
            EmbedSubtitles = candidate.EmbedSubtitles,
            ClipSectionRange = candidate.ClipSectionRange,
            ThumbnailUrl = YtDlpIntegrationService.NormalizeThumbnailUrl(candidate.ThumbnailUrl, candidate.PageUrl) ??
                           YtDlpIntegrationService.NormalizeThumbnailUrl(null, candidate.StreamUrl)
        };

        job.InitializeFilePaths();
        return job;
    }

    /// <summary>
    /// Creates a new DownloadJob from an external download request.
    /// </summary>
    public static DownloadJob CreateFromExternalRequest(
        string url,
        string? suggestedFileName,
        string? referer,
        string? cookies,
        string? userAgent,
        long fileSize,
        string? mimeType,
        AppSettings settings,
        Func<string, string, string> uniquePathAllocator)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(uniquePathAllocator);

        // A suggested name wins over one parsed from the URL; that name and the MIME type choose
        // the category, which in turn chooses the save directory from settings.
        var fileName = !string.IsNullOrWhiteSpace(suggestedFileName)
            ? FileCategoryResolver.SanitizeFileName(suggestedFileName)
            : FileCategoryResolver.ExtractFileNameFromUrlAndHeaders(url, null, mimeType);

        var category = FileCategoryResolver.ResolveCategory(fileName, mimeType);
        var targetDir = settings.ResolveSaveDirectory(category);
        var targetPath = uniquePathAllocator(targetDir, fileName);

        // Only non-blank values become headers, so a request without cookies sends no empty Cookie
        // header.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(referer)) headers["Referer"] = referer;
        if (!string.IsNullOrWhiteSpace(cookies)) headers["Cookie"] = cookies;
        if (!string.IsNullOrWhiteSpace(userAgent)) headers["User-Agent"] = userAgent;

        var job = new DownloadJob
        {
            Url = url,
            PageReferer = referer,
            FileName = Path.GetFileName(targetPath),
            SaveDirectory = targetDir,
            TargetFilePath = targetPath,
            TotalBytes = Math.Max(0L, fileSize),
            MimeType = mimeType,
            Category = category,
            Status = DownloadStatus.Queued,
            MaxConnections = Math.Clamp(settings.DefaultConnectionsPerFile, 1, 32),
            CustomHeaders = headers
        };

        job.InitializeFilePaths();
        return job;
    }
}
