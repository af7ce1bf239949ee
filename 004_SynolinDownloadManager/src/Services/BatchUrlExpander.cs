/*
 * Turns the text of the Add Download box into the list of links to download. Links are separated
 * by line breaks or other white space, and only absolute http/https links are kept. A numeric range
 * in square brackets, e.g. http://host/part[01-12].zip, stands for one link per number; leading
 * zeros written in a bound are kept, so 01..12 gives 01, 02, ... 12. The number put in for the
 * range is the entry's token, which ResolveBatchFileName uses to name each file of a batch.
 */
using System.IO;
using System.Text.RegularExpressions;
using Synolin.DownloadManager.Core.Domain.Services;

namespace Synolin.DownloadManager.Services;

/// <summary>
/// One expanded link; Token is the number substituted for a bracket range, or null for a link
/// written out in full.
/// </summary>
public sealed record BatchUrlEntry(string Url, string? Token);

public static partial class BatchUrlExpander
{
    [GeneratedRegex(@"\[(\d+)-(\d+)\]")]
    private static partial Regex RangePattern();

    public static IReadOnlyList<string> Expand(string? input) =>
        ExpandWithTokens(input).Select(e => e.Url).ToList();

    public static IReadOnlyList<BatchUrlEntry> ExpandWithTokens(string? input)
    {
        var entries = new List<BatchUrlEntry>();
        if (string.IsNullOrWhiteSpace(input))
            return entries;

        foreach (var raw in input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var match = RangePattern().Match(raw);
            if (!match.Success)
            {
                if (IsDownloadUrl(raw))
                    entries.Add(new BatchUrlEntry(raw, null));
                continue;
            }

            var fromText = match.Groups[1].Value;
            var toText = match.Groups[2].Value;
            if (!long.TryParse(fromText, out var from) || !long.TryParse(toText, out var to))
                continue;

            // A bound written with a leading zero fixes the width of every number in the range.
            var width = (fromText.Length > 1 && fromText[0] == '0') || (toText.Length > 1 && toText[0] == '0')
                ? Math.Max(fromText.Length, toText.Length)
                : 0;
            var step = from <= to ? 1 : -1;
            for (var n = from; ; n += step)
            {
                var token = n.ToString().PadLeft(width, '0');
                var url = raw[..match.Index] + token + raw[(match.Index + match.Length)..];
                if (IsDownloadUrl(url))
                    entries.Add(new BatchUrlEntry(url, token));
                if (n == to)
                    break;
            }
        }

        return entries;
    }

    /// <summary>
    /// Returns null when no name was typed, so each entry is named from its own link. A typed name
    /// gets the entry's token, or its position padded to the batch size, before the extension; a
    /// typed name without an extension takes the one of the link's file.
    /// </summary>
    public static string? ResolveBatchFileName(string? typedFileName, BatchUrlEntry entry, int ordinal, int total)
    {
        if (string.IsNullOrWhiteSpace(typedFileName))
            return null;

        var name = typedFileName.Trim();
        var extension = Path.GetExtension(name);
        if (string.IsNullOrEmpty(extension))
            extension = Path.GetExtension(FileCategoryResolver.ExtractFileNameFromUrlAndHeaders(entry.Url, null, null));
        else
            name = Path.GetFileNameWithoutExtension(name);

        var suffix = entry.Token ?? ordinal.ToString().PadLeft(total.ToString().Length, '0');
        return $"{name}_{suffix}{extension}";
    }

    private static bool IsDownloadUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
