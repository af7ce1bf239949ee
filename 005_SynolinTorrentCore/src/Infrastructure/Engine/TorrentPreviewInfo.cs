/*
 * Immutable summary of a torrent's name, info hash, total size, magnet link and file list.
 */
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.Core.Infrastructure.Engine;

public sealed record TorrentPreviewInfo(
    string Name,
    string InfoHash,
    long TotalBytes,
    string MagnetUri,
    IReadOnlyList<TorrentFileEntry> Files);
