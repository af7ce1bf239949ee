using System.Text.Json.Serialization;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Falls back to the Documents folder when the profile has no Downloads folder, so the result
    /// always names a known folder even if it does not exist yet.
    /// </summary>
    public static string GetDefaultDownloadsFolder()
    {
        var profileDownloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        return Directory.Exists(profileDownloads)
            ? profileDownloads
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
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

    public long GlobalSpeedLimitBytesPerSec { get; set; }

    public bool AutoStartBrowserDownloads { get; set; }

    public string? IgnoredUpdateVersion { get; set; }

    public DateTime? UpdateRemindAfterUtc { get; set; }

    public string? LastNotifiedAppVersion { get; set; }

    public string? PendingUpdateChangelog { get; set; }

    public HlsOutputFormat HlsOutputFormat { get; set; }

    public bool AutoExtractArchives { get; set; }

    public string DefaultSaveDirectory { get; set; } = GetDefaultDownloadsFolder();
    public int DefaultConnectionsPerFile { get; set; } = 8;
    public int MaxConcurrentDownloads { get; set; } = 3;
    public bool MonitorClipboard { get; set; } = true;
    public bool AutoOpenProgressWindow { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool RunOnWindowsStartup { get; set; } = true;
    /// <summary>
    /// Stored with the settings so a loader can tell older saved files apart from this layout.
    /// </summary>
    public int SettingsSchemaVersion { get; set; } = 2;
    public int BrowserBridgePort { get; set; } = 45789;
    public bool AutoCheckUpdatesOnStartup { get; set; } = true;
    public bool IsDarkTheme { get; set; } = true;
    /// <summary>
    /// Built once per instance from the current profile folders; a deserialized dictionary replaces
    /// it wholesale.
    /// </summary>
    public Dictionary<DownloadCategory, string> CategoryFolders { get; set; } = CreateDefaultCategoryFolders();

    /// <summary>
    /// A missing, empty or whitespace category entry falls through to DefaultSaveDirectory, and a
    /// blank default falls through again to the profile Downloads folder.
    /// </summary>
    public string ResolveSaveDirectory(DownloadCategory category)
    {
        if (CategoryFolders.TryGetValue(category, out var folder) && !string.IsNullOrWhiteSpace(folder))
        {
            return folder;
        }

        return string.IsNullOrWhiteSpace(DefaultSaveDirectory)
            ? GetDefaultDownloadsFolder()
            : DefaultSaveDirectory;
    }
}
