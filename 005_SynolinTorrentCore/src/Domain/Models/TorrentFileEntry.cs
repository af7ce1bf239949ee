namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Represents a file within a multi-file torrent, including its download progress and priority.
/// </summary>
/// <param name="Index">The zero-based file index within the torrent.</param>
/// <param name="RelativePath">The file path relative to the torrent root.</param>
/// <param name="FullPath">The absolute file system path.</param>
/// <param name="SizeBytes">The total file size in bytes.</param>
/// <param name="DownloadedBytes">The number of bytes downloaded so far.</param>
/// <param name="ProgressPercent">The download progress.</param>
/// <param name="Priority">The current file priority level.</param>
public sealed record TorrentFileEntry(
    int Index,
    string RelativePath,
    string FullPath,
    long SizeBytes,
    long DownloadedBytes,
    double ProgressPercent,
    TorrentFilePriority Priority);
