namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// One torrent in the list as it is saved between sessions: source, save path, options, file
/// priorities and the byte counts of past sessions.
/// </summary>
public sealed class TorrentRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string InfoHash { get; set; } = string.Empty;
    public string? MagnetUri { get; set; }
    /// <summary>The app's own copy of the .torrent file, when there is one.</summary>
    public string? TorrentFilePath { get; set; }
    public string SaveDirectory { get; set; } = string.Empty;
    public TorrentCategory Category { get; set; }
    public bool IsSequential { get; set; }
    public bool WasPausedByUser { get; set; }
    public long TotalBytes { get; set; }
    public double? StopAtRatio { get; set; }
    public int? StopAfterSeedMinutes { get; set; }
    /// <summary>0 means unlimited.</summary>
    public int MaxDownloadKBps { get; set; }
    public int MaxUploadKBps { get; set; }
    public DateTime AddedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime? SeedingStartedAtUtc { get; set; }
    public bool CompletedHandled { get; set; }
    public string? LastError { get; set; }
    /// <summary>Keyed by the file's path relative to the torrent root.</summary>
    public Dictionary<string, TorrentFilePriority> FilePriorities { get; set; } = new(StringComparer.Ordinal);
    public List<string> CustomTrackers { get; set; } = [];
    public long DownloadedBytesBase { get; set; }
    public long UploadedBytesBase { get; set; }
}
