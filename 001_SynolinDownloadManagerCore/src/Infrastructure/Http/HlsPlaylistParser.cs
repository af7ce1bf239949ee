using System.Globalization;
using System.Text.RegularExpressions;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Infrastructure.Http;

/// <summary>
/// Reads an M3U8 playlist. A playlist with #EXT-X-STREAM-INF lines is a master playlist and gives
/// variants; otherwise each #EXTINF entry gives one media segment numbered from
/// #EXT-X-MEDIA-SEQUENCE, carrying the key, init map and byte range in force at that point.
/// Relative URIs are resolved against the playlist URL.
/// </summary>
public static class HlsPlaylistParser
{
    private static readonly Regex AttributeRegex = new(@"([A-Z0-9-]+)=(""[^""]*""|[^,]*)", RegexOptions.Compiled);

    public static HlsPlaylistParseResult Parse(string content, Uri baseUri)
    {
        var variants = new List<HlsVariantStream>();
        var segments = new List<HlsMediaSegment>();
        long mediaSequence = 0;
        var endList = false;

        Dictionary<string, string>? pendingVariant = null;
        double? pendingDuration = null;
        (long? Length, long? Offset) pendingRange = (null, null);
        string? keyMethod = null;
        Uri? keyUri = null;
        string? keyIv = null;
        Uri? mapUri = null;
        long nextRangeOffset = 0;

        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase))
            {
                pendingVariant = ParseAttributes(line[(line.IndexOf(':') + 1)..]);
            }
            else if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:", StringComparison.OrdinalIgnoreCase))
            {
                long.TryParse(line[(line.IndexOf(':') + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out mediaSequence);
            }
            else if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                var value = line[(line.IndexOf(':') + 1)..].Split(',')[0];
                pendingDuration = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
            }
            else if (line.StartsWith("#EXT-X-BYTERANGE:", StringComparison.OrdinalIgnoreCase))
            {
                // "length[@offset]"; without an offset the range follows the previous one.
                var parts = line[(line.IndexOf(':') + 1)..].Split('@');
                pendingRange = (long.Parse(parts[0], CultureInfo.InvariantCulture),
                    parts.Length > 1 ? long.Parse(parts[1], CultureInfo.InvariantCulture) : null);
            }
            else if (line.StartsWith("#EXT-X-KEY:", StringComparison.OrdinalIgnoreCase))
            {
                var attrs = ParseAttributes(line[(line.IndexOf(':') + 1)..]);
                keyMethod = attrs.GetValueOrDefault("METHOD");
                if (string.Equals(keyMethod, "NONE", StringComparison.OrdinalIgnoreCase))
                {
                    keyMethod = null;
                    keyUri = null;
                    keyIv = null;
                }
                else
                {
                    keyUri = attrs.TryGetValue("URI", out var k) ? new Uri(baseUri, k) : null;
                    keyIv = attrs.GetValueOrDefault("IV");
                }
            }
            else if (line.StartsWith("#EXT-X-MAP:", StringComparison.OrdinalIgnoreCase))
            {
                var attrs = ParseAttributes(line[(line.IndexOf(':') + 1)..]);
                mapUri = attrs.TryGetValue("URI", out var m) ? new Uri(baseUri, m) : null;
            }
            else if (line.StartsWith("#EXT-X-ENDLIST", StringComparison.OrdinalIgnoreCase))
            {
                endList = true;
            }
            else if (!line.StartsWith('#'))
            {
                var uri = new Uri(baseUri, line);
                if (pendingVariant is not null)
                {
                    variants.Add(new HlsVariantStream(
                        uri,
                        long.TryParse(pendingVariant.GetValueOrDefault("BANDWIDTH"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bw) ? bw : 0,
                        pendingVariant.GetValueOrDefault("RESOLUTION"),
                        pendingVariant.GetValueOrDefault("CODECS"),
                        pendingVariant.GetValueOrDefault("NAME")));
                    pendingVariant = null;
                }
                else if (pendingDuration is not null)
                {
                    long? rangeOffset = null;
                    if (pendingRange.Length is long length)
                    {
                        rangeOffset = pendingRange.Offset ?? nextRangeOffset;
                        nextRangeOffset = rangeOffset.Value + length;
                    }

                    segments.Add(new HlsMediaSegment(
                        mediaSequence + segments.Count, pendingDuration.Value, uri, keyMethod, keyUri, keyIv, mapUri,
                        rangeOffset, pendingRange.Length));
                    pendingDuration = null;
                    pendingRange = (null, null);
                }
            }
        }

        return new HlsPlaylistParseResult(variants.Count > 0, variants, segments, mediaSequence, endList);
    }

    private static Dictionary<string, string> ParseAttributes(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in AttributeRegex.Matches(text))
        {
            result[match.Groups[1].Value] = match.Groups[2].Value.Trim('"');
        }

        return result;
    }
}
