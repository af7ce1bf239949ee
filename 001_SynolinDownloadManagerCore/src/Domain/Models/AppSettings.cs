/*
 * Holds the user's preferences with their starting values, plus the update manifest read from
 * JSON. Default download folders are worked out from the user profile when an instance is created.
 * ResolveSaveDirectory picks the folder for a download's category, falling back from the
 * per-category map to the general default and then to a newly computed folder. AppUpdateManifest
 * binds fixed camelCase JSON keys to its properties.
 */
using System.Text.Json.Serialization;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Computed for each new instance, so it reflects the folders that exist at that moment.
    /// </summary>
    public string DefaultSaveDirectory { get; set; } = GetDefaultDownloadsFolder();
    public int DefaultConnectionsPerFile { get; set; } = 8;
    public int MaxConcurrentDownloads { get; set; } = 3;
    public long GlobalSpeedLimitBytesPerSec { get; set; }
    public bool MonitorClipboard { get; set; } = true;
    public bool AutoStartBrowserDownloads { get; set; }
    public bool AutoOpenProgressWindow { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool RunOnWindowsStartup { get; set; } = true;
    public int SettingsSchemaVersion { get; set; } = 2;
    public int BrowserBridgePort { get; set; } = 45789;
    public bool AutoCheckUpdatesOnStartup { get; set; } = true;
    public string? IgnoredUpdateVersion { get; set; }
    public DateTime? UpdateRemindAfterUtc { get; set; }
    public string? LastNotifiedAppVersion { get; set; }
    public string? PendingUpdateChangelog { get; set; }
    public HlsOutputFormat HlsOutputFormat { get; set; } = HlsOutputFormat.Auto;
    public bool AutoExtractArchives { get; set; }
    public bool IsDarkTheme { get; set; } = true;
    /// <summary>
    /// Each category maps to a subfolder of the default downloads folder, except General, which
    /// maps to that folder itself.
    /// </summary>
    public Dictionary<DownloadCategory, string> CategoryFolders { get; set; } = CreateDefaultCategoryFolders();

    /// <summary>
    /// Prefers a Downloads folder under the user profile and falls back to My Documents only when
    /// that directory does not exist; it checks existence but creates nothing.
    /// </summary>
    public static string GetDefaultDownloadsFolder()
    {
        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(fallback))
        {
            return fallback;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    public static Dictionary<DownloadCategory, string> CreateDefaultCategoryFolders()
    {
        var root = GetDefaultDownloadsFolder();
        return new Dictionary<DownloadCategory, string>
        {
            [DownloadCategory.Compressed] = Path.Combine(root, "Compressed"),
            [DownloadCategory.Programs] = Path.Combine(root, "Programs"),
            [DownloadCategory.Video] = Path.Combine(root, "Video"),
            [DownloadCategory.Music] = Path.Combine(root, "Music"),
            [DownloadCategory.Documents] = Path.Combine(root, "Documents"),
            [DownloadCategory.General] = root
        };
    }

    public string ResolveSaveDirectory(DownloadCategory category)
    {
        // A category missing from the map or mapped to a blank string falls through, e.g. an empty
        // Music entry sends the file to DefaultSaveDirectory instead.
        if (CategoryFolders.TryGetValue(category, out var folder) && !string.IsNullOrWhiteSpace(folder))
        {
            return folder;
        }

        if (!string.IsNullOrWhiteSpace(DefaultSaveDirectory))
        {
            return DefaultSaveDirectory;
        }

        // Last resort when both the map entry and DefaultSaveDirectory are blank, recomputed on
        // every call.
        return GetDefaultDownloadsFolder();
    }
}

/// <summary>
/// Update manifest fields, each tied to an exact JSON key; absent keys leave the strings null,
/// Version empty and the byte counts at zero.
/// </summary>
public sealed class AppUpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("releasedAt")]
    public string? ReleasedAt { get; set; }

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("installerUrl")]
    public string? InstallerUrl { get; set; }

    [JsonPropertyName("installerSha256")]
    public string? InstallerSha256 { get; set; }

    [JsonPropertyName("installerBytes")]
    public long InstallerBytes { get; set; }

    [JsonPropertyName("portableUrl")]
    public string? PortableUrl { get; set; }

    [JsonPropertyName("portableSha256")]
    public string? PortableSha256 { get; set; }

    [JsonPropertyName("portableBytes")]
    public long PortableBytes { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}
