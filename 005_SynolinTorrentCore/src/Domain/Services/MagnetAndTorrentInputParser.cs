using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using MonoTorrent;
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.Core.Domain.Services;

/// <summary>
/// An accepted input: a magnet link (a bare info-hash is turned into one) or the full path of an
/// existing .torrent file.
/// </summary>
public sealed record ParsedTorrentInput(bool IsMagnet, string NormalizedValue);

/// <summary>
/// Tells magnet links, .torrent paths and bare info-hashes apart in text from the command line,
/// IPC, the clipboard or the Add dialog.
/// </summary>
public static partial class MagnetAndTorrentInputParser
{
    private static readonly Dictionary<string, TorrentCategory> ExtensionCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = TorrentCategory.Video, [".mkv"] = TorrentCategory.Video, [".avi"] = TorrentCategory.Video, [".mov"] = TorrentCategory.Video,
        [".wmv"] = TorrentCategory.Video, [".webm"] = TorrentCategory.Video, [".m4v"] = TorrentCategory.Video, [".ts"] = TorrentCategory.Video,
        [".mp3"] = TorrentCategory.Music, [".flac"] = TorrentCategory.Music, [".m4a"] = TorrentCategory.Music, [".wav"] = TorrentCategory.Music,
        [".ogg"] = TorrentCategory.Music, [".aac"] = TorrentCategory.Music,
        [".exe"] = TorrentCategory.Software, [".msi"] = TorrentCategory.Software, [".iso"] = TorrentCategory.Software,
        [".dmg"] = TorrentCategory.Software, [".apk"] = TorrentCategory.Software,
        [".pdf"] = TorrentCategory.Documents, [".epub"] = TorrentCategory.Documents, [".mobi"] = TorrentCategory.Documents,
        [".doc"] = TorrentCategory.Documents, [".docx"] = TorrentCategory.Documents, [".txt"] = TorrentCategory.Documents,
    };

    [GeneratedRegex("^([0-9a-fA-F]{40}|[A-Za-z2-7]{32})$")]
    private static partial Regex InfoHashPattern();

    [GeneratedRegex(@"magnet:\?[^\s""'<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex MagnetPattern();

    public static bool TryParseInput(string? input, [MaybeNullWhen(false)] out ParsedTorrentInput parsed)
    {
        parsed = null;
        string text = (input ?? string.Empty).Trim().Trim('"');
        if (text.Length == 0) return false;

        if (InfoHashPattern().IsMatch(text))
            text = "magnet:?xt=urn:btih:" + text;

        if (text.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            if (!MagnetLink.TryParse(text, out _)) return false;
            parsed = new ParsedTorrentInput(true, text);
            return true;
        }

        if (Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) && uri.IsFile)
            text = uri.LocalPath;
        if (!text.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) || !File.Exists(text)) return false;
        parsed = new ParsedTorrentInput(false, Path.GetFullPath(text));
        return true;
    }

    /// <summary>Finds the first valid magnet link in free text such as the clipboard.</summary>
    public static bool TryExtractMagnetUri(string? text, [NotNullWhen(true)] out string? magnetUri)
    {
        magnetUri = null;
        foreach (Match match in MagnetPattern().Matches(text ?? string.Empty))
        {
            if (MagnetLink.TryParse(match.Value, out _))
            {
                magnetUri = match.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The category most files belong to by extension; with no file list the torrent name is
    /// used. Other when nothing is recognised.
    /// </summary>
    public static TorrentCategory InferCategoryFromFiles(IEnumerable<string> relativePaths, string? torrentName)
    {
        List<string> names = relativePaths.ToList();
        if (names.Count == 0 && !string.IsNullOrWhiteSpace(torrentName)) names.Add(torrentName);
        return names
            .Select(n => ExtensionCategories.TryGetValue(Path.GetExtension(n), out TorrentCategory c) ? c : TorrentCategory.Other)
            .Where(c => c != TorrentCategory.Other)
            .GroupBy(c => c)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault(TorrentCategory.Other);
    }
}
