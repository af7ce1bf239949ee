/*
 * Loads a settings object into bindable properties for a settings form, lets the user edit them,
 * and picks a save folder or IP filter file through the dialog service. BuildUpdatedSettings turns
 * the edited values back into a settings object: it starts from a clone of the settings given to
 * the constructor and overwrites each field with the form's value after clamping or normalizing
 * it. Schedule times are shown as "HH:mm" text and parsed back. Anything unparsable or blank falls
 * back to the constructor-time values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Services;

namespace Synolin.Torrent.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Source snapshot, used three ways: to seed the form, as the base for Clone(), and as the
    /// fallback for a blank save directory or unparsable schedule times.
    /// </summary>
    private readonly TorrentAppSettings _settings;
    private readonly ITorrentDialogService _dialogs;

    /// <summary>
    /// The constructor treats the DayScope enum's integer value as an index into this list, and
    /// BuildUpdatedSettings maps the index back through it. Each option's position must therefore
    /// match its enum value.
    /// </summary>
    public IReadOnlyList<ScheduleDayOption> ScheduleDayOptions { get; } =
    [
        new(ScheduleDayScope.EveryDay, "Mỗi ngày"),
        new(ScheduleDayScope.WeekdaysMonFri, "Thứ Hai – Thứ Sáu"),
        new(ScheduleDayScope.WeekendsSatSun, "Cuối tuần (Thứ Bảy – Chủ Nhật)")
    ];

    public SettingsViewModel(TorrentAppSettings settings, ITorrentDialogService dialogs)
    {
        _settings = settings;
        _dialogs = dialogs;

        // These assignments write the backing fields, not the generated properties, so loading
        // raises no change notifications.
        _defaultSaveDirectory = settings.DefaultSaveDirectory;
        _defaultStopRatio = settings.DefaultStopRatio;
        _defaultStopSeedMinutes = settings.DefaultStopSeedMinutes;
        _monitorClipboardMagnets = settings.MonitorClipboardMagnets;
        _minimizeToTrayOnClose = settings.MinimizeToTrayOnClose;
        _runOnWindowsStartup = settings.RunOnWindowsStartup;
        _associateMagnetAndTorrentFiles = settings.AssociateMagnetAndTorrentFiles;
        _autoCheckUpdatesOnStartup = settings.AutoCheckUpdatesOnStartup;
        _notifyOnDownloadComplete = settings.NotifyOnDownloadComplete;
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
        // Two-digit formatting turns hour 7, minute 5 into "07:05", which ParseTime reads back
        // unchanged.
        _scheduleStartTime = $"{settings.ScheduleConfig.StartHour:D2}:{settings.ScheduleConfig.StartMinute:D2}";
        _scheduleEndTime = $"{settings.ScheduleConfig.EndHour:D2}:{settings.ScheduleConfig.EndMinute:D2}";
        _selectedScheduleDayIndex = (int)settings.ScheduleConfig.DayScope;
        _enableIpFilter = settings.EnableIpFilter;
        // A null path becomes an empty string so the bound text is never null.
        // BuildUpdatedSettings turns blank back into null.
        _ipFilterFilePath = settings.IpFilterFilePath ?? string.Empty;
        _ipFilterRawRules = settings.IpFilterRawRules;
    }

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property, such as
    /// DefaultSaveDirectory, that raises change notifications. Code outside the constructor should
    /// set those properties, not the fields.
    /// </summary>
    [ObservableProperty] private string _defaultSaveDirectory;
    [ObservableProperty] private double _defaultStopRatio;
    [ObservableProperty] private int _defaultStopSeedMinutes;
    [ObservableProperty] private bool _monitorClipboardMagnets;
    [ObservableProperty] private bool _minimizeToTrayOnClose;
    [ObservableProperty] private bool _runOnWindowsStartup;
    [ObservableProperty] private bool _associateMagnetAndTorrentFiles;
    [ObservableProperty] private bool _autoCheckUpdatesOnStartup;
    [ObservableProperty] private bool _notifyOnDownloadComplete;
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

    /// <summary>
    /// The generated command is BrowseSaveFolderCommand. The picker opens at the current directory,
    /// and a null or blank result leaves the value as it was.
    /// </summary>
    [RelayCommand]
    private void BrowseSaveFolder()
    {
        var path = _dialogs.PickFolder(DefaultSaveDirectory);
        if (!string.IsNullOrWhiteSpace(path))
            DefaultSaveDirectory = path;
    }

    [RelayCommand]
    private void BrowseIpFilterFile()
    {
        // The filter string uses "label|pattern" pairs, and no initial directory is passed.
        var path = _dialogs.PickOpenFile(
            "Chọn danh sách chặn IP",
            "Bộ lọc IP (*.dat;*.p2p;*.txt)|*.dat;*.p2p;*.txt|Tất cả (*.*)|*.*",
            null);
        if (!string.IsNullOrWhiteSpace(path))
            IpFilterFilePath = path;
    }

    /// <summary>
    /// Both times are parsed before anything is written. Numeric values are clamped, not rejected.
    /// For example, ListenPort 80 becomes 1024 and 70000 becomes 65535, MaxGlobalConnections 5
    /// becomes 20, and a negative speed limit becomes 0.
    /// </summary>
    public TorrentAppSettings BuildUpdatedSettings()
    {
        var (startH, startM) = ParseTime(ScheduleStartTime, _settings.ScheduleConfig.StartHour,
            _settings.ScheduleConfig.StartMinute);
        var (endH, endM) = ParseTime(ScheduleEndTime, _settings.ScheduleConfig.EndHour,
            _settings.ScheduleConfig.EndMinute);

        var builtSettings = _settings.Clone();
        // A blank directory keeps the previous setting, and any other value is trimmed.
        builtSettings.DefaultSaveDirectory = string.IsNullOrWhiteSpace(DefaultSaveDirectory)
            ? _settings.DefaultSaveDirectory
            : DefaultSaveDirectory.Trim();
        builtSettings.DefaultStopRatio = Math.Max(0, DefaultStopRatio);
        builtSettings.DefaultStopSeedMinutes = Math.Max(0, DefaultStopSeedMinutes);
        builtSettings.MonitorClipboardMagnets = MonitorClipboardMagnets;
        builtSettings.MinimizeToTrayOnClose = MinimizeToTrayOnClose;
        builtSettings.RunOnWindowsStartup = RunOnWindowsStartup;
        builtSettings.AssociateMagnetAndTorrentFiles = AssociateMagnetAndTorrentFiles;
        builtSettings.AutoCheckUpdatesOnStartup = AutoCheckUpdatesOnStartup;
        builtSettings.NotifyOnDownloadComplete = NotifyOnDownloadComplete;
        builtSettings.ListenPort = Math.Clamp(ListenPort, 1024, 65535);
        builtSettings.EnableDht = EnableDht;
        builtSettings.EnablePex = EnablePex;
        builtSettings.EnableLpd = EnableLpd;
        builtSettings.EnablePortMapping = EnablePortMapping;
        builtSettings.AutoBoostPublicTrackers = AutoBoostPublicTrackers;
        builtSettings.MaxGlobalConnections = Math.Clamp(MaxGlobalConnections, 20, 2000);
        builtSettings.MaxConnectionsPerTorrent = Math.Clamp(MaxConnectionsPerTorrent, 10, 500);
        builtSettings.NormalDownloadLimitKBps = Math.Max(0, NormalDownloadLimitKBps);
        builtSettings.NormalUploadLimitKBps = Math.Max(0, NormalUploadLimitKBps);
        builtSettings.AltDownloadLimitKBps = Math.Max(0, AltDownloadLimitKBps);
        builtSettings.AltUploadLimitKBps = Math.Max(0, AltUploadLimitKBps);
        // The schedule config is built as a new object rather than edited on the clone. The day
        // index is clamped to the list bounds, so -1 selects the first option and 5 selects the
        // last.
        builtSettings.ScheduleConfig = new BandwidthScheduleConfig
        {
            Enabled = ScheduleEnabled,
            StartHour = startH,
            StartMinute = startM,
            EndHour = endH,
            EndMinute = endM,
            DayScope = ScheduleDayOptions[Math.Clamp(SelectedScheduleDayIndex, 0, ScheduleDayOptions.Count - 1)].Value
        };
        builtSettings.EnableIpFilter = EnableIpFilter;
        // This mirrors the constructor: an empty or whitespace path is stored as null, and any
        // other path is trimmed.
        builtSettings.IpFilterFilePath = string.IsNullOrWhiteSpace(IpFilterFilePath) ? null : IpFilterFilePath.Trim();
        builtSettings.IpFilterRawRules = IpFilterRawRules ?? string.Empty;
        return builtSettings;
    }

    /// <summary>
    /// The text is trimmed and parsed with TimeSpan.TryParse, so "7:30" yields (7, 30). Null text
    /// fails to parse and returns the fallback. A negative span such as "-01:00" gives Hours of -1,
    /// fails the range check, and also returns the fallback.
    /// </summary>
    private static (int hour, int minute) ParseTime(string raw, int fallbackHour, int fallbackMin)
    {
        if (TimeSpan.TryParse(raw?.Trim(), out var ts) && ts.Hours is >= 0 and <= 23 && ts.Minutes is >= 0 and <= 59)
            return (ts.Hours, ts.Minutes);
        return (fallbackHour, fallbackMin);
    }
}
