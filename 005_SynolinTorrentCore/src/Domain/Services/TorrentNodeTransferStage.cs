namespace Synolin.Torrent.Core.Domain.Services;

/// <summary>Labels for per-node download progress during staged torrent add (UI).</summary>
public enum TorrentNodeTransferStage
{
    /// <summary>This direct child is not selected for download; no bar.</summary>
    Skipped,

    /// <summary>Selected but not started yet.</summary>
    Pending,

    /// <summary>
    /// Selected and started, with disk reads still short of the priority-weighted byte target.
    /// </summary>
    Downloading,

    /// <summary>Reads from disk match the priority-weighted byte target.</summary>
    Completed
}
