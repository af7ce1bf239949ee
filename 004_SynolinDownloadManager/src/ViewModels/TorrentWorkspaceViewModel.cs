/*
 * Keeps a list of torrent job view models in step with the torrent engine and exposes a filtered
 * view, counters, speed totals and commands for binding. InitializeAsync loads the engine's
 * records. After that, a one-second dispatcher timer calls PollAsync. PollAsync pulls snapshots,
 * applies them to matching items, reloads the selected torrent's file tree when details arrive,
 * re-runs the filter and raises the counter notifications. Commands act through the engine on the
 * selected torrent, a given row or all torrents, and most then poll at once so the result shows
 * without waiting for the next tick. The _isPolling and _disposed flags are the shared state that
 * keeps polls from overlapping or running after disposal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Services;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Infrastructure.Engine;
using Synolin.Torrent.Core.Infrastructure.Persistence;

namespace Synolin.DownloadManager.ViewModels;

public partial class TorrentWorkspaceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Dispatcher.CurrentDispatcher belongs to the constructing thread. The view model must
    /// therefore be built on the UI thread for engine events and timer ticks to reach bound
    /// controls.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// True while a poll is awaiting the engine. Any other PollAsync call made then returns at once
    /// instead of queuing, and the next tick catches up.
    /// </summary>
    private bool _isPolling;
    /// <summary>
    /// Set by Dispose so that later ticks or pending command polls do nothing, and so a second
    /// Dispose call is a no-op.
    /// </summary>
    private bool _disposed;

    // ── Engine ──────────────────────────────────────────────────────────────
    public MonoTorrentEngineService Engine { get; }
    public TorrentFileCreatorService TorrentCreator { get; } = new();
    /// <summary>
    /// Used only to confirm removal together with downloaded data.
    /// </summary>
    public ITorrentDialogService Dialogs { get; } = new TorrentDialogService();

    // ── Collections ─────────────────────────────────────────────────────────
    public ObservableCollection<TorrentJobViewModel> Torrents { get; } = [];
    /// <summary>
    /// Default view over Torrents. Its filter does not re-run by itself when an item's status
    /// changes, so PollAsync and the filter and search hooks call Refresh.
    /// </summary>
    public ICollectionView FilteredTorrents { get; }
    public TorrentFileTreeViewModel SelectedFileTree { get; }

    // ── Observable properties ────────────────────────────────────────────────
    [ObservableProperty] private TorrentJobViewModel? _selectedTorrent;
    /// <summary>
    /// FilterPredicate recognises "Downloading", "Seeding", "Paused" and "Completed". Any other
    /// key, including "All", shows every torrent.
    /// </summary>
    [ObservableProperty] private string _selectedFilterKey = "All";
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// Compared case-insensitively by the three Is…TabSelected properties below.
    /// </summary>
    [ObservableProperty] private string _selectedDetailTab = "Overview";

    [ObservableProperty] private TrackerEntry? _selectedTracker;
    [ObservableProperty] private PeerEntry? _selectedPeer;
    /// <summary>
    /// Trimmed when used and cleared only after the engine call returns.
    /// </summary>
    [ObservableProperty] private string _newTrackerUrl = "";

    /// <summary>
    /// In KB/s, copied from the selected torrent's model on selection. They are sent to the engine
    /// only by ApplyPerTorrentLimits.
    /// </summary>
    [ObservableProperty] private int _selectedMaxDownKBps;
    [ObservableProperty] private int _selectedMaxUpKBps;

    // ── Computed UI bindings ─────────────────────────────────────────────────
    public bool IsOverviewTabSelected => string.Equals(SelectedDetailTab, "Overview", StringComparison.OrdinalIgnoreCase);
    public bool IsFilesTabSelected => string.Equals(SelectedDetailTab, "Files", StringComparison.OrdinalIgnoreCase);
    public bool IsPeersTabSelected => string.Equals(SelectedDetailTab, "Peers", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Raised from OnSelectedTorrentChanged, since this property has no setter of its own to
    /// notify.
    /// </summary>
    public bool HasSelectedTorrent => SelectedTorrent != null;
    public bool HasAnyTorrents => Torrents.Count > 0;
    /// <summary>
    /// Reads the engine directly, so change notifications are raised by hand after settings change
    /// and in NotifyCounters.
    /// </summary>
    public bool IsAltSpeedActive => Engine.IsAlternativeSpeedActive;
    public string AltSpeedButtonLabel => IsAltSpeedActive ? "Tốc độ phụ: BẬT" : "Tốc độ phụ";

    /// <summary>
    /// Every counter scans Torrents on each read. All of them are raised together by
    /// NotifyCounters.
    /// </summary>
    public int AllCount => Torrents.Count;
    /// <summary>
    /// Uses the same status set as the "Downloading" filter branch, so the badge number matches the
    /// filtered list.
    /// </summary>
    public int DownloadingCount => Torrents.Count(t => t.Status is TorrentItemStatus.FetchingMetadata or TorrentItemStatus.Downloading or TorrentItemStatus.Queued or TorrentItemStatus.Hashing);
    public int SeedingCount => Torrents.Count(t => t.Status == TorrentItemStatus.Seeding);
    public int PausedCount => Torrents.Count(t => t.Status is TorrentItemStatus.Paused or TorrentItemStatus.ForcedPaused or TorrentItemStatus.Stopped);
    /// <summary>
    /// Overlaps other counters: a seeding torrent counts here and in SeedingCount, and a paused
    /// torrent at 100% counts here and in PausedCount.
    /// </summary>
    public int CompletedCount => Torrents.Count(t => t.Status == TorrentItemStatus.Seeding || t.Status == TorrentItemStatus.Completed || t.ProgressPercent >= 100);

    /// <summary>
    /// Sums over all torrents, not only those passing the current filter.
    /// </summary>
    public long TotalDownloadSpeedBytesPerSec => Torrents.Sum(t => t.DownloadSpeedBytesPerSec);
    public long TotalUploadSpeedBytesPerSec => Torrents.Sum(t => t.UploadSpeedBytesPerSec);
    /// <summary>
    /// A zero total shows the fixed text instead of going through FormatSpeed.
    /// </summary>
    public string TotalDownloadSpeedText => TotalDownloadSpeedBytesPerSec > 0 ? FormatHelper.FormatSpeed(TotalDownloadSpeedBytesPerSec) : "0 KB/s";
    public string TotalUploadSpeedText => TotalUploadSpeedBytesPerSec > 0 ? FormatHelper.FormatSpeed(TotalUploadSpeedBytesPerSec) : "0 KB/s";
    public bool HasActiveUpload => TotalUploadSpeedBytesPerSec > 0;

    // ── Events ───────────────────────────────────────────────────────────────
    public event Action<string?>? RequestOpenAddTorrentDialog;
    public event Action? RequestOpenCreateTorrentDialog;
    public event Action? RequestOpenTorrentSettingsDialog;
    public event Action<string>? StatusMessageChanged;

    // ── Constructor ──────────────────────────────────────────────────────────
    public TorrentWorkspaceViewModel(MonoTorrentEngineService? engine = null)
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        Engine = engine ?? new MonoTorrentEngineService();

        // Engine events are posted with BeginInvoke so StatusMessageChanged always fires on the
        // captured dispatcher, whatever thread raised them.
        Engine.EngineLog += msg => _dispatcher.BeginInvoke(() => StatusMessageChanged?.Invoke(msg));
        Engine.TorrentCompleted += rec => _dispatcher.BeginInvoke(() => StatusMessageChanged?.Invoke(
            $"Torrent hoàn tất: {rec.Name}"));

        // Priority edits in the tree come back as one batch through
        // OnFileTreeBatchPriorityChanged. No checked-items callback is used.
        SelectedFileTree = new TorrentFileTreeViewModel(
            OnFileTreeBatchPriorityChanged,
            onSelectionSummaryChanged: null,
            autoExpandMaxLeaves: 10);

        FilteredTorrents = CollectionViewSource.GetDefaultView(Torrents);
        FilteredTorrents.Filter = FilterPredicate;

        // Background priority lets ticks wait behind input and rendering. The timer is only
        // created here and is started later by InitializeAsync or RegisterAddedTorrentAsync.
        _pollTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // The tick does not wait for the previous poll, so a slow poll can span several ticks.
        // _isPolling turns those ticks into no-ops.
        _pollTimer.Tick += async (_, _) => await PollAsync();
    }

    /// <summary>
    /// Replaces the list with the engine's records and selects the first one. The timer starts only
    /// when at least one record exists; an empty list leaves it stopped until a torrent is
    /// registered.
    /// </summary>
    public async Task InitializeAsync()
    {
        var records = await Engine.InitializeAsync();
        Torrents.Clear();
        foreach (var rec in records)
            Torrents.Add(new TorrentJobViewModel(rec));

        // Setting the selection already starts a poll through OnSelectedTorrentChanged. If that
        // poll is still running, the later call at the end returns at once.
        SelectedTorrent = Torrents.FirstOrDefault();
        NotifyCounters();

        if (Torrents.Count > 0)
        {
            _pollTimer.Start();
            await PollAsync();
        }
    }

    // ── Property change hooks ─────────────────────────────────────────────────

    partial void OnSelectedTorrentChanged(TorrentJobViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedTorrent));
        if (value != null)
        {
            // These are copies, so edits in the limit boxes do not touch the model until
            // ApplyPerTorrentLimits runs.
            SelectedMaxDownKBps = value.Model.MaxDownloadKBps;
            SelectedMaxUpKBps = value.Model.MaxUploadKBps;
            SelectedFileTree.Load(value.Files);
            // Fire-and-forget poll so details for the newly selected torrent load without waiting
            // for the next tick.
            _ = PollAsync();
            return;
        }
        // With no selection, the tree is emptied rather than left showing the previous torrent's
        // files.
        SelectedFileTree.Load(Array.Empty<TorrentFileEntry>());
    }

    /// <summary>
    /// Refresh re-runs FilterPredicate over every item with the new key.
    /// </summary>
    partial void OnSelectedFilterKeyChanged(string value) => FilteredTorrents.Refresh();

    partial void OnSearchTextChanged(string value) => FilteredTorrents.Refresh();

    partial void OnSelectedDetailTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsOverviewTabSelected));
        OnPropertyChanged(nameof(IsFilesTabSelected));
        OnPropertyChanged(nameof(IsPeersTabSelected));
    }

    // ── Public actions ────────────────────────────────────────────────────────

    public async Task RegisterAddedTorrentAsync(TorrentRecord record)
    {
        // If the engine returns a record whose Id is already listed, that item is reused and
        // selected, so the list never holds duplicates. New items go to the top.
        var existing = Torrents.FirstOrDefault(t => t.Id == record.Id);
        if (existing is null)
        {
            existing = new TorrentJobViewModel(record);
            Torrents.Insert(0, existing);
        }

        SelectedTorrent = existing;
        NotifyCounters();
        // Covers the case where the list was empty at start-up and the timer was never started.
        if (!_pollTimer.IsEnabled)
            _pollTimer.Start();
        await PollAsync();
        StatusMessageChanged?.Invoke($"Đã thêm torrent: {record.Name}");
    }

    public async Task AddTorrentAsync(string input, string saveDirectory, bool isSequential, bool startImmediately)
    {
        // Every torrent added through this path gets TorrentCategory.Other.
        var record = await Engine.AddTorrentAsync(input, saveDirectory,
            TorrentCategory.Other, isSequential, startImmediately);
        await RegisterAddedTorrentAsync(record);
    }

    public async Task ApplySettingsAsync(TorrentAppSettings updated)
    {
        await Engine.ApplySettingsAsync(updated);
        // The new settings may change the alternative speed state, so its bindings are refreshed.
        OnPropertyChanged(nameof(IsAltSpeedActive));
        OnPropertyChanged(nameof(AltSpeedButtonLabel));
        StatusMessageChanged?.Invoke("Đã lưu cài đặt Torrent & P2P.");
    }

    // ── File tree callbacks ───────────────────────────────────────────────────

    private void OnFileTreeBatchPriorityChanged(IReadOnlyDictionary<string, TorrentFilePriority> changes)
    {
        // Empty batches and batches arriving with no selection are dropped. The torrent Id is
        // captured now, so a selection change during the await still updates the original torrent.
        if (SelectedTorrent == null || changes.Count == 0) return;
        _ = ApplyFileTreeBatchPriorityChangedAsync(SelectedTorrent.Id, changes);
    }

    private async Task ApplyFileTreeBatchPriorityChangedAsync(Guid torrentId, IReadOnlyDictionary<string, TorrentFilePriority> changes)
    {
        await Engine.SetFilePrioritiesBatchAsync(torrentId, changes);
        await PollAsync();
    }

    // ── Relay commands ────────────────────────────────────────────────────────

    [RelayCommand]
    private void SetFilter(string filterKey) => SelectedFilterKey = filterKey;

    [RelayCommand]
    private void SelectDetailTab(string tabKey) => SelectedDetailTab = tabKey;

    [RelayCommand]
    private void OpenTorrentFile()
    {
        // ShowDialog returns a nullable bool, and only true means a file was picked. Cancelling
        // raises no event.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn tệp .torrent",
            Filter = "Torrent files (*.torrent)|*.torrent|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() == true)
            RequestOpenAddTorrentDialog?.Invoke(dlg.FileName);
    }

    [RelayCommand]
    private void AddMagnet() => RequestOpenAddTorrentDialog?.Invoke(null);

    [RelayCommand]
    private void OpenCreateTorrent() => RequestOpenCreateTorrentDialog?.Invoke();

    [RelayCommand]
    private void OpenTorrentSettings() => RequestOpenTorrentSettingsDialog?.Invoke();

    [RelayCommand]
    private async Task ToggleAltSpeedAsync()
    {
        var cfg = Engine.Settings.Clone();
        // The new flag is the opposite of the engine's current alt-speed state, not of the
        // previously stored manual flag.
        cfg.IsManualAltSpeedEnabled = !Engine.IsAlternativeSpeedActive;
        await Engine.ApplySettingsAsync(cfg);
        OnPropertyChanged(nameof(IsAltSpeedActive));
        OnPropertyChanged(nameof(AltSpeedButtonLabel));
        // The message reads the state after the apply, so it reports what the engine actually
        // ended up with.
        StatusMessageChanged?.Invoke(Engine.IsAlternativeSpeedActive
            ? "Đã bật chế độ tốc độ phụ (Alt Speed)."
            : "Đã quay về tốc độ chuẩn.");
    }

    [RelayCommand]
    private async Task StartSelectedAsync()
    {
        // Like the other selection commands, this does nothing without a selection and polls
        // afterwards so the row's status updates at once.
        if (SelectedTorrent == null) return;
        await Engine.StartAsync(SelectedTorrent.Id);
        await PollAsync();
    }

    [RelayCommand]
    private async Task PauseSelectedAsync()
    {
        if (SelectedTorrent == null) return;
        await Engine.PauseAsync(SelectedTorrent.Id);
        await PollAsync();
    }

    [RelayCommand]
    private async Task ToggleSelectedAsync(TorrentJobViewModel? item)
    {
        // The row's own item wins, and the selection is the fallback. Pausing is tried first; if
        // neither action is allowed, it only polls.
        var target = item ?? SelectedTorrent;
        if (target == null) return;
        if (target.CanPause) await Engine.PauseAsync(target.Id);
        else if (target.CanStart) await Engine.StartAsync(target.Id);
        await PollAsync();
    }

    [RelayCommand]
    private async Task StartAllAsync()
    {
        await Engine.StartAllAsync();
        await PollAsync();
    }

    [RelayCommand]
    private async Task PauseAllAsync()
    {
        await Engine.PauseAllAsync();
        await PollAsync();
    }

    [RelayCommand]
    private async Task ForceRecheckSelectedAsync()
    {
        if (SelectedTorrent == null) return;
        await Engine.ForceRecheckAsync(SelectedTorrent.Id);
        StatusMessageChanged?.Invoke($"Đang kiểm tra lại mảnh: {SelectedTorrent.Name}");
        await PollAsync();
    }

    [RelayCommand]
    private async Task ToggleSequentialSelectedAsync()
    {
        if (SelectedTorrent == null) return;
        // Computed from the view model's current value before the call, for example false becomes
        // true.
        bool next = !SelectedTorrent.IsSequential;
        await Engine.SetSequentialAsync(SelectedTorrent.Id, next);
        await PollAsync();
        StatusMessageChanged?.Invoke($"Tải tuần tự ({SelectedTorrent.Name}): {(next ? "Bật" : "Tắt")}");
    }

    [RelayCommand]
    private async Task ReannounceSelectedAsync()
    {
        if (SelectedTorrent == null) return;
        // No poll follows, since reannouncing is not followed here by a refresh of the row.
        await Engine.ReannounceAsync(SelectedTorrent.Id);
        StatusMessageChanged?.Invoke($"Đã gửi yêu cầu cập nhật Tracker: {SelectedTorrent.Name}");
    }

    [RelayCommand]
    private async Task BoostPeersSelectedAsync()
    {
        if (SelectedTorrent == null) return;
        // A positive count means trackers were added. Zero gets the message that a peer request
        // was sent.
        int added = await Engine.BoostPeersAsync(SelectedTorrent.Id);
        await PollAsync();
        StatusMessageChanged?.Invoke(added > 0
            ? $"Đã bổ sung {added} tracker công khai cho {SelectedTorrent.Name}."
            : $"Đã gửi yêu cầu tìm thêm peer cho {SelectedTorrent.Name}.");
    }

    [RelayCommand]
    private async Task AddTrackerSelectedAsync()
    {
        // Blank or whitespace-only input is ignored. If AddTrackerAsync throws, the text box keeps
        // its contents because clearing comes after the await.
        if (SelectedTorrent == null || string.IsNullOrWhiteSpace(NewTrackerUrl)) return;
        string url = NewTrackerUrl.Trim();
        await Engine.AddTrackerAsync(SelectedTorrent.Id, url);
        NewTrackerUrl = "";
        await PollAsync();
        StatusMessageChanged?.Invoke($"Đã thêm tracker: {url}");
    }

    [RelayCommand]
    private async Task RemoveSelectedTrackerAsync()
    {
        if (SelectedTorrent == null || SelectedTracker == null) return;
        // The selected tracker entry is identified to the engine only by its URL.
        await Engine.RemoveTrackerAsync(SelectedTorrent.Id, SelectedTracker.Url);
        await PollAsync();
    }

    [RelayCommand]
    private async Task BlockSelectedPeerIpAsync()
    {
        // Blocking depends only on the selected peer's IP, not on which torrent is selected.
        if (SelectedPeer == null || string.IsNullOrWhiteSpace(SelectedPeer.IpAddress)) return;
        await Engine.BlockPeerIpAsync(SelectedPeer.IpAddress);
        StatusMessageChanged?.Invoke($"Đã chặn IP peer: {SelectedPeer.IpAddress}");
        await PollAsync();
    }

    [RelayCommand]
    private async Task ApplyPerTorrentLimitsAsync()
    {
        if (SelectedTorrent == null) return;
        // Negative inputs are clamped, so -5 becomes 0. Stop ratio and seed minutes are passed
        // through unchanged from the model, so only the speed limits change.
        await Engine.UpdatePerTorrentLimitsAsync(SelectedTorrent.Id,
            Math.Max(0, SelectedMaxDownKBps), Math.Max(0, SelectedMaxUpKBps),
            SelectedTorrent.Model.StopAtRatio, SelectedTorrent.Model.StopAfterSeedMinutes);
        StatusMessageChanged?.Invoke($"Đã áp dụng giới hạn tốc độ cho {SelectedTorrent.Name}.");
    }

    [RelayCommand]
    private void PreviewMediaSelected()
    {
        if (SelectedTorrent == null) return;
        // Picks the first playable file in list order. The second argument to PreviewFile tells it
        // whether that file has reached 100%.
        var first = SelectedTorrent.Files.FirstOrDefault(f => TorrentMediaPreviewService.IsPlayableMedia(f.FullPath));
        if (first == null)
        {
            StatusMessageChanged?.Invoke("Torrent này không có tệp video/âm thanh để xem trước.");
            return;
        }
        var (_, msg) = TorrentMediaPreviewService.PreviewFile(first.FullPath, first.ProgressPercent >= 100);
        StatusMessageChanged?.Invoke(msg);
    }

    [RelayCommand]
    private void CopyMagnetSelected()
    {
        if (SelectedTorrent == null) return;
        // Without a stored magnet URI, a minimal one is built from the info hash alone, with no
        // name or trackers.
        string uri = !string.IsNullOrWhiteSpace(SelectedTorrent.Model.MagnetUri)
            ? SelectedTorrent.Model.MagnetUri!
            : "magnet:?xt=urn:btih:" + SelectedTorrent.InfoHash;
        // Clipboard failures are swallowed, and in that case no status message appears.
        try
        {
            Clipboard.SetText(uri);
            StatusMessageChanged?.Invoke("Đã sao chép liên kết Magnet vào Clipboard.");
        }
        catch { /* ignore clipboard errors */ }
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        await RemoveSelectedInternalAsync(deleteFiles: false);
    }

    [RelayCommand]
    private async Task RemoveSelectedWithFilesAsync()
    {
        if (SelectedTorrent == null) return;
        // Declining the confirmation leaves the torrent and its files untouched.
        if (!Dialogs.Confirm("Xóa kèm dữ liệu", $"Xóa '{SelectedTorrent.Name}' và toàn bộ tệp đã tải trên ổ đĩa?"))
            return;
        await RemoveSelectedInternalAsync(deleteFiles: true);
    }

    private async Task RemoveSelectedInternalAsync(bool deleteFiles)
    {
        if (SelectedTorrent == null) return;
        // Captured so the name is still available for the message after the selection moves on.
        var target = SelectedTorrent;
        await Engine.RemoveTorrentAsync(target.Id, deleteFiles);
        // The item leaves the list only after the engine call returns. The selection then moves to
        // the first remaining item, or to null, which empties the file tree.
        Torrents.Remove(target);
        SelectedTorrent = Torrents.FirstOrDefault();
        NotifyCounters();
        StatusMessageChanged?.Invoke(deleteFiles
            ? $"Đã xóa torrent và tệp dữ liệu: {target.Name}"
            : $"Đã xóa khỏi danh sách: {target.Name}");
    }

    [RelayCommand]
    private void OpenFolderSelected()
    {
        if (SelectedTorrent == null || string.IsNullOrWhiteSpace(SelectedTorrent.SaveDirectory)) return;
        // The path is quoted so a folder with spaces reaches explorer.exe as one argument. Launch
        // errors are ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{SelectedTorrent.SaveDirectory}\"") { UseShellExecute = true }); }
        catch { /* ignore */ }
    }

    // ── Polling ───────────────────────────────────────────────────────────────

    public async Task ShutdownAsync()
    {
        // The timer stops before saving so no tick polls the engine during the save. The engine is
        // not disposed here.
        _pollTimer.Stop();
        await Engine.SaveStateAsync();
    }

    private async Task PollAsync()
    {
        // Once the list is empty, ticks keep firing but each returns here without calling the
        // engine.
        if (_isPolling || _disposed || Torrents.Count == 0) return;
        _isPolling = true;
        try
        {
            // Passes the selected torrent's Id, or null with no selection. Only a snapshot for the
            // selected item that carries details reloads the file tree.
            var snapshots = await Engine.PollSnapshotsAsync(SelectedTorrent?.Id);
            foreach (var snap in snapshots)
            {
                // Snapshots whose Id is not in the list are skipped.
                var vm = Torrents.FirstOrDefault(t => t.Id == snap.Id);
                vm?.ApplySnapshot(snap);
                if (vm != null && vm == SelectedTorrent && snap.HasDetails)
                    SelectedFileTree.Load(snap.Files);
            }
            // Refresh runs once after all snapshots, so items whose status changed move into or
            // out of the current filter.
            FilteredTorrents.Refresh();
            NotifyCounters();
        }
        catch { /* swallow transient errors */ }
        finally { _isPolling = false; }
    }

    // ── Filter ────────────────────────────────────────────────────────────────

    private bool FilterPredicate(object obj)
    {
        // Objects that are not torrent jobs are hidden.
        if (obj is not TorrentJobViewModel t) return false;
        // Each branch uses the same status set as its counter, including the Completed overlap
        // with Seeding and with 100% progress.
        bool statusOk = SelectedFilterKey switch
        {
            "Downloading" => t.Status is TorrentItemStatus.FetchingMetadata or TorrentItemStatus.Downloading or TorrentItemStatus.Queued or TorrentItemStatus.Hashing,
            "Seeding"     => t.Status == TorrentItemStatus.Seeding,
            "Paused"      => t.Status is TorrentItemStatus.Paused or TorrentItemStatus.ForcedPaused or TorrentItemStatus.Stopped,
            "Completed"   => t.Status is TorrentItemStatus.Seeding or TorrentItemStatus.Completed || t.ProgressPercent >= 100,
            _             => true
        };
        if (!statusOk) return false;
        // Matches a substring of the name or info hash, ignoring case; "abc" matches "ABC-Data". A
        // blank search hides nothing.
        if (!string.IsNullOrWhiteSpace(SearchText))
            return t.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || t.InfoHash.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        return true;
    }

    // ── Notifications ─────────────────────────────────────────────────────────

    private void NotifyCounters()
    {
        // Every derived property is raised here, because none of them notify on their own when the
        // list or an item's status changes.
        OnPropertyChanged(nameof(HasAnyTorrents));
        OnPropertyChanged(nameof(AllCount));
        OnPropertyChanged(nameof(DownloadingCount));
        OnPropertyChanged(nameof(SeedingCount));
        OnPropertyChanged(nameof(PausedCount));
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(TotalDownloadSpeedBytesPerSec));
        OnPropertyChanged(nameof(TotalUploadSpeedBytesPerSec));
        OnPropertyChanged(nameof(TotalDownloadSpeedText));
        OnPropertyChanged(nameof(TotalUploadSpeedText));
        OnPropertyChanged(nameof(HasActiveUpload));
        OnPropertyChanged(nameof(IsAltSpeedActive));
        OnPropertyChanged(nameof(AltSpeedButtonLabel));
    }

    // ── Dispose ───────────────────────────────────────────────────────────────

    public void Dispose()
    {
        // The flag is set first so any poll that resumes later exits. The engine is disposed even
        // when it was supplied by the caller.
        if (_disposed) return;
        _disposed = true;
        _pollTimer.Stop();
        Engine.Dispose();
    }
}
