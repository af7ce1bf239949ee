namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Values follow declaration order from Queued (0), so a default-initialized status reads as
/// Queued, and reordering shifts any stored numbers.
/// </summary>
public enum TorrentItemStatus
{
    Queued,            // in queue, waiting for a qslot
    FetchingMetadata,  // resolving magnet metadata (no .torrent file yet)
    Hashing,           // verifying piece hashes
    Downloading,       // actively pulling pieces
    Seeding,           // download complete, sharing back
    Paused,            // user paused
    Stopped,           // StopAtRatio hit or user explicit stop
    Completed,         // file moved to final destination
    Error,             // see ErrorMessage
    ForcedPaused
}
