/*
 * Source-generated, case-insensitive patterns that capture a meta tag's content value in the group
 * "val", for the Open Graph title and for Open Graph or Twitter images.
 */
using System.Buffers;
using System.Net;
using System.Text.RegularExpressions;
using Synolin.DownloadManager.Core;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager;

public partial class HtmlExtractionAnalyzer
{
    /// <summary>
    /// Matches only when property or name directly follows "&lt;meta", so it needs that attribute
    /// first.
    /// </summary>
    [GeneratedRegex(@"<meta\s+(?:property|name)=['""]og:title['""][^>]*content=['""](?<val>[^'""]+)['""]", RegexOptions.IgnoreCase)]
    private static partial Regex OpenGraphTitleRegex();

    [GeneratedRegex(@"<meta[^>]+(?:property|name)=['""]og:image(?::secure_url)?['""][^>]*content=['""](?<val>[^'""]+)['""]", RegexOptions.IgnoreCase)]
    private static partial Regex OpenGraphImageRegex();

    /// <summary>
    /// Covers image tags whose content attribute comes before property or name.
    /// </summary>
    [GeneratedRegex(@"<meta[^>]+content=['""](?<val>[^'""]+)['""][^>]*(?:property|name)=['""]og:image(?::secure_url)?['""]", RegexOptions.IgnoreCase)]
    private static partial Regex OpenGraphImageContentFirstRegex();

    [GeneratedRegex(@"<meta[^>]+(?:property|name)=['""]twitter:image(?::src)?['""][^>]*content=['""](?<val>[^'""]+)['""]", RegexOptions.IgnoreCase)]
    private static partial Regex TwitterImageRegex();

    private static readonly string[] AudioExtensions = [".mp3", ".m4a", ".flac", ".wav", ".ogg", ".aac", ".opus"];
    private static readonly string[] AdOrPreviewMarkers = ["doubleclick.", "googlesyndication.", "/ads/", "/ad/", "preroll", "preview", "teaser"];

    /// <summary>
    /// Finds media links written into a page's HTML or scripts, titled and pictured from its meta tags.
    /// </summary>
    public static List<MediaStreamCandidate> ExtractStreams(string html, string pageUrl)
    {
        var result = new List<MediaStreamCandidate>();
        if (string.IsNullOrWhiteSpace(html) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var pageUri))
        {
            return result;
        }

        var title = MetaValue(html, OpenGraphTitleRegex()) ?? pageUri.Host;
        var thumbnail = MetaValue(html, OpenGraphImageRegex()) ?? MetaValue(html, OpenGraphImageContentFirstRegex()) ?? MetaValue(html, TwitterImageRegex());
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matches = PageMediaUrlRegexes.ExplicitKeyValueMedia().Matches(html).Concat(PageMediaUrlRegexes.HtmlTagMedia().Matches(html));
        foreach (var match in matches)
        {
            var raw = WebUtility.HtmlDecode(match.Groups["url"].Value).Replace("\\/", "/");
            if (!Uri.TryCreate(pageUri, raw, out var streamUri) || streamUri.Scheme is not ("http" or "https")
                || IsAdOrPreviewUrl(streamUri.AbsoluteUri) || !seen.Add(streamUri.AbsoluteUri))
            {
                continue;
            }

            var extension = Path.GetExtension(streamUri.AbsolutePath).ToLowerInvariant();
            result.Add(new MediaStreamCandidate
            {
                Title = seen.Count == 1 ? title : $"{title} ({seen.Count})",
                PageUrl = pageUri.AbsoluteUri,
                StreamUrl = streamUri.AbsoluteUri,
                Extension = string.IsNullOrEmpty(extension) ? null : extension,
                IsHls = extension == ".m3u8",
                HasVideo = !AudioExtensions.Contains(extension),
                ThumbnailUrl = thumbnail
            });
        }

        return result;
    }

    /// <summary>
    /// Tells ad, pre-roll and preview clips apart from the page's real media.
    /// </summary>
    public static bool IsAdOrPreviewUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) && AdOrPreviewMarkers.Any(m => url.Contains(m, StringComparison.OrdinalIgnoreCase));

    private static string? MetaValue(string html, Regex regex)
    {
        var match = regex.Match(html);
        return match.Success ? WebUtility.HtmlDecode(match.Groups["val"].Value).Trim() : null;
    }
}
