/*
 * Holds the user's preferences with their starting values. Default download folders are worked
 * out from the user profile when an instance is created.
 * ResolveSaveDirectory picks the folder for a download's category, falling back from the
 * per-category map to the general default and then to a newly computed folder.
 */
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
    /// <summary>
    /// Stored with the settings so a loader can tell older saved files apart from this layout.
    /// </summary>
    public int SettingsSchemaVersion { get; set; } = 2;
    public int BrowserBridgePort { get; set; } = 45789;
    public bool AutoCheckUpdatesOnStartup { get; set; } = true;
    /// <summary>Where the update check fetches its manifest (JSON); empty until one is set.</summary>
    public string UpdateManifestUrl { get; set; } = string.Empty;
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

    /// <summary>
    /// General maps to the root itself while every other category gets a subfolder under it.
    /// </summary>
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
