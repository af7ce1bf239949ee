using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Synolin.DownloadManager.Core
{
    internal static partial class TapeRegexes
    {
        // ---------- Over-broad generic forms ----------
        [GeneratedRegex(@"(?<![-\w])(?:file|src|source|videoUrl|hlsUrl|audioUrl|mp3|stream|url)\s*[:=]\s*['""](?<url>(?:https?:)?//[^'""\s<>]+?\.(?:mp4|m3u8|webm|m4v|mp3|m4a|flac|wav|ogg|aac|opus)(?:\?[^'""\s<>]*)?)['""]", RegexOptions.IgnoreCase)]
        public static partial Regex ExplicitKeyValueMedia();

        [GeneratedRegex(@"<(?:video|audio|source)\b[^>]*\b(?:src|data-src|data-audio)\s*=\s*['""](?<url>[^'""\s<>]+)['""][^>]*>", RegexOptions.IgnoreCase)]
        public static partial Regex HtmlTagMedia();
    }
}
