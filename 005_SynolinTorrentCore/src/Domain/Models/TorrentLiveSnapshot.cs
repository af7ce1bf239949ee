namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Immutable point-in-time view of a torrent's runtime state + detail data.
/// Engine pushes new snapshots into the projector; UI binds against them.
///
/// IDM Standard-level details only — files, trackers, peers.
/// </summary>
public sealed record TorrentLiveSnapshot(
    Guid Id,
    string InfoHash,
    string Name,
    TorrentItemStatus Status,
    long TotalBytes,
    long SelectedBytes,
    long DownloadedBytes,
    long UploadedBytes,
    double ProgressPercent,
    long DownloadSpeedBytesPerSec,
    long UploadSpeedBytesPerSec,
    TimeSpan? EstimatedRemaining,
    int ConnectedPeers,
    int Seeders,
    int TotalPeers,
    double ShareRatio,
    int TotalPieces,
    int CompletedPieces,
    string? ErrorMessage,
    IReadOnlyList<TorrentFileEntry> Files,
    IReadOnlyList<TrackerEntry> Trackers,
    IReadOnlyList<PeerEntry> Peers,
    bool HasDetails = true);
