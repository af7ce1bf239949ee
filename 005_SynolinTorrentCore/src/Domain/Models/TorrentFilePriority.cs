namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Per-file download priority (IDM-style: 5 levels, no "Mixed").
/// Maps to MonoTorrent's Priority when applied to the engine.
/// </summary>
public enum TorrentFilePriority
{
    /// <summary>
    /// Explicit values keep priority ordering comparable; DoNotDownload is zero, so a
    /// default-initialized priority skips the file.
    /// </summary>
    DoNotDownload = 0,   // skip the file (DoNotDownload)
    Low = 1,             // below-normal weight
    Normal = 2,          // default
    High = 3,            // above-normal weight
    Highest = 4          // pinned, downloaded first (StreamingPriority)
}
