/*
 * Classifies error text from a video-extraction tool and builds the ordered list of format and
 * cookie combinations to try for one URL. BuildAttempts uses IsYouTubeUrl to choose between two
 * orderings. The error checks tell a caller whether a failed attempt's message is a format or
 * sign-in case worth moving on to the next entry. Every member is static and nothing holds state.
 */
using System.Diagnostics.CodeAnalysis;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// One try: the format selector to pass and whether the cookie is sent with it.
/// </summary>
public sealed record YtDlpAttempt(
    string FormatSelector,
    bool SendCookie
);

public static class YtDlpRetryPolicy
{
    public const string BroadFallbackSelector = "bv*+ba/b";
    public const string AudioFallbackSelector = "ba/b";
    public static readonly TimeSpan DelayBetweenAttempts = TimeSpan.FromSeconds(2);

    public static bool IsYouTubeUrl(string url)
    {
        // Blank or non-absolute input counts as not YouTube, and the URL is trimmed before
        // parsing.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // The host is lowercased so the ordinal substring checks match any letter case; a
        // subdomain such as m.youtube.com matches too.
        var host = uri.Host.ToLowerInvariant();
        return host.Contains("youtube.com", StringComparison.Ordinal)
            || host.Contains("youtu.be", StringComparison.Ordinal)
            || host.Contains("youtube-nocookie.com", StringComparison.Ordinal);
    }

    public static bool IsFormatUnavailableError(string message)
    {
        // Case-insensitive substring search, so the phrase may sit anywhere inside longer tool
        // output; blank text is never a match.
        return !string.IsNullOrWhiteSpace(message)
            && (message.Contains("Requested format is not available", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Only images are available", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsAuthenticationRequiredError(string message)
    {
        return !string.IsNullOrWhiteSpace(message)
            && (message.Contains("Sign in to confirm", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Confirm your age", StringComparison.OrdinalIgnoreCase)
                || message.Contains("age-restricted", StringComparison.OrdinalIgnoreCase)
                || message.Contains("members-only", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Private video", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsRetryableYtDlpError(string message)
    {
        return IsFormatUnavailableError(message) || IsAuthenticationRequiredError(message);
    }

    public static IReadOnlyList<YtDlpAttempt> BuildAttempts(string url, string formatSelector, bool hasCookie, bool audioOnly)
    {
        var fallback = audioOnly ? AudioFallbackSelector : BroadFallbackSelector;
        var attempts = new List<YtDlpAttempt>();

        // For YouTube the cookie comes last: with selector X and a cookie the list is (X, no
        // cookie), (broad fallback, no cookie), (broad fallback, cookie), and the middle entry is
        // dropped when X already equals the fallback.
        if (IsYouTubeUrl(url))
        {
            attempts.Add(new YtDlpAttempt(formatSelector, SendCookie: false));
            if (!string.Equals(formatSelector, fallback, StringComparison.Ordinal))
            {
                attempts.Add(new YtDlpAttempt(fallback, SendCookie: false));
            }

            if (hasCookie)
            {
                attempts.Add(new YtDlpAttempt(fallback, SendCookie: true));
            }

            return attempts;
        }

        // Elsewhere the cookie goes first with the caller's selector: (X, cookie), (X, no cookie),
        // (fallback, no cookie); without a cookie this is (X, no cookie) then the fallback if it
        // differs, so at least one entry.
        attempts.Add(new YtDlpAttempt(formatSelector, SendCookie: hasCookie));
        if (hasCookie)
        {
            attempts.Add(new YtDlpAttempt(formatSelector, SendCookie: false));
        }

        if (!string.Equals(formatSelector, fallback, StringComparison.Ordinal))
        {
            attempts.Add(new YtDlpAttempt(fallback, SendCookie: false));
        }

        return attempts;
    }
}
