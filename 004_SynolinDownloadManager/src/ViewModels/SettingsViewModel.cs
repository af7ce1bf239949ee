/*
 * Holds editable copies of AppSettings for a settings screen. The constructor copies the values
 * into observable fields, the UI edits them through generated properties and commands, and
 * ApplyToSettings writes them back; nothing reaches the settings object before that call. The
 * speed limit is shown in KB/s but stored in bytes per second, and several values are clamped on
 * the way back. Each category folder has its own child view model, and its path is copied into the
 * CategoryFolders dictionary on apply. Folder picking and clipboard access go through the dialog
 * service, while extension setup only raises an event.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly IDesktopDialogService _dialogService;

    [ObservableProperty]
    private string _defaultSaveDirectory;

    [ObservableProperty]
    private int _defaultConnectionsPerFile;

    [ObservableProperty]
    private int _maxConcurrentDownloads;

    /// <summary>
    /// Kept in KB/s for display; the constructor and ApplyToSettings convert to and from bytes per
    /// second.
    /// </summary>
    [ObservableProperty]
    private double _globalSpeedLimitKBps;

    [ObservableProperty]
    private bool _monitorClipboard;

    [ObservableProperty]
    private bool _autoOpenProgressWindow;

    [ObservableProperty]
    private bool _minimizeToTrayOnClose;

    [ObservableProperty]
    private bool _runOnWindowsStartup;

    [ObservableProperty]
    private bool _autoCheckUpdatesOnStartup;

    [ObservableProperty]
    private bool _autoExtractArchives;

    [ObservableProperty]
    private int _browserBridgePort;

    [ObservableProperty]
    private bool _autoStartBrowserDownloads;

    [ObservableProperty]
    private string _extensionFolderPath;

    /// <summary>
    /// Stays empty until the copy command sets it, and nothing in this class clears it afterwards.
    /// </summary>
    [ObservableProperty]
    private string _copyNotice = string.Empty;

    /// <summary>
    /// Position in HlsOutputFormatOptions, counted from HlsOutputFormat.Ts.
    /// </summary>
    [ObservableProperty]
    private int _selectedHlsOutputFormatIndex;

    public ObservableCollection<CategoryFolderSettingViewModel> CategoryFolders { get; } = new();

    /// <summary>
    /// The first and last entries match the 1 to 32 clamp in ApplyToSettings.
    /// </summary>
    public int[] ConnectionOptions { get; } = [1, 2, 4, 8, 16, 32];

    /// <summary>
    /// The first and last entries match the 1 to 10 clamp in ApplyToSettings.
    /// </summary>
    public int[] ConcurrentOptions { get; } = [1, 2, 3, 4, 5, 8, 10];

    /// <summary>Ba lựa chọn sau khi tải xong một file HLS (.m3u8).</summary>
    public IReadOnlyList<string> HlsOutputFormatOptions { get; } =
    [
        "Giữ nguyên TS (.ts)",
        "Tự động chuyển sang MP4 (.mp4)",
        "Tự động chuyển sang MKV (.mkv)"
    ];

    public SettingsViewModel(AppSettings settings, IDesktopDialogService dialogService)
    {
        _settings = settings;
        _dialogService = dialogService;
        // Backing fields are set directly, so building the view model raises no property-change
        // notifications.
        _defaultSaveDirectory = settings.DefaultSaveDirectory;
        _defaultConnectionsPerFile = settings.DefaultConnectionsPerFile;
        _maxConcurrentDownloads = settings.MaxConcurrentDownloads;
        // 1,572,864 bytes/s divided by 1024 gives 1536 KB/s; zero or a negative value shows as 0.
        _globalSpeedLimitKBps = settings.GlobalSpeedLimitBytesPerSec > 0
            ? Math.Round(settings.GlobalSpeedLimitBytesPerSec / 1024d)
            : 0;
        _monitorClipboard = settings.MonitorClipboard;
        _autoOpenProgressWindow = settings.AutoOpenProgressWindow;
        _minimizeToTrayOnClose = settings.MinimizeToTrayOnClose;
        _runOnWindowsStartup = settings.RunOnWindowsStartup;
        _autoCheckUpdatesOnStartup = settings.AutoCheckUpdatesOnStartup;
        _autoExtractArchives = settings.AutoExtractArchives;
        _browserBridgePort = settings.BrowserBridgePort;
        _autoStartBrowserDownloads = settings.AutoStartBrowserDownloads;
        // Subtracting Ts turns the enum into a list index; the clamp keeps an unexpected stored
        // value within the three shown entries.
        _selectedHlsOutputFormatIndex = Math.Clamp(settings.HlsOutputFormat - HlsOutputFormat.Ts, 0, HlsOutputFormatOptions.Count - 1);
        _extensionFolderPath = ResolveExtensionFolderPath();

        // All is skipped, so every other category gets exactly one folder row.
        foreach (var category in Enum.GetValues<DownloadCategory>().Where(c => c != DownloadCategory.All))
        {
            CategoryFolders.Add(new CategoryFolderSettingViewModel(
                category,
                settings.ResolveSaveDirectory(category),
                dialogService));
        }
    }

    [RelayCommand]
    private void BrowseDefaultFolder()
    {
        var picked = _dialogService.PickFolder(DefaultSaveDirectory);
        // A cancelled or blank pick leaves the current directory unchanged.
        if (string.IsNullOrWhiteSpace(picked)) return;

        DefaultSaveDirectory = picked;
    }

    [RelayCommand]
    private void CopyExtensionPath()
    {
        _dialogService.SetClipboardText(ExtensionFolderPath);
        CopyNotice = "Đã sao chép đường dẫn tiện ích mở rộng.";
    }

    [RelayCommand]
    private void OpenExtensionSetup() => RequestOpenExtensionSetup?.Invoke();

    /// <summary>
    /// If no handler is subscribed, the OpenExtensionSetup command does nothing.
    /// </summary>
    public event Action? RequestOpenExtensionSetup;

    public void ApplyToSettings()
    {
        _settings.DefaultSaveDirectory = DefaultSaveDirectory;
        _settings.DefaultConnectionsPerFile = Math.Clamp(DefaultConnectionsPerFile, 1, 32);
        _settings.MaxConcurrentDownloads = Math.Clamp(MaxConcurrentDownloads, 1, 10);
        // 1.5 KB/s times 1024 gives 1536 bytes/s; the cast drops any fraction of a byte.
        _settings.GlobalSpeedLimitBytesPerSec = GlobalSpeedLimitKBps > 0
            ? (long)(GlobalSpeedLimitKBps * 1024)
            : 0;
        _settings.MonitorClipboard = MonitorClipboard;
        _settings.AutoOpenProgressWindow = AutoOpenProgressWindow;
        _settings.MinimizeToTrayOnClose = MinimizeToTrayOnClose;
        _settings.RunOnWindowsStartup = RunOnWindowsStartup;
        _settings.AutoCheckUpdatesOnStartup = AutoCheckUpdatesOnStartup;
        _settings.AutoExtractArchives = AutoExtractArchives;
        // A port outside the range is moved to the nearest bound, so 80 becomes 1024.
        _settings.BrowserBridgePort = Math.Clamp(BrowserBridgePort, 1024, 65535);
        _settings.AutoStartBrowserDownloads = AutoStartBrowserDownloads;
        // The list index counts from HlsOutputFormat.Ts, so HlsOutputFormatOptions must stay in
        // the same order as the enum values Ts, Mp4, Mkv. An index that matches no defined value falls back
        // to Ts.
        _settings.HlsOutputFormat = Enum.IsDefined(HlsOutputFormat.Ts + SelectedHlsOutputFormatIndex)
            ? HlsOutputFormat.Ts + SelectedHlsOutputFormatIndex
            : HlsOutputFormat.Ts;

        // The indexer adds or replaces the entry for each category, and keys that are not in the
        // list are left alone.
        foreach (var folder in CategoryFolders)
            _settings.CategoryFolders[folder.Category] = folder.FolderPath;
    }

    private static string ResolveExtensionFolderPath()
    {
        return BrowserExtensionLauncherService.ResolveExtensionDirectory();
    }
}
