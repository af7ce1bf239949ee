/*
 * Source-generated, case-insensitive patterns that capture a meta tag's content value in the group
 * "val", for the Open Graph title and for Open Graph or Twitter images.
 */
using System.Buffers;
using System.Text.RegularExpressions;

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
}
