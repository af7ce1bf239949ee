using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// Works out safe file names and the download category from a name's extension or MIME type.
/// </summary>
public static class FileCategoryResolver
{
    private static readonly Dictionary<string, DownloadCategory> ExtensionCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        [".zip"] = DownloadCategory.Compressed, [".rar"] = DownloadCategory.Compressed, [".7z"] = DownloadCategory.Compressed,
        [".tar"] = DownloadCategory.Compressed, [".gz"] = DownloadCategory.Compressed,
        [".exe"] = DownloadCategory.Programs, [".msi"] = DownloadCategory.Programs, [".apk"] = DownloadCategory.Programs,
        [".mp4"] = DownloadCategory.Video, [".mkv"] = DownloadCategory.Video, [".avi"] = DownloadCategory.Video, [".mov"] = DownloadCategory.Video,
        [".webm"] = DownloadCategory.Video, [".ts"] = DownloadCategory.Video, [".m3u8"] = DownloadCategory.Video,
        [".mp3"] = DownloadCategory.Music, [".m4a"] = DownloadCategory.Music, [".flac"] = DownloadCategory.Music,
        [".wav"] = DownloadCategory.Music, [".ogg"] = DownloadCategory.Music, [".aac"] = DownloadCategory.Music,
        [".pdf"] = DownloadCategory.Documents, [".doc"] = DownloadCategory.Documents, [".docx"] = DownloadCategory.Documents,
        [".xls"] = DownloadCategory.Documents, [".xlsx"] = DownloadCategory.Documents, [".txt"] = DownloadCategory.Documents,
    };

    private static readonly Dictionary<string, string> MimeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["application/vnd.apple.mpegurl"] = ".m3u8", ["application/x-mpegurl"] = ".m3u8", ["video/mp4"] = ".mp4",
        ["video/mp2t"] = ".ts", ["audio/mpeg"] = ".mp3", ["application/zip"] = ".zip", ["application/pdf"] = ".pdf",
    };

    /// <summary>
    /// Replaces characters Windows forbids in file names with '_' and drops trailing dots and
    /// spaces; a name left blank becomes "download".
    /// </summary>
    public static string SanitizeFileName(string? fileName)
    {
        var chars = (fileName ?? string.Empty).Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray();
        var name = new string(chars).Trim().TrimEnd('.', ' ');
        return string.IsNullOrWhiteSpace(name) ? "download" : name;
    }

    /// <summary>
    /// Takes the Content-Disposition name when given, else the last path part of the URL; a name
    /// without extension gets one from the MIME type when known.
    /// </summary>
    public static string ExtractFileNameFromUrlAndHeaders(string url, string? contentDispositionFileName, string? mimeType)
    {
        var name = contentDispositionFileName;
        if (string.IsNullOrWhiteSpace(name) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            name = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));

        name = SanitizeFileName(name);
        if (!Path.HasExtension(name) && mimeType is not null && MimeExtensions.TryGetValue(mimeType.Split(';')[0].Trim(), out var ext))
            name += ext;
        return name;
    }

    public static DownloadCategory ResolveCategory(string fileName, string? mimeType = null)
    {
        if (ExtensionCategories.TryGetValue(Path.GetExtension(fileName ?? string.Empty), out var category)) return category;
        if (mimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true) return DownloadCategory.Video;
        if (mimeType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true) return DownloadCategory.Music;
        return DownloadCategory.General;
    }
}
