/*
 * Decides whether a new request for a URL should reuse an existing job instead of creating
 * another. URLs on both sides pass through NormalizeComparableUrl, then the candidate's extension
 * and format selector are compared. A job counts as a duplicate while it is active, or, whatever
 * its status, within eight seconds of its creation when the selector matches. The caller passes
 * the current UTC time.
 */
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Infrastructure.Media;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// Detects duplicate downloads by comparing normalized URLs, format selectors,
/// and status within a debounce window.
/// </summary>
public static class DuplicateDownloadDetector
{
    /// <summary>
    /// Seconds on either side of a job's CreatedAtUtc during which a same-selector request counts
    /// as a repeat.
    /// </summary>
    public const double RecentCreationDebounceSeconds = 8;

    /// <summary>
    /// Normalizes a URL for comparison: resolves youtu.be short URLs, strips tracking params.
    /// </summary>
    public static string NormalizeComparableUrl(string? rawUrl)
    {
        // Blank input yields an empty string, which FindActiveOrRecentDuplicate treats as nothing
        // to compare.
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return string.Empty;
        }

        var trimmed = rawUrl.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return trimmed;
        }

        if (uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.EndsWith(".youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            var id = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(id))
            {
                return $"https://www.youtube.com/watch?v={id}";
            }
        }

        return YtDlpIntegrationService.NormalizeSingleVideoUrl(trimmed);
    }

    /// <summary>
    /// Finds an active or recently created job that duplicates the candidate.
    /// Returns null if no duplicate is found.
    /// </summary>
    public static DownloadJob? FindActiveOrRecentDuplicate(
        IEnumerable<DownloadJob> existingJobs,
        string? candidateUrl,
        string? candidateExtension,
        string? candidateFormatSelector,
        DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(existingJobs);

        var normalizedCandidateUrl = NormalizeComparableUrl(candidateUrl);
        if (string.IsNullOrWhiteSpace(normalizedCandidateUrl))
        {
            return null;
        }

        var normalizedExtension = NormalizeExtension(candidateExtension);
        var normalizedSelector = candidateFormatSelector?.Trim() ?? string.Empty;

        // The first match in enumeration order is returned; canceled jobs never count.
        foreach (var existing in existingJobs)
        {
            if (existing.Status == DownloadStatus.Canceled)
            {
                continue;
            }

            var normalizedExistingUrl = NormalizeComparableUrl(existing.Url);
            // For yt-dlp managed jobs the page referer is compared too, so a page link matches a
            // job whose Url holds the extracted stream.
            var normalizedPage = existing.IsYtDlpManaged && !string.IsNullOrWhiteSpace(existing.PageReferer)
                ? NormalizeComparableUrl(existing.PageReferer)
                : string.Empty;

            var urlMatches = string.Equals(normalizedExistingUrl, normalizedCandidateUrl, StringComparison.OrdinalIgnoreCase) ||
                             (!string.IsNullOrEmpty(normalizedPage) &&
                              string.Equals(normalizedPage, normalizedCandidateUrl, StringComparison.OrdinalIgnoreCase));

            if (!urlMatches)
            {
                continue;
            }

            // The extension is checked only when the candidate names one, against the target
            // path's extension or, if that path is blank, the file name's.
            if (!string.IsNullOrEmpty(normalizedExtension))
            {
                var existingExt = NormalizeExtension(Path.GetExtension(
                    !string.IsNullOrWhiteSpace(existing.TargetFilePath) ? existing.TargetFilePath : existing.FileName));
                if (!string.Equals(existingExt, normalizedExtension, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            // A missing selector on either side becomes an empty string, so two selector-less
            // requests match. Within the window, Math.Abs also counts jobs stamped up to 8 seconds
            // after utcNow; a job created 5 seconds earlier matches, one created 9 seconds earlier
            // does not.
            var existingSelector = existing.YtDlpFormatSelector?.Trim() ?? string.Empty;
            var selectorMatches = string.Equals(existingSelector, normalizedSelector, StringComparison.Ordinal);

            // Duplicate only while active AND same selector (or no selector requested)
            if (IsActiveStatus(existing.Status) && (string.IsNullOrEmpty(normalizedSelector) || selectorMatches))
            {
                return existing;
            }

            // Debounce window: avoid re-queue storm for identical quality+url pair
            if (Math.Abs((utcNow - existing.CreatedAtUtc).TotalSeconds) <= RecentCreationDebounceSeconds &&
                selectorMatches)
            {
                return existing;
            }
        }

        return null;
    }

    /// <summary>
    /// Depends on the declaration order of DownloadStatus: everything from Queued up to, but not
    /// including, Paused counts as active.
    /// </summary>
    private static bool IsActiveStatus(DownloadStatus status) => status is
        >= DownloadStatus.Queued and < DownloadStatus.Paused;

    private static string NormalizeExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
        {
            return string.Empty;
        }

        // Adds a missing dot so "mp4" and ".mp4" compare equal; case is kept, and the caller
        // compares case-insensitively.
        var trimmed = ext.Trim();
        return trimmed.StartsWith('.') ? trimmed : "." + trimmed;
    }
}
