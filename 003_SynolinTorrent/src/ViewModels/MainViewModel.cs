/*
 * Backs the main torrent window: it mirrors the engine's torrents as item view models, filters and
 * sorts them through one collection view, and turns toolbar, menu and context commands into engine
 * calls. A one-second dispatcher timer, selection changes and most commands all funnel into
 * RefreshSnapshotsAsync, which pulls snapshots from the engine, pushes them into the rows and
 * re-raises the computed counters and headers. Engine and IPC events are posted to the dispatcher
 * captured at construction before they touch collections or raise window requests. InitializeAsync
 * must run once before the timer starts polling, and Dispose stops polling, saves state and
 * disposes the IPC server and engine.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Infrastructure.Engine;
using Synolin.Torrent.Core.Infrastructure.Ipc;
using Synolin.Torrent.Services;
using Synolin.UI.Services;

namespace Synolin.Torrent.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Captured in the constructor; the engine and IPC handlers post through it so log lines,
    /// collection changes and window requests run on the thread that built this view model.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _pollTimer;
    private readonly ITorrentDialogService _dialogs;
    /// <summary>
    /// Re-entrancy guard for RefreshSnapshotsAsync. A call made while a poll is still awaiting
    /// returns at once and is dropped, not queued, so timer ticks and command refreshes never
    /// overlap.
    /// </summary>
    private bool _isPolling;
    /// <summary>
    /// Multi-selection pushed in by the view through UpdateSelectedItems. GetTargetTorrents prefers
    /// it over SelectedTorrent, so bulk commands act on every highlighted row.
    /// </summary>
    private readonly List<TorrentItemViewModel> _selectedItems = [];

    public MonoTorrentEngineService Engine { get; }
    public TorrentFileCreatorService Creator { get; }
    public TorrentLocalIpcServer IpcServer { get; }
    public string AppVersion { get; }

    public ObservableCollection<TorrentItemViewModel> Torrents { get; } = [];
    public ObservableCollection<string> LogLines { get; } = [];
    /// <summary>
    /// Default view over Torrents; the grid binds here, FilterPredicate hides rows and
    /// TorrentItemComparer orders them without reordering Torrents itself.
    /// </summary>
    public ICollectionView FilteredTorrents { get; }

    [ObservableProperty] private TorrentItemViewModel? _selectedTorrent;
    [ObservableProperty] private TorrentFileTreeNodeViewModel? _selectedFileNode;
    [ObservableProperty] private TorrentPeerItemViewModel? _selectedPeer;
    [ObservableProperty] private TorrentTrackerItemViewModel? _selectedTracker;
    [ObservableProperty] private int _selectedDetailTabIndex;

    /// <summary>
    /// Filter keys are matched by FilterPredicate; "All" and any unknown key fall to its default
    /// arm and let every row through.
    /// </summary>
    [ObservableProperty] private string _selectedStatusFilter = "All";
    [ObservableProperty] private string _selectedCategoryFilter = "All";
    [ObservableProperty] private string _searchText = string.Empty;

    [ObservableProperty] private string _newTrackerInput = string.Empty;

    /// <summary>
    /// These four fields are editable copies of the selected torrent's limits, loaded by
    /// OnSelectedTorrentChanged and sent to the engine only when ApplySelectedTorrentLimitsAsync
    /// runs.
    /// </summary>
    [ObservableProperty] private int _selectedTorrentMaxDownKBps;
    [ObservableProperty] private int _selectedTorrentMaxUpKBps;
    [ObservableProperty] private string _selectedTorrentStopRatioText = string.Empty;
    [ObservableProperty] private string _selectedTorrentStopSeedMinutesText = string.Empty;

    [ObservableProperty] private long _totalDownloadSpeed;
    [ObservableProperty] private long _totalUploadSpeed;
    [ObservableProperty] private bool _isAltSpeedActive;

    [ObservableProperty] private int _blockedIpRangesCount;
    [ObservableProperty] private string _statusMessage = "Sẵn sàng";
    [ObservableProperty] private bool _isDarkTheme = true;
    [ObservableProperty] private bool _isCheckingUpdate;
    [ObservableProperty] private string? _availableUpdateVersion;
    [ObservableProperty] private int? _updateDownloadPercent;

    /// <summary>
    /// AddedAt descending is the start state and the state SortByColumn falls back to, so the
    /// newest torrents show first.
    /// </summary>
    public TorrentSortColumn SortColumn { get; private set; } = TorrentSortColumn.AddedAt;
    public bool SortDescending { get; private set; } = true;

    /// <summary>
    /// Raised for the view to act on; with no subscriber each Invoke is skipped, so these requests
    /// do nothing.
    /// </summary>
    public event Action<string?>? RequestOpenAddTorrentDialog;
    public event Action? RequestOpenCreateTorrentDialog;
    public event Action? RequestOpenSettingsDialog;
    public event Action? RequestShowMainWindow;
    public event Action? RequestCheckUpdate;
    public event Action? RequestExitApplication;
    public event Action<string, string>? NotifyTrayRequested;

    public string TotalDownloadSpeedText => $"↓ {TorrentFormatHelper.FormatSpeed(TotalDownloadSpeed)}";
    public string TotalUploadSpeedText => $"↑ {TorrentFormatHelper.FormatSpeed(TotalUploadSpeed)}";
    public string AltSpeedButtonText => IsAltSpeedActive ? "Tốc độ phụ: BẬT" : "Tốc độ phụ: TẮT";
    /// <summary>
    /// Reads engine settings on every get; nothing raises its change by itself, so
    /// NotifyCountersAndSummary or an explicit OnPropertyChanged must follow any change to port,
    /// DHT or the blocked count.
    /// </summary>
    public string NetworkSummaryText => $"Cổng: {Engine.Settings.ListenPort} · DHT: {(Engine.Settings.EnableDht ? "Bật" : "Tắt")} · Chặn IP: {BlockedIpRangesCount} dải";
    public bool HasAvailableUpdate => !string.IsNullOrWhiteSpace(AvailableUpdateVersion);

    public string UpdateButtonText
    {
        get
        {
            // Download progress outranks the checking flag, which outranks an available version. A
            // percent of 0 is not null, so the download text shows even while IsCheckingUpdate is
            // still true.
            if (UpdateDownloadPercent is not null) return $"Đang tải {UpdateDownloadPercent}%";
            if (IsCheckingUpdate) return "Đang kiểm tra...";
            return HasAvailableUpdate ? "Cập nhật v" + AvailableUpdateVersion : "Cập nhật";
        }
    }

    private const string SunIconPath = "M12 7c-2.76 0-5 2.24-5 5s2.24 5 5 5 5-2.24 5-5-2.24-5-5-5zM2 13h2c.55 0 1-.45 1-1s-.45-1-1-1H2c-.55 0-1 .45-1 1s.45 1 1 1zm18 0h2c.55 0 1-.45 1-1s-.45-1-1-1h-2c-.55 0-1 .45-1 1s.45 1 1 1zM11 2v2c0 .55.45 1 1 1s1-.45 1-1V2c0-.55-.45-1-1-1s-1 .45-1 1zm0 18v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zM5.99 4.58a.996.996 0 0 0-1.41 0 .996.996 0 0 0 0 1.41l1.06 1.06c.39.39 1.03.39 1.41 0s.39-1.03 0-1.41L5.99 4.58zm12.37 12.37a.996.996 0 0 0-1.41 0 .996.996 0 0 0 0 1.41l1.06 1.06c.39.39 1.03.39 1.41 0s.39-1.03 0-1.41l-1.06-1.06zm1.06-10.96a.996.996 0 0 0 0-1.41.996.996 0 0 0-1.41 0l-1.06 1.06c-.39.39-.39 1.03 0 1.41s1.03.39 1.41 0l1.06-1.06zM7.05 18.36a.996.996 0 0 0 0-1.41.996.996 0 0 0-1.41 0l-1.06 1.06c-.39.39-.39 1.03 0 1.41s1.03.39 1.41 0l1.06-1.06z";
    private const string MoonIconPath = "M12.3 2a10 10 0 0 0-.19 14 9.92 9.92 0 0 0 7.9 3.89c.35 0 .69-.02 1.03-.06A10 10 0 1 1 12.3 2z";

    /// <summary>
    /// Shows SunIconPath while the dark theme is on and MoonIconPath otherwise;
    /// OnIsDarkThemeChanged raises its change.
    /// </summary>
    public string ThemeIconPath => IsDarkTheme ? SunIconPath : MoonIconPath;

    public string NameHeaderText => FormatHeader("Tên Torrent", TorrentSortColumn.Name);
    public string SizeHeaderText => FormatHeader("Dung lượng", TorrentSortColumn.Size);
    public string ProgressHeaderText => FormatHeader("Tiến độ", TorrentSortColumn.Progress);
    public string StatusHeaderText => FormatHeader("Trạng thái", TorrentSortColumn.Status);
    public string DownloadSpeedHeaderText => FormatHeader("Tốc độ xuống", TorrentSortColumn.DownloadSpeed);
    public string UploadSpeedHeaderText => FormatHeader("Tốc độ lên", TorrentSortColumn.UploadSpeed);
    public string PeersHeaderText => FormatHeader("Peers", TorrentSortColumn.Peers);
    public string EtaHeaderText => FormatHeader("Còn lại", TorrentSortColumn.Eta);
    public string RatioHeaderText => FormatHeader("Ratio", TorrentSortColumn.Ratio);

    /// <summary>
    /// Counters are recomputed on each read by scanning Torrents and use the same status groups as
    /// FilterPredicate. Completed includes Seeding, so a seeding torrent is counted in both
    /// SeedingCount and CompletedCount; NotifyCountersAndSummary raises their changes.
    /// </summary>
    public int AllCount => Torrents.Count;
    public int DownloadingCount => Torrents.Count(t => t.Status is TorrentItemStatus.Downloading or TorrentItemStatus.FetchingMetadata or TorrentItemStatus.Hashing);
    public int SeedingCount => Torrents.Count(t => t.Status is TorrentItemStatus.Seeding);
    public int CompletedCount => Torrents.Count(t => t.Status is TorrentItemStatus.Seeding or TorrentItemStatus.Completed);
    public int PausedCount => Torrents.Count(t => t.Status is TorrentItemStatus.Paused or TorrentItemStatus.Stopped);
    public int ErrorCount => Torrents.Count(t => t.Status is TorrentItemStatus.Error);

    public MainViewModel(
        MonoTorrentEngineService engine, 
        TorrentFileCreatorService creator, 
        TorrentLocalIpcServer ipcServer,
        ITorrentDialogService dialogs)
    {
        Engine = engine;
        Creator = creator;
        IpcServer = ipcServer;
        _dialogs = dialogs;
        _dispatcher = Dispatcher.CurrentDispatcher;
        AppVersion = ResolveAppVersion();

        // Filter and sort are attached before any torrent is added, so rows loaded in
        // InitializeAsync are filtered and ordered as they arrive.
        FilteredTorrents = CollectionViewSource.GetDefaultView(Torrents);
        FilteredTorrents.Filter = FilterPredicate;
        ApplySort();

        Engine.EngineLog += line =>
            _dispatcher.BeginInvoke(() => AppendLog(line));

        // Only the tray notice depends on the NotifyOnDownloadComplete setting, read when the
        // posted action runs rather than when the event fired.
        Engine.TorrentCompleted += rec =>
            _dispatcher.BeginInvoke(() =>
            {
                if (Engine.Settings.NotifyOnDownloadComplete)
                    NotifyTray("Tải xuống hoàn tất", rec.Name + " đã tải xong.");
            });

        // The window is asked to show first so the add dialog opens over a visible main window.
        IpcServer.TorrentOrMagnetReceived += input =>
            _dispatcher.BeginInvoke(() =>
            {
                RequestShowMainWindow?.Invoke();
                RequestOpenAddTorrentDialog?.Invoke(input);
            });

        IpcServer.ShowMainWindowRequested += () =>
            _dispatcher.BeginInvoke(() => RequestShowMainWindow?.Invoke());

        // Created here but started only at the end of InitializeAsync, so no poll runs before the
        // engine has loaded its records.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The tick handler is async void; RefreshSnapshotsAsync catches its own exceptions, so a
        // failed poll does not escape the timer.
        _pollTimer.Tick += async (_, _) => await RefreshSnapshotsAsync();
    }

    public async Task InitializeAsync(string? initialInput = null)
    {
        // The engine is initialized before any setting is read, because theme, IPC port and
        // alternative speed below all come from its loaded state.
        var records = await Engine.InitializeAsync();

        IsDarkTheme = Engine.Settings.IsDarkTheme;
        // Only the light theme is applied here; when IsDarkTheme stays true nothing is applied.
        // The icon change is raised by hand because assigning true over the default true raises no
        // change.
        if (!IsDarkTheme)
        {
            ThemeService.Apply(ThemeKey.Light, save: false);
            OnPropertyChanged(nameof(ThemeIconPath));
        }

        // A failure to open the IPC port is logged and startup carries on, so the app still runs
        // without the local IPC listener.
        try { IpcServer.Start(Engine.Settings.IpcPort); }
        catch (Exception ex) { AppendLog($"Cảnh báo IPC cổng {Engine.Settings.IpcPort}: {ex.Message}"); }

        foreach (var record in records)
        {
            var vm = CreateItemViewModel(record);
            vm.RefreshThemeBindings();
            Torrents.Add(vm);
        }

        SelectedTorrent = Torrents.FirstOrDefault();
        BlockedIpRangesCount = Engine.BlockedIpRangeCount;
        IsAltSpeedActive = Engine.IsAlternativeSpeedActive;
        NotifyCountersAndSummary();
        _pollTimer.Start();
        // One refresh right after the timer starts fills speeds and status without waiting for the
        // first one-second tick.
        await RefreshSnapshotsAsync();

        // A torrent path or magnet passed at launch is handed to the add dialog only after the
        // list is loaded, so a duplicate can be matched against existing rows.
        if (!string.IsNullOrWhiteSpace(initialInput))
            RequestOpenAddTorrentDialog?.Invoke(initialInput);
    }

    /// <summary>
    /// Copies the items rather than keeping the caller's list, so later changes to the view's
    /// selection do not alter the command targets.
    /// </summary>
    public void UpdateSelectedItems(IReadOnlyList<TorrentItemViewModel> items)
    {
        _selectedItems.Clear();
        _selectedItems.AddRange(items);
    }

    public void NotifyTray(string title, string message) => NotifyTrayRequested?.Invoke(title, message);
    public void TriggerExitApplication() => RequestExitApplication?.Invoke();
    public Task PersistStateAsync() => Engine.SaveStateAsync();

    /// <summary>
    /// Adds a row for a torrent the engine has just accepted, or, when its Id is already listed,
    /// only selects the existing row so duplicates never appear. Insert at index 0 places it first
    /// in Torrents; its place in the grid still follows the active sort.
    /// </summary>
    public void OnTorrentAdded(TorrentRecord record)
    {
        var existing = Torrents.FirstOrDefault(t => t.Id == record.Id);
        if (existing is null)
        {
            var vm = CreateItemViewModel(record);
            Torrents.Insert(0, vm);
            SelectedTorrent = vm;
            NotifyCountersAndSummary();
            // Fire-and-forget so the caller is not blocked; if a poll is already running this call
            // is dropped and the next tick fills the new row.
            _ = RefreshSnapshotsAsync();
        }
        else
        {
            SelectedTorrent = existing;
        }
    }

    /// <summary>
    /// Only existing files ending in .torrent count, duplicates removed case-insensitively. One
    /// file opens the add dialog; two or more are added at once to the default save directory with
    /// an inferred category and started, skipping the dialog.
    /// </summary>
    public async Task HandleDroppedPathsAsync(string[] paths)
    {
        var files = paths.Where(p => p.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(p))
                         .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count == 0) return;

        if (files.Count == 1)
        {
            RequestOpenAddTorrentDialog?.Invoke(files[0]);
            return;
        }

        // Each file is tried on its own; a failure is logged and the rest continue. Dropping three
        // files where one fails ends with a status message reporting two.
        var added = 0;
        foreach (var path in files)
        {
            try
            {
                var preview = await Engine.InspectInputAsync(path);
                var category = MagnetAndTorrentInputParser.InferCategoryFromFiles(preview.Files.Select(f => f.RelativePath), preview.Name);
                var record = await Engine.AddTorrentAsync(path, Engine.Settings.DefaultSaveDirectory, category, false, startImmediately: true);
                OnTorrentAdded(record);
                added++;
            }
            catch (Exception ex) { AppendLog("Không thể thêm '" + Path.GetFileName(path) + "': " + ex.Message); }
        }

        if (added > 0) StatusMessage = $"Đã thêm {added} tệp torrent.";
    }

    [RelayCommand] private void CheckUpdate() => RequestCheckUpdate?.Invoke();

    /// <summary>
    /// Flips the theme, stores it in engine settings, restyles the app and each existing row, then
    /// persists the settings through the engine.
    /// </summary>
    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        IsDarkTheme = !IsDarkTheme;
        Engine.Settings.IsDarkTheme = IsDarkTheme;
        ThemeService.Apply(IsDarkTheme ? ThemeKey.Dark : ThemeKey.Light, save: false);
        foreach (var t in Torrents) t.RefreshThemeBindings();
        await Engine.SaveStateAsync();
    }

    /// <summary>
    /// Clicking one header cycles its states. A first click sorts descending, or ascending for
    /// Name; clicking the same column while descending switches to ascending; clicking it while
    /// ascending resets to AddedAt descending. Name therefore has two states: ascending, then
    /// reset. Keys that do not parse as a TorrentSortColumn are ignored.
    /// </summary>
    [RelayCommand]
    private void SortByColumn(string? columnKey)
    {
        if (!Enum.TryParse<TorrentSortColumn>(columnKey, out var col)) return;
        if (SortColumn == col)
        {
            if (SortDescending) SortDescending = false;
            else { SortColumn = TorrentSortColumn.AddedAt; SortDescending = true; }
        }
        else { SortColumn = col; SortDescending = col != TorrentSortColumn.Name; }
        // ApplySort installs a new comparer; the headers are re-raised afterwards because they
        // read SortColumn and SortDescending, which raise no change of their own.
        ApplySort();
        NotifySortHeaders();
    }

    [RelayCommand]
    private void OpenAddTorrent()
    {
        var selectedFile = _dialogs.PickOpenFile("Chọn tệp .torrent", "Tệp Torrent (*.torrent)|*.torrent", null);
        if (!string.IsNullOrWhiteSpace(selectedFile)) RequestOpenAddTorrentDialog?.Invoke(selectedFile);
    }

    [RelayCommand] private void OpenAddMagnet() => RequestOpenAddTorrentDialog?.Invoke(null);
    [RelayCommand] private void OpenCreateTorrent() => RequestOpenCreateTorrentDialog?.Invoke();
    [RelayCommand] private void OpenSettings() => RequestOpenSettingsDialog?.Invoke();
    /// <summary>
    /// Filter commands refresh the view at once because FilterPredicate reads these properties but
    /// the view does not watch them.
    /// </summary>
    [RelayCommand] private void SelectStatusFilter(string? key) { SelectedStatusFilter = key!; FilteredTorrents.Refresh(); }
    [RelayCommand] private void SelectCategoryFilter(string? key) { SelectedCategoryFilter = key!; FilteredTorrents.Refresh(); }

    /// <summary>
    /// Engine calls run one after another, awaited in order, and one refresh follows the whole
    /// batch instead of one per torrent.
    /// </summary>
    [RelayCommand]
    private async Task StartSelectedAsync()
    {
        var targets = GetTargetTorrents();
        if (targets.Count == 0) return;
        foreach (var t in targets) await Engine.StartAsync(t.Id);
        await RefreshSnapshotsAsync();
    }

    [RelayCommand]
    private async Task PauseSelectedAsync()
    {
        var targets = GetTargetTorrents();
        if (targets.Count == 0) return;
        foreach (var t in targets) await Engine.PauseAsync(t.Id);
        await RefreshSnapshotsAsync();
    }

    [RelayCommand] private async Task StartAllAsync() { await Engine.StartAllAsync(); await RefreshSnapshotsAsync(); }
    [RelayCommand] private async Task PauseAllAsync() { await Engine.PauseAllAsync(); await RefreshSnapshotsAsync(); }

    [RelayCommand]
    private async Task RecheckSelectedAsync()
    {
        var targets = GetTargetTorrents();
        if (targets.Count == 0) return;
        foreach (var t in targets) await Engine.ForceRecheckAsync(t.Id);
        await RefreshSnapshotsAsync();
    }

    /// <summary>
    /// Acts only on SelectedTorrent, not on the multi-selection, and flips the flag currently shown
    /// on that row.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSequentialSelectedAsync()
    {
        if (SelectedTorrent is null) return;
        await Engine.SetSequentialAsync(SelectedTorrent.Id, !SelectedTorrent.IsSequential);
        await RefreshSnapshotsAsync();
    }

    [RelayCommand]
    private async Task ReannounceSelectedAsync()
    {
        if (SelectedTorrent is null) return;
        await Engine.ReannounceAsync(SelectedTorrent.Id);
        // No refresh follows a reannounce; the next timer tick picks up tracker changes.
        StatusMessage = "Đã thông báo lại tới Tracker cho: " + SelectedTorrent.Name;
    }

    [RelayCommand]
    private async Task BoostSelectedPeersAsync()
    {
        var targets = GetTargetTorrents();
        if (targets.Count == 0) return;
        var total = 0;
        // The counts returned by the engine are summed across targets. With one target a positive
        // total picks the message quoting that count and zero picks the generic message; several
        // targets always get the count-of-torrents message.
        foreach (var t in targets) total += await Engine.BoostPeersAsync(t.Id);
        StatusMessage = targets.Count == 1
            ? (total > 0 ? $"Đã nạp thêm {total} Tracker công khai và gọi lại DHT cho: {targets[0].Name}" : "Đã gửi yêu cầu tìm thêm Peers (Tracker + DHT + LPD) cho: " + targets[0].Name)
            : $"Đã tăng tốc tìm Peers cho {targets.Count} torrent.";
        await RefreshSnapshotsAsync();
    }

    [RelayCommand]
    private async Task AddTrackerToSelectedAsync()
    {
        if (SelectedTorrent is null || string.IsNullOrWhiteSpace(NewTrackerInput)) return;
        // The tracker input is cleared only after the engine accepts it, so on an error the text
        // stays for the user to correct.
        try { await Engine.AddTrackerAsync(SelectedTorrent.Id, NewTrackerInput); NewTrackerInput = string.Empty; await RefreshSnapshotsAsync(); }
        catch (Exception ex) { _dialogs.ShowError("Không thêm được Tracker", ex.Message); }
    }

    [RelayCommand]
    private async Task RemoveSelectedTrackerAsync()
    {
        if (SelectedTorrent is null || SelectedTracker is null) return;
        await Engine.RemoveTrackerAsync(SelectedTorrent.Id, SelectedTracker.Url);
        await RefreshSnapshotsAsync();
    }

    [RelayCommand]
    private async Task BlockSelectedPeerIpAsync()
    {
        if (SelectedPeer is null || string.IsNullOrWhiteSpace(SelectedPeer.IpAddress)) return;
        await Engine.BlockPeerIpAsync(SelectedPeer.IpAddress);
        // The blocked range count and the network summary are refreshed by hand because blocking
        // an IP changes both at once.
        BlockedIpRangesCount = Engine.BlockedIpRangeCount;
        OnPropertyChanged(nameof(NetworkSummaryText));
        StatusMessage = "Đã chặn địa chỉ IP: " + SelectedPeer.IpAddress;
        await RefreshSnapshotsAsync();
    }

    [RelayCommand]
    private async Task ApplySelectedTorrentLimitsAsync()
    {
        if (SelectedTorrent is null) return;
        // Empty, non-numeric, zero or negative text becomes null, meaning no stop condition. "1.5"
        // gives a ratio of 1.5, while "0" or "abc" give null. The ratio text is parsed with the
        // current culture's number format.
        var ratioParsed = double.TryParse(SelectedTorrentStopRatioText?.Trim(), out var rv);
        double? ratio = ratioParsed && rv > 0 ? rv : null;
        var minsParsed = int.TryParse(SelectedTorrentStopSeedMinutesText?.Trim(), out var mv);
        int? mins = minsParsed && mv > 0 ? mv : null;
        
        // The KBps values are passed exactly as entered, with no range check here.
        await Engine.UpdatePerTorrentLimitsAsync(SelectedTorrent.Id, SelectedTorrentMaxDownKBps, SelectedTorrentMaxUpKBps, ratio, mins);
        StatusMessage = "Đã lưu giới hạn riêng cho: " + SelectedTorrent.Name;
    }

    [RelayCommand]
    private void PreviewSelectedMedia()
    {
        if (SelectedTorrent is null) return;
        TorrentFileItemViewModel? media = null;
        // A selected previewable file in the tree is used when its path matches a file exactly;
        // otherwise the largest checked previewable file is chosen.
        if (SelectedFileNode?.IsLeaf == true && SelectedFileNode.CanPreview)
            media = SelectedTorrent.Files.FirstOrDefault(f => string.Equals(f.RelativePath, SelectedFileNode.FullRelativePath, StringComparison.Ordinal));
        media ??= SelectedTorrent.Files.Where(f => f.CanPreview && f.IsChecked).OrderByDescending(f => f.SizeBytes).FirstOrDefault();

        if (media is null) { _dialogs.ShowInfo("Xem trước", "Không tìm thấy tệp video hoặc âm thanh trong torrent này."); return; }
        // The second argument is true once the file reaches 99.9 percent, so files that are all
        // but finished count as complete.
        var (ok, msg) = TorrentMediaPreviewService.PreviewFile(media.FullPath, media.ProgressPercent >= 99.9);
        StatusMessage = msg;
        if (!ok) _dialogs.ShowInfo("Xem trước", msg);
    }

    [RelayCommand]
    private void OpenSelectedFolder()
    {
        if (SelectedTorrent is null) return;
        var saveDir = SelectedTorrent.SaveDirectory;
        var filePath = SelectedTorrent.Files.FirstOrDefault()?.FullPath;
        // Explorer selects the torrent's first file when it exists on disk, otherwise opens the
        // save directory; when neither exists nothing happens.
        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
        else if (Directory.Exists(saveDir))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{saveDir}\"") { UseShellExecute = true });
    }

    [RelayCommand]
    private void CopySelectedMagnet()
    {
        // Falls back to the info hash when the record holds no magnet URI; when both are null or
        // blank nothing is copied.
        var uri = SelectedTorrent?.Record.MagnetUri ?? SelectedTorrent?.InfoHash;
        if (!string.IsNullOrWhiteSpace(uri)) { _dialogs.SetClipboardText(uri); StatusMessage = "Đã sao chép liên kết Magnet vào Clipboard."; }
    }

    [RelayCommand] private async Task RemoveSelectedKeepFilesAsync() => await RemoveSelectedAsync(false);

    /// <summary>
    /// Removing with files asks for confirmation first, the message naming the torrent for one
    /// target and giving the count for several; removing without files asks nothing.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSelectedWithFilesAsync()
    {
        var targets = GetTargetTorrents();
        if (targets.Count == 0) return;
        var msg = targets.Count == 1
            ? "Bạn có chắc muốn xóa '" + targets[0].Name + "' cùng toàn bộ dữ liệu trên ổ đĩa?"
            : $"Bạn có chắc muốn xóa {targets.Count} torrent đã chọn cùng toàn bộ dữ liệu trên ổ đĩa?";
        if (!_dialogs.Confirm("Xóa tệp đã tải", msg)) return;
        await RemoveSelectedAsync(true);
    }

    [RelayCommand]
    public async Task ToggleAltSpeedAsync()
    {
        // Changes go through a clone passed to ApplySettingsAsync rather than editing the live
        // settings in place, and the active state shown is then read back from the engine rather
        // than taken from the flipped flag.
        var updated = Engine.Settings.Clone();
        updated.IsManualAltSpeedEnabled = !updated.IsManualAltSpeedEnabled;
        await Engine.ApplySettingsAsync(updated);
        IsAltSpeedActive = Engine.IsAlternativeSpeedActive;
        OnPropertyChanged(nameof(AltSpeedButtonText));
        StatusMessage = IsAltSpeedActive ? "Đã bật chế độ tốc độ phụ." : "Đã tắt chế độ tốc độ phụ.";
    }

    public async Task ApplyNewSettingsAsync(TorrentAppSettings updated)
    {
        await Engine.ApplySettingsAsync(updated);
        BlockedIpRangesCount = Engine.BlockedIpRangeCount;
        IsAltSpeedActive = Engine.IsAlternativeSpeedActive;
        NotifyCountersAndSummary();
        StatusMessage = "Đã lưu cài đặt mới.";
    }

    /// <summary>
    /// Returns a copy of the multi-selection, or the single selected row, or an empty list. The
    /// copy lets RemoveSelectedAsync remove rows and clear the selection while it iterates.
    /// </summary>
    private IReadOnlyList<TorrentItemViewModel> GetTargetTorrents() =>
        _selectedItems.Count > 0 ? [.. _selectedItems] : SelectedTorrent is null ? Array.Empty<TorrentItemViewModel>() : [SelectedTorrent];

    private async Task RemoveSelectedAsync(bool deleteFiles)
    {
        var targets = GetTargetTorrents();
        if (targets.Count == 0) return;
        // Each torrent is removed from the engine before its row; if a removal throws, rows
        // already removed stay gone and the rest are not attempted.
        foreach (var t in targets) { await Engine.RemoveTorrentAsync(t.Id, deleteFiles); Torrents.Remove(t); }
        _selectedItems.Clear();
        // Selection moves to the first remaining row, or null when the list is empty, which also
        // clears the limit fields.
        SelectedTorrent = Torrents.FirstOrDefault();
        NotifyCountersAndSummary();
    }

    private async Task RefreshSnapshotsAsync()
    {
        if (_isPolling) return;
        _isPolling = true;
        try
        {
            // Passing the selected Id lets the engine treat that torrent's details differently;
            // with no selection null is passed.
            var snapshots = await Engine.PollSnapshotsAsync(SelectedTorrent?.Id);
            long totalDown = 0, totalUp = 0;
            foreach (var snap in snapshots)
            {
                // Totals include every snapshot returned, even one whose row is not in Torrents;
                // the speeds are added as they arrive.
                totalDown += snap.DownloadSpeedBytesPerSec;
                totalUp += snap.UploadSpeedBytesPerSec;
                Torrents.FirstOrDefault(t => t.Id == snap.Id)?.ApplySnapshot(snap);
            }
            TotalDownloadSpeed = totalDown;
            TotalUploadSpeed = totalUp;
            IsAltSpeedActive = Engine.IsAlternativeSpeedActive;
            BlockedIpRangesCount = Engine.BlockedIpRangeCount;
            // Refreshed once after all snapshots, so rows whose status or speed changed move into
            // or out of the filter and into their sorted place.
            FilteredTorrents.Refresh();
            NotifyCountersAndSummary();
        }
        catch { }
        finally { _isPolling = false; }
    }

    /// <summary>
    /// Each row gets a callback that forwards its batched file-priority changes to the engine under
    /// the torrent's Id.
    /// </summary>
    private TorrentItemViewModel CreateItemViewModel(TorrentRecord record) =>
        new(record, (id, updates) => Engine.SetFilePrioritiesBatchAsync(id, updates));

    partial void OnSelectedTorrentChanged(TorrentItemViewModel? value)
    {
        // With no selection the limit fields reset to zero and empty text so stale values from the
        // last torrent are not shown.
        if (value is null) { SelectedTorrentMaxDownKBps = 0; SelectedTorrentMaxUpKBps = 0; SelectedTorrentStopRatioText = string.Empty; SelectedTorrentStopSeedMinutesText = string.Empty; return; }
        SelectedTorrentMaxDownKBps = value.Record.MaxDownloadKBps;
        SelectedTorrentMaxUpKBps = value.Record.MaxUploadKBps;
        // Formats with up to two decimals: 1.5 shows "1.5", 2.0 shows "2" and 1.234 shows "1.23";
        // a null ratio shows empty.
        SelectedTorrentStopRatioText = value.Record.StopAtRatio?.ToString("0.##") ?? string.Empty;
        SelectedTorrentStopSeedMinutesText = value.Record.StopAfterSeedMinutes?.ToString() ?? string.Empty;
        // A refresh is started so the detail data follows the new selection without waiting for
        // the timer.
        _ = RefreshSnapshotsAsync();
    }

    partial void OnSearchTextChanged(string value) => FilteredTorrents.Refresh();

    /// <summary>
    /// A row must pass status, then category, then the search text. The search is trimmed and
    /// matched as a case-insensitive substring of the name, so "  ubuntu " matches "Ubuntu ISO";
    /// blank search text matches all.
    /// </summary>
    private bool FilterPredicate(object? obj)
    {
        if (obj is not TorrentItemViewModel item) return false;
        var matchesStatus = SelectedStatusFilter switch
        {
            "Downloading" => item.Status is TorrentItemStatus.Downloading or TorrentItemStatus.FetchingMetadata or TorrentItemStatus.Hashing,
            "Seeding" => item.Status is TorrentItemStatus.Seeding,
            "Completed" => item.Status is TorrentItemStatus.Seeding or TorrentItemStatus.Completed,
            "Paused" => item.Status is TorrentItemStatus.Paused or TorrentItemStatus.Stopped,
            "Error" => item.Status is TorrentItemStatus.Error,
            _ => true
        };
        if (!matchesStatus) return false;

        var matchesCategory = SelectedCategoryFilter switch
        {
            "Video" => item.Category is TorrentCategory.Video,
            "Software" => item.Category is TorrentCategory.Software,
            "Music" => item.Category is TorrentCategory.Music,
            "Documents" => item.Category is TorrentCategory.Documents,
            "Other" => item.Category is TorrentCategory.Other,
            _ => true
        };
        if (!matchesCategory) return false;

        return string.IsNullOrWhiteSpace(SearchText) || item.Name.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void ApplySort()
    {
        // The comparer's fields are readonly, so a new one is built for every change; setting
        // CustomSort is what makes the view re-sort.
        if (FilteredTorrents is ListCollectionView lcv)
            lcv.CustomSort = new TorrentItemComparer(SortColumn, SortDescending);
    }

    /// <summary>
    /// Only the active column's header gets an arrow: with Size sorted descending, the size header
    /// shows its label followed by "↓", and every other header shows just its label.
    /// </summary>
    private string FormatHeader(string label, TorrentSortColumn column) =>
        SortColumn != column ? label : $"{label} {(SortDescending ? "↓" : "↑")}";

    private void NotifySortHeaders()
    {
        OnPropertyChanged(nameof(NameHeaderText)); OnPropertyChanged(nameof(SizeHeaderText));
        OnPropertyChanged(nameof(ProgressHeaderText)); OnPropertyChanged(nameof(StatusHeaderText));
        OnPropertyChanged(nameof(DownloadSpeedHeaderText)); OnPropertyChanged(nameof(UploadSpeedHeaderText));
        OnPropertyChanged(nameof(PeersHeaderText)); OnPropertyChanged(nameof(EtaHeaderText)); OnPropertyChanged(nameof(RatioHeaderText));
    }

    /// <summary>
    /// The counters, speed texts, alternative-speed text and network summary are computed, so their
    /// changes must be raised here after every refresh, add, remove or settings change.
    /// </summary>
    private void NotifyCountersAndSummary()
    {
        OnPropertyChanged(nameof(AllCount)); OnPropertyChanged(nameof(DownloadingCount));
        OnPropertyChanged(nameof(SeedingCount)); OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(PausedCount)); OnPropertyChanged(nameof(ErrorCount));
        OnPropertyChanged(nameof(TotalDownloadSpeedText)); OnPropertyChanged(nameof(TotalUploadSpeedText));
        OnPropertyChanged(nameof(AltSpeedButtonText)); OnPropertyChanged(nameof(NetworkSummaryText));
    }

    partial void OnIsCheckingUpdateChanged(bool value) => OnPropertyChanged(nameof(UpdateButtonText));
    partial void OnAvailableUpdateVersionChanged(string? value) { OnPropertyChanged(nameof(HasAvailableUpdate)); OnPropertyChanged(nameof(UpdateButtonText)); }
    partial void OnUpdateDownloadPercentChanged(int? value) => OnPropertyChanged(nameof(UpdateButtonText));
    partial void OnIsDarkThemeChanged(bool value) => OnPropertyChanged(nameof(ThemeIconPath));

    private void AppendLog(string message)
    {
        // Newest lines go first, and the list is trimmed from the end so it never holds more than
        // 250 entries.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        LogLines.Insert(0, line);
        while (LogLines.Count > 250) LogLines.RemoveAt(LogLines.Count - 1);
    }

    /// <summary>
    /// Prefers the informational version with any build suffix after '+' removed, so "2.0.1+abcdef"
    /// gives "2.0.1"; a leading '+' (index 0) keeps the whole string. Otherwise it uses the first
    /// three parts of the assembly version, and the literal only when that version is null.
    /// </summary>
    private static string ResolveAppVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(MainViewModel).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            return plus > 0 ? info[..plus] : info;
        }
        return asm.GetName().Version?.ToString(3) ?? "1.0.1";
    }

    /// <summary>
    /// The timer stops first so no tick polls a disposing engine. Saving blocks until done and
    /// ignores errors, and the engine is disposed last because saving still uses it.
    /// </summary>
    public void Dispose()
    {
        _pollTimer.Stop();
        try { Engine.SaveStateAsync().GetAwaiter().GetResult(); } catch { }
        IpcServer.Dispose();
        Engine.Dispose();
    }

    /// <summary>
    /// Compares two rows for the view's CustomSort by the chosen column; anything that is not a
    /// TorrentItemViewModel compares as equal.
    /// </summary>
    private sealed class TorrentItemComparer : System.Collections.IComparer
    {
        private readonly TorrentSortColumn _column;
        private readonly bool _descending;

        public TorrentItemComparer(TorrentSortColumn column, bool descending)
        {
            _column = column;
            _descending = descending;
        }

        public int Compare(object? x, object? y)
        {
            if (x is not TorrentItemViewModel ia || y is not TorrentItemViewModel ib) return 0;
            var cmp = _column switch
            {
                TorrentSortColumn.Name => StringComparer.OrdinalIgnoreCase.Compare(ia.Name, ib.Name),
                TorrentSortColumn.Size => (ia.SelectedBytes > 0 ? ia.SelectedBytes : ia.TotalBytes).CompareTo(ib.SelectedBytes > 0 ? ib.SelectedBytes : ib.TotalBytes),
                TorrentSortColumn.Progress => ia.ProgressPercent.CompareTo(ib.ProgressPercent),
                TorrentSortColumn.Status => ((int)ia.Status).CompareTo((int)ib.Status),
                TorrentSortColumn.DownloadSpeed => ia.DownloadSpeed.CompareTo(ib.DownloadSpeed),
                TorrentSortColumn.UploadSpeed => ia.UploadSpeed.CompareTo(ib.UploadSpeed),
                TorrentSortColumn.Peers => ia.ConnectedPeers.CompareTo(ib.ConnectedPeers),
                TorrentSortColumn.Eta => (ia.EstimatedRemaining ?? TimeSpan.MaxValue).CompareTo(ib.EstimatedRemaining ?? TimeSpan.MaxValue),
                TorrentSortColumn.Ratio => ia.ShareRatio.CompareTo(ib.ShareRatio),
                _ => ia.AddedAtUtc.CompareTo(ib.AddedAtUtc)
            };
            // Ties are broken by newest added first, and this tie order is returned before the
            // direction is applied, so it stays the same whether sorting ascending or descending.
            if (cmp == 0) return ib.AddedAtUtc.CompareTo(ia.AddedAtUtc);
            return _descending ? -cmp : cmp;
        }
    }
}
