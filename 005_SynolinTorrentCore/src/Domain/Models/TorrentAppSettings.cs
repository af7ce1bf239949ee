namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Settings of the torrent client. Speed limits are in KB/s, 0 meaning unlimited; ratio and seed
/// minutes of 0 turn the default stop rules off.
/// </summary>
public sealed class TorrentAppSettings
{
    public const int DefaultIpcPort = 45795;

    public string DefaultSaveDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Torrents");
    public double DefaultStopRatio { get; set; }
    public int DefaultStopSeedMinutes { get; set; }
    public bool MonitorClipboardMagnets { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool RunOnWindowsStartup { get; set; }
    public bool AssociateMagnetAndTorrentFiles { get; set; }
    public bool AutoCheckUpdatesOnStartup { get; set; } = true;
    public bool NotifyOnDownloadComplete { get; set; } = true;
    public bool IsDarkTheme { get; set; } = true;

    public int ListenPort { get; set; } = 51413;
    public int IpcPort { get; set; } = DefaultIpcPort;
    /// <summary>Where the update check fetches its manifest (JSON); empty until one is set.</summary>
    public string UpdateManifestUrl { get; set; } = string.Empty;
    public bool EnableDht { get; set; } = true;
    public bool EnablePex { get; set; } = true;
    public bool EnableLpd { get; set; } = true;
    public bool EnablePortMapping { get; set; } = true;
    public bool AutoBoostPublicTrackers { get; set; }
    public int MaxGlobalConnections { get; set; } = 500;
    public int MaxConnectionsPerTorrent { get; set; } = 100;

    public int NormalDownloadLimitKBps { get; set; }
    public int NormalUploadLimitKBps { get; set; }
    public int AltDownloadLimitKBps { get; set; } = 1024;
    public int AltUploadLimitKBps { get; set; } = 256;
    public bool IsManualAltSpeedEnabled { get; set; }
    public BandwidthScheduleConfig ScheduleConfig { get; set; } = new();

    public bool EnableIpFilter { get; set; }
    public string? IpFilterFilePath { get; set; }
    /// <summary>One rule a line: an address, a CIDR block or a "first - last" range.</summary>
    public string IpFilterRawRules { get; set; } = string.Empty;

    public string? LastNotifiedAppVersion { get; set; }
    public string? PendingUpdateChangelog { get; set; }
    public string? IgnoredUpdateVersion { get; set; }
    public DateTime? UpdateRemindAfterUtc { get; set; }

    public TorrentAppSettings Clone()
    {
        var copy = (TorrentAppSettings)MemberwiseClone();
        copy.ScheduleConfig = ScheduleConfig with { };
        return copy;
    }
}
