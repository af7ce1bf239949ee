/*
 * Backs the torrent settings dialog of the torrent workspace. It copies the engine's settings into
 * editable fields, and BuildUpdatedSettings returns a normalised copy that the caller applies to
 * the engine through TorrentWorkspaceViewModel.ApplySettingsAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Services;
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.DownloadManager.ViewModels;

public partial class TorrentSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The original settings. They serve as the base copy for BuildUpdatedSettings and as the
    /// fallback for blank or unreadable fields.
    /// </summary>
    private readonly TorrentAppSettings _settings;
    private readonly ITorrentDialogService _dialogs;

    /// <summary>
    /// Kept in the order of ScheduleDayScope's values, since the value is used as the index.
    /// </summary>
    public IReadOnlyList<ScheduleDayOption> ScheduleDayOptions { get; } =
    [
        new(ScheduleDayScope.EveryDay, "Mỗi ngày"),
        new(ScheduleDayScope.WeekdaysMonFri, "Thứ Hai – Thứ Sáu"),
        new(ScheduleDayScope.WeekendsSatSun, "Cuối tuần (Thứ Bảy – Chủ Nhật)")
    ];

    /// <summary>
    /// Fills the backing fields directly rather than the generated properties, so no change
    /// notifications fire while the dialog is being set up.
    /// </summary>
    public TorrentSettingsViewModel(TorrentAppSettings settings, ITorrentDialogService dialogs)
    {
        _settings = settings;
        _dialogs = dialogs;

        _defaultSaveDirectory = settings.DefaultSaveDirectory;
        _defaultStopRatio = settings.DefaultStopRatio;
        _defaultStopSeedMinutes = settings.DefaultStopSeedMinutes;
        _listenPort = settings.ListenPort;
        _enableDht = settings.EnableDht;
        _enablePex = settings.EnablePex;
        _enableLpd = settings.EnableLpd;
        _enablePortMapping = settings.EnablePortMapping;
        _autoBoostPublicTrackers = settings.AutoBoostPublicTrackers;
        _maxGlobalConnections = settings.MaxGlobalConnections;
        _maxConnectionsPerTorrent = settings.MaxConnectionsPerTorrent;
        _normalDownloadLimitKBps = settings.NormalDownloadLimitKBps;
        _normalUploadLimitKBps = settings.NormalUploadLimitKBps;
        _altDownloadLimitKBps = settings.AltDownloadLimitKBps;
        _altUploadLimitKBps = settings.AltUploadLimitKBps;
        _scheduleEnabled = settings.ScheduleConfig.Enabled;
        // Formats the schedule times as two-digit "HH:mm" text for editing. For example, hour 8
        // and minute 5 give "08:05", which ParseTime reads back.
        _scheduleStartTime = $"{settings.ScheduleConfig.StartHour:D2}:{settings.ScheduleConfig.StartMinute:D2}";
        _scheduleEndTime = $"{settings.ScheduleConfig.EndHour:D2}:{settings.ScheduleConfig.EndMinute:D2}";
        // The enum's numeric value is used as the list index, which is why ScheduleDayOptions has
        // to follow the enum order.
        _selectedScheduleDayIndex = (int)settings.ScheduleConfig.DayScope;
        _enableIpFilter = settings.EnableIpFilter;
        // A missing filter path is shown as an empty string. BuildUpdatedSettings turns blank back
        // into null.
        _ipFilterFilePath = settings.IpFilterFilePath ?? string.Empty;
        _ipFilterRawRules = settings.IpFilterRawRules;
    }

    [ObservableProperty] private string _defaultSaveDirectory;
    [ObservableProperty] private double _defaultStopRatio;
    [ObservableProperty] private int _defaultStopSeedMinutes;
    [ObservableProperty] private int _listenPort;
    [ObservableProperty] private bool _enableDht;
    [ObservableProperty] private bool _enablePex;
    [ObservableProperty] private bool _enableLpd;
    [ObservableProperty] private bool _enablePortMapping;
    [ObservableProperty] private bool _autoBoostPublicTrackers;
    [ObservableProperty] private int _maxGlobalConnections;
    [ObservableProperty] private int _maxConnectionsPerTorrent;
    [ObservableProperty] private int _normalDownloadLimitKBps;
    [ObservableProperty] private int _normalUploadLimitKBps;
    [ObservableProperty] private int _altDownloadLimitKBps;
    [ObservableProperty] private int _altUploadLimitKBps;
    [ObservableProperty] private bool _scheduleEnabled;
    [ObservableProperty] private string _scheduleStartTime;
    [ObservableProperty] private string _scheduleEndTime;
    [ObservableProperty] private int _selectedScheduleDayIndex;
    [ObservableProperty] private bool _enableIpFilter;
    [ObservableProperty] private string _ipFilterFilePath;
    [ObservableProperty] private string _ipFilterRawRules;

    [RelayCommand]
    private void BrowseSaveFolder()
    {
        // A cancelled or blank pick leaves the current folder unchanged.
        var path = _dialogs.PickFolder(DefaultSaveDirectory);
        if (!string.IsNullOrWhiteSpace(path))
            DefaultSaveDirectory = path;
    }

    [RelayCommand]
    private void BrowseIpFilterFile()
    {
        // The filter string uses the file dialog's "description|patterns" pairs: one entry for the
        // three list formats and one for all files.
        var path = _dialogs.PickOpenFile(
            "Chọn danh sách chặn IP",
            "Bộ lọc IP (*.dat;*.p2p;*.txt)|*.dat;*.p2p;*.txt|Tất cả (*.*)|*.*");
        if (!string.IsNullOrWhiteSpace(path))
            IpFilterFilePath = path;
    }

    /// <summary>
    /// Edits go onto a copy; the settings given to the constructor stay as they were.
    /// </summary>
    public TorrentAppSettings BuildUpdatedSettings()
    {
        // A time that cannot be parsed falls back to the saved value, not to midnight, so a typo
        // leaves the old schedule in place.
        var (startH, startM) = ParseTime(ScheduleStartTime, _settings.ScheduleConfig.StartHour, _settings.ScheduleConfig.StartMinute);
        var (endH, endM) = ParseTime(ScheduleEndTime, _settings.ScheduleConfig.EndHour, _settings.ScheduleConfig.EndMinute);

        var built = _settings.Clone();
        // A blank folder keeps the saved folder; any other text is trimmed.
        built.DefaultSaveDirectory = string.IsNullOrWhiteSpace(DefaultSaveDirectory)
            ? _settings.DefaultSaveDirectory
            : DefaultSaveDirectory.Trim();
        // Negative values become 0 through Math.Max.
        built.DefaultStopRatio = Math.Max(0, DefaultStopRatio);
        built.DefaultStopSeedMinutes = Math.Max(0, DefaultStopSeedMinutes);
        // The port is held to 1024–65535. For example, 80 becomes 1024 and 70000 becomes 65535.
        built.ListenPort = Math.Clamp(ListenPort, 1024, 65535);
        built.EnableDht = EnableDht;
        built.EnablePex = EnablePex;
        built.EnableLpd = EnableLpd;
        built.EnablePortMapping = EnablePortMapping;
        built.AutoBoostPublicTrackers = AutoBoostPublicTrackers;
        // Connection limits are clamped the same way. For example, 5000 global becomes 2000, and 5
        // per torrent becomes 10.
        built.MaxGlobalConnections = Math.Clamp(MaxGlobalConnections, 20, 2000);
        built.MaxConnectionsPerTorrent = Math.Clamp(MaxConnectionsPerTorrent, 10, 500);
        // Negative speed limits are raised to 0; other values pass through unchanged.
        built.NormalDownloadLimitKBps = Math.Max(0, NormalDownloadLimitKBps);
        built.NormalUploadLimitKBps = Math.Max(0, NormalUploadLimitKBps);
        built.AltDownloadLimitKBps = Math.Max(0, AltDownloadLimitKBps);
        built.AltUploadLimitKBps = Math.Max(0, AltUploadLimitKBps);
        // A new schedule object is assigned instead of editing the copy's, so nothing in the copy
        // is shared with _settings.ScheduleConfig.
        built.ScheduleConfig = new BandwidthScheduleConfig
        {
            Enabled = ScheduleEnabled,
            StartHour = startH,
            StartMinute = startM,
            EndHour = endH,
            EndMinute = endM,
            DayScope = ScheduleDayOptions[Math.Clamp(SelectedScheduleDayIndex, 0, ScheduleDayOptions.Count - 1)].Value
        };
        built.EnableIpFilter = EnableIpFilter;
        // A blank path is stored as null, the inverse of the constructor's empty-string
        // substitution.
        built.IpFilterFilePath = string.IsNullOrWhiteSpace(IpFilterFilePath) ? null : IpFilterFilePath.Trim();
        built.IpFilterRawRules = IpFilterRawRules ?? string.Empty;
        return built;
    }

    /// <summary>
    /// Reads "HH:mm"; null, blank or unreadable text gives the fallback.
    /// </summary>
    private static (int hour, int minute) ParseTime(string raw, int fallbackHour, int fallbackMin)
    {
        // Besides parse failure, the range checks reject negative times. For example, "-01:00"
        // parses with Hours = -1 and falls back.
        if (TimeSpan.TryParse(raw?.Trim(), out var ts) && ts.Hours is >= 0 and <= 23 && ts.Minutes is >= 0 and <= 59)
            return (ts.Hours, ts.Minutes);
        return (fallbackHour, fallbackMin);
    }
}
