using System.Text.RegularExpressions;

namespace Synolin.DownloadManager.Core
{
    /// <summary>
    /// Source-generated, case-insensitive patterns that find media links in a page, each captured
    /// in the group "url": a script key set to a quoted media file link, and the source attribute
    /// of a video, audio or source tag.
    /// </summary>
    internal static partial class PageMediaUrlRegexes
    {
        [GeneratedRegex(@"(?<![-\w])(?:file|src|source|videoUrl|hlsUrl|audioUrl|mp3|stream|url)\s*[:=]\s*['""](?<url>(?:https?:)?//[^'""\s<>]+?\.(?:mp4|m3u8|webm|m4v|mp3|m4a|flac|wav|ogg|aac|opus)(?:\?[^'""\s<>]*)?)['""]", RegexOptions.IgnoreCase)]
        public static partial Regex ExplicitKeyValueMedia();

        [GeneratedRegex(@"<(?:video|audio|source)\b[^>]*\b(?:src|data-src|data-audio)\s*=\s*['""](?<url>[^'""\s<>]+)['""][^>]*>", RegexOptions.IgnoreCase)]
        public static partial Regex HtmlTagMedia();
    }
}
