/*
 * Drives the main window: it loads saved jobs from the coordinator, wraps each in a job view model
 * kept newest first in Jobs, and exposes a filtered, searchable view plus counters and status text
 * for binding. Within this class, jobs are launched only through PumpQueues. PumpQueues asks the
 * coordinator which queued jobs may run and launches them, and their progress and finish callbacks
 * are posted back to the UI dispatcher. Browser bridge events bring in links, magnet links, media
 * streams and page-video grabs, and can also repair a job's expired link that was flagged earlier.
 * A one-second timer evaluates schedules, and most changes end with a fire-and-forget state save.
 * InitializeAsync must run before the timer ticks, and ShutdownAsync stops new launches before the
 * final save.
 */
using Synolin.DownloadManager;
using Synolin.DownloadManager.Core.Domain.Services;
using Synolin.DownloadManager.Services;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Infrastructure.Ipc;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.UI.Services;
using System.IO;
using System.Reflection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;

namespace Synolin.DownloadManager.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Dispatcher of the thread that built the view model. Browser events and job callbacks may
    /// arrive on other threads and are posted here with BeginInvoke, so the view model must be
    /// constructed on the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Ticks once a second at Background priority to evaluate schedules and refresh the speed text.
    /// It starts only at the end of InitializeAsync and is stopped by ShutdownAsync and Dispose.
    /// </summary>
    private readonly DispatcherTimer _schedulerTimer;
    /// <summary>
    /// Set by ShutdownAsync. PumpQueues checks it so that finish callbacks arriving late cannot
    /// launch new jobs while the app is closing.
    /// </summary>
    private bool _isShuttingDown;
    /// <summary>
    /// Id of the job whose expired link the user asked to refresh by reopening its page. The next
    /// browser download, media stream or page grab is applied to this job instead of creating a new
    /// one. It is cleared once the link is applied, or when the job no longer waits in Paused,
    /// Failed or Cancelled.
    /// </summary>
    private Guid? _awaitingRefreshJobId;

    public DownloadCoordinatorService Coordinator { get; }
    public TorrentWorkspaceViewModel Torrent { get; }
    /// <summary>
    /// Newest job first: saved jobs are sorted by creation time descending, and new jobs are
    /// inserted at index 0. PumpQueues reverses this order before asking the coordinator what to
    /// start.
    /// </summary>
    public ObservableCollection<DownloadJobViewModel> Jobs { get; } = [];
    /// <summary>
    /// Default collection view over Jobs, filtered by FilterPredicate. It re-filters on adds and
    /// removes but not when a job's status changes, so callers refresh it through
    /// RefreshSummaryCounters or the filter and search hooks.
    /// </summary>
    public ICollectionView FilteredJobs { get; }
    /// <summary>
    /// Fixed list of algorithm names exposed for binding. The verify command uses whatever
    /// ChecksumAlgorithm the selected job model currently holds.
    /// </summary>
    public string[] ChecksumAlgorithms { get; } = ["SHA-256", "SHA-512", "MD5", "SHA-1"];

    /// <summary>
    /// The tab flags compare case-insensitively, so a key of "torrent" still selects the torrent
    /// tab. OnSelectedRibbonTabChanged raises notifications for all five flags.
    /// </summary>
    public bool IsDownloadsRibbonSelected => string.Equals(SelectedRibbonTab, "Downloads", StringComparison.OrdinalIgnoreCase);
    public bool IsMediaRibbonSelected => string.Equals(SelectedRibbonTab, "Media", StringComparison.OrdinalIgnoreCase);
    public bool IsTorrentRibbonSelected => string.Equals(SelectedRibbonTab, "Torrent", StringComparison.OrdinalIgnoreCase);
    public bool IsToolsRibbonSelected => string.Equals(SelectedRibbonTab, "Tools", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The torrent workspace is shown exactly when the Torrent ribbon tab is selected.
    /// </summary>
    public bool IsTorrentWorkspaceActive => IsTorrentRibbonSelected;
    /// <summary>
    /// The segments and technical detail tabs are mutually exclusive. Any tab key other than
    /// Technical selects segments.
    /// </summary>
    public bool IsSegmentsTabSelected => !IsTechnicalTabSelected;
    public bool HasAvailableUpdate => !string.IsNullOrWhiteSpace(AvailableUpdateVersion);
    public bool IsUpdatingOrChecking => IsCheckingUpdate || UpdateDownloadPercent.HasValue;
    public string UpdateButtonText
    {
        get
        {
            // Priority order: an update download in progress wins, then a running check, then a
            // known new version, and otherwise the plain check prompt. For example, with
            // UpdateDownloadPercent at 40 the button shows the percentage even while
            // IsCheckingUpdate is still true.
            if (UpdateDownloadPercent is { } percent)
            {
                return $"Đang cập nhật {percent}%";
            }
            if (IsCheckingUpdate)
            {
                return "Đang kiểm tra...";
            }
            return HasAvailableUpdate
                ? $"Cập nhật v{AvailableUpdateVersion}"
                : "Kiểm tra cập nhật";
        }
    }

    /// <summary>
    /// Views subscribe to these requests to open windows. The add-dialog arguments are URL, file
    /// name, headers and size, where -1 means the size is unknown.
    /// </summary>
    public event Action<string?, string?, IDictionary<string, string>?, long>? RequestOpenAddDialog;
    public event Action<BrowserPageVideoRequest?>? RequestOpenMediaGrabber;
    public event Action<IReadOnlyList<string>?, MediaContainerFormat, bool>? RequestOpenMediaConverter;
    public event Action? RequestOpenQueueScheduler;
    public event Action? RequestOpenSettings;
    /// <summary>
    /// CheckUpdate always raises this with true.
    /// </summary>
    public event Action<bool>? RequestCheckUpdate;
    public event Action<DownloadJobViewModel>? RequestOpenProgressWindow;
    public event Action<DownloadJobViewModel>? RequestDownloadCompletedWindow;
    public event Action<string, string>? RequestTrayBalloon;
    public event Action? RequestShowMainWindow;
    public event Action? RequestExitApplication;

    /// <summary>
    /// Informational version with any text after the first '+' dropped, so a value of the form X+Y
    /// shows as X. It falls back to 1.0.0 when the assembly has no such attribute.
    /// </summary>
    public string AppVersion { get; } = typeof(MainViewModel).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?.Split('+')[0] ?? "1.0.0";

    public string AppVersionBadge => $"v{AppVersion}";
    public string FooterVersionText => $"Synolin Download Manager v{AppVersion}";

    /// <summary>
    /// Returns one of two vector path-data strings chosen by IsDarkTheme. ToggleTheme raises its
    /// change notification.
    /// </summary>
    public string ThemeIconPath => IsDarkTheme
        ? "M12 7c-2.76 0-5 2.24-5 5s2.24 5 5 5 5-2.24 5-5-2.24-5-5-5zM2 13h2c.55 0 1-.45 1-1s-.45-1-1-1H2c-.55 0-1 .45-1 1s.45 1 1 1zm18 0h2c.55 0 1-.45 1-1s-.45-1-1-1h-2c-.55 0-1 .45-1 1s.45 1 1 1zM11 2v2c0 .55.45 1 1 1s1-.45 1-1V2c0-.55-.45-1-1-1s-1 .45-1 1zm0 18v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zM5.99 4.58a.996.996 0 0 0-1.41 0 .996.996 0 0 0 0 1.41l1.06 1.06c.39.39 1.03.39 1.41 0s.39-1.03 0-1.41L5.99 4.58zm12.37 12.37a.996.996 0 0 0-1.41 0 .996.996 0 0 0 0 1.41l1.06 1.06c.39.39 1.03.39 1.41 0s.39-1.03 0-1.41l-1.06-1.06zm1.06-10.96a.996.996 0 0 0 0-1.41.996.996 0 0 0-1.41 0l-1.06 1.06c-.39.39-.39 1.03 0 1.41s1.03.39 1.41 0l1.06-1.06zM7.05 18.36a.996.996 0 0 0 0-1.41.996.996 0 0 0-1.41 0l-1.06 1.06c-.39.39-.39 1.03 0 1.41s1.03.39 1.41 0l1.06-1.06z"
        : "M12.3 2a10 10 0 0 0-.19 14 9.92 9.92 0 0 0 7.9 3.89c.35 0 .69-.02 1.03-.06A10 10 0 1 1 12.3 2z";

    // Đếm số mục theo từng bộ lọc danh mục
    public int AllCount => Jobs.Count;
    /// <summary>
    /// The counts scan Jobs on every read and are not observed automatically, so
    /// RefreshSummaryCounters must be called after any status, category or list change. The active
    /// status set here matches the Downloading filter in FilterPredicate.
    /// </summary>
    public int DownloadingCount => Jobs.Count(j => j.Status is DownloadStatus.Queued or DownloadStatus.Probing or DownloadStatus.Downloading or DownloadStatus.Merging or DownloadStatus.Assembling);
    /// <summary>
    /// Any status other than Completed counts here, including Paused, Failed and Cancelled.
    /// </summary>
    public int UnfinishedCount => Jobs.Count(j => j.Status != DownloadStatus.Completed);
    public int CompletedCount => Jobs.Count(j => j.Status == DownloadStatus.Completed);
    public int CompressedCount => Jobs.Count(j => j.Category == DownloadCategory.Compressed);
    public int ProgramsCount => Jobs.Count(j => j.Category == DownloadCategory.Programs);
    public int VideoCount => Jobs.Count(j => j.Category == DownloadCategory.Video);
    public int MusicCount => Jobs.Count(j => j.Category == DownloadCategory.Music);
    public int DocumentsCount => Jobs.Count(j => j.Category == DownloadCategory.Documents);
    public int GeneralCount => Jobs.Count(j => j.Category == DownloadCategory.General);

    public bool HasSelectedJob => SelectedJob is not null;
    public bool HasAnyJobs => Jobs.Count > 0;
    /// <summary>
    /// Derived from the counters, so it updates only when RefreshSummaryCounters raises it.
    /// </summary>
    public bool HasCompletedJobs => CompletedCount > 0;
    public bool HasActiveDownloads => DownloadingCount > 0;
    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);

    // Tích hợp tổng dung lượng Tải về toàn cục & Tốc độ mạng
    public string TotalSpeedText
    {
        get
        {
            // Only jobs currently in Downloading contribute their speed, and the torrent total is
            // added on top. This text is re-raised on every scheduler tick, every job snapshot and
            // every torrent speed change.
            double total = Jobs.Where(j => j.Status == DownloadStatus.Downloading).Sum(j => j.SpeedBytesPerSec)
                         + Torrent.TotalDownloadSpeedBytesPerSec;
            // A total of zero or less shows a fixed 0 KB/s text instead of going through the
            // formatter.
            return total > 0 ? FormatHelper.FormatSpeed(total) : "0 KB/s";
        }
    }

    /// <summary>
    /// Sums the downloaded bytes of every job regardless of status, completed ones included.
    /// </summary>
    public string TotalDownloadedText => FormatHelper.FormatBytes(Jobs.Sum(j => j.DownloadedBytes));

    // Trạng thái bắt Media
    [ObservableProperty]
    private int _detectedMediaCount;

    // Tích hợp thông tin Localhost Bridge lên giao diện thanh trạng thái
    public string BrowserBridgeStatusText => Coordinator.BrowserServer.IsRunning
        ? $"Trình duyệt: Cổng {Coordinator.BrowserServer.ListeningPort}"
        : "Trình duyệt: Chưa bật";

    // Hiển thị giới hạn băng thông đang áp dụng lên thanh trạng thái
    public string GlobalSpeedLimitBadgeText
    {
        get
        {
            // A limit of zero or less means no limit. ApplySettingsUpdated re-raises this text
            // after settings change.
            long limit = Coordinator.Settings.GlobalSpeedLimitBytesPerSec;
            return limit > 0 ? $"Giới hạn: {FormatHelper.FormatSpeed(limit)}" : "Không giới hạn";
        }
    }

    /// <summary>
    /// Chains to the main constructor with a coordinator created from a null argument. Dispose
    /// later disposes that coordinator too.
    /// </summary>
    public MainViewModel() : this(new DownloadCoordinatorService(null))
    {
    }

    public MainViewModel(DownloadCoordinatorService coordinator)
    {
        // Captures the current thread's dispatcher, and every later BeginInvoke call posts to it.
        _dispatcher = Dispatcher.CurrentDispatcher;
        Coordinator = coordinator;
        // The torrent workspace is created and owned here. It is initialized in InitializeAsync,
        // shut down in ShutdownAsync and disposed in Dispose.
        Torrent = new TorrentWorkspaceViewModel(null);
        // Forwards torrent status messages and speed changes, so the shared status line and total
        // speed include torrent activity.
        Torrent.StatusMessageChanged += message => StatusMessage = message;
        Torrent.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(TorrentWorkspaceViewModel.TotalDownloadSpeedBytesPerSec))
            {
                OnPropertyChanged(nameof(TotalSpeedText));
            }
        };
        // Filtering is set on the default view, which is shared by every binding to Jobs, so all
        // of them see the same filter.
        FilteredJobs = CollectionViewSource.GetDefaultView(Jobs);
        FilteredJobs.Filter = FilterPredicate;

        // These handlers are detached again in Dispose. Each one posts its work to the dispatcher
        // before touching Jobs.
        Coordinator.BrowserServer.DownloadRequested += OnBrowserDownloadRequested;
        Coordinator.BrowserServer.MediaStreamDetected += OnMediaStreamDetected;
        Coordinator.BrowserServer.MediaStreamsCleared += OnMediaStreamsCleared;
        Coordinator.BrowserServer.PageVideoGrabRequested += OnPageVideoGrabRequested;
        Coordinator.BrowserServer.ShowMainWindowRequested += OnShowMainWindowRequested;

        // Created stopped: a DispatcherTimer ticks only after Start, which InitializeAsync calls
        // once jobs are loaded.
        _schedulerTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _schedulerTimer.Tick += (_, _) => OnSchedulerTick();
    }

    public async Task InitializeAsync()
    {
        // Loads saved settings and jobs. It must finish first because the theme and the job list
        // come from its result.
        var saved = await Coordinator.InitializeAsync();

        IsDarkTheme = saved.Settings.IsDarkTheme;
        ThemeService.Apply(IsDarkTheme ? ThemeKey.Dark : ThemeKey.Light, false);
        // Clears first, so a second call rebuilds the list instead of appending duplicates.
        Jobs.Clear();
        foreach (var job in saved.Jobs.OrderByDescending(j => j.CreatedAtUtc))
        {
            Jobs.Add(CreateJobViewModel(job));
        }

        // Selects the newest job, or null when nothing was saved.
        SelectedJob = Jobs.FirstOrDefault();
        await Torrent.InitializeAsync();

        RefreshSummaryCounters();
        OnPropertyChanged(nameof(BrowserBridgeStatusText));
        OnPropertyChanged(nameof(GlobalSpeedLimitBadgeText));

        // Started last, so the first schedule evaluation sees the loaded jobs and torrent state.
        _schedulerTimer.Start();
    }

    [ObservableProperty]
    private string _selectedRibbonTab = "Downloads";

    [ObservableProperty]
    private DownloadJobViewModel? _selectedJob;

    [ObservableProperty]
    private string _selectedFilterKey = "All";

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isDarkTheme = true;

    [ObservableProperty]
    private string _statusMessage = "Sẵn sàng";

    [ObservableProperty]
    private bool _isTechnicalTabSelected;

    [ObservableProperty]
    private bool _isCheckingUpdate;

    [ObservableProperty]
    private string? _availableUpdateVersion;

    [ObservableProperty]
    private int? _updateDownloadPercent;

    partial void OnSelectedJobChanged(DownloadJobViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedJob));
    }

    partial void OnSelectedRibbonTabChanged(string value)
    {
        // The tab flags are computed, so each needs its own notification.
        OnPropertyChanged(nameof(IsDownloadsRibbonSelected));
        OnPropertyChanged(nameof(IsMediaRibbonSelected));
        OnPropertyChanged(nameof(IsTorrentRibbonSelected));
        OnPropertyChanged(nameof(IsToolsRibbonSelected));
        OnPropertyChanged(nameof(IsTorrentWorkspaceActive));
    }

    [RelayCommand]
    private void SelectRibbonTab(string tabKey) => SelectedRibbonTab = tabKey;

    partial void OnSelectedFilterKeyChanged(string value)
    {
        // Changing the filter re-runs FilterPredicate over every job.
        FilteredJobs.Refresh();
    }

    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasSearchText));
        // The search term is shared with the torrent workspace, so both lists filter by the same
        // text.
        Torrent.SearchText = value;
        FilteredJobs.Refresh();
    }

    partial void OnIsTechnicalTabSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSegmentsTabSelected));
    }

    partial void OnIsCheckingUpdateChanged(bool value)
    {
        // The update button text depends on three properties, so each of their change hooks
        // re-raises it.
        OnPropertyChanged(nameof(IsUpdatingOrChecking));
        OnPropertyChanged(nameof(UpdateButtonText));
    }

    partial void OnAvailableUpdateVersionChanged(string? value)
    {
        OnPropertyChanged(nameof(HasAvailableUpdate));
        OnPropertyChanged(nameof(UpdateButtonText));
    }

    partial void OnUpdateDownloadPercentChanged(int? value)
    {
        OnPropertyChanged(nameof(IsUpdatingOrChecking));
        OnPropertyChanged(nameof(UpdateButtonText));
    }

    [RelayCommand]
    private void CheckUpdate() => RequestCheckUpdate?.Invoke(true);

    [RelayCommand]
    private void SelectDetailTab(string tabKey)
    {
        // Any key other than Technical, including null, selects the segments tab.
        IsTechnicalTabSelected = string.Equals(tabKey, "Technical", StringComparison.OrdinalIgnoreCase);
    }

    // Điều khiển sidebar
    [RelayCommand]
    private void SetFilter(string filterKey)
    {
        SelectedFilterKey = filterKey;
    }

    [RelayCommand]
    private void AddDownload()
    {
        // Opens an empty add dialog, with -1 marking the size as unknown.
        RequestOpenAddDialog?.Invoke(null, null, null, -1);
    }

    [RelayCommand]
    private void OpenMediaGrabber() => RequestOpenMediaGrabber?.Invoke(null);

    /// <summary>
    /// Passes no files and false for the flag. The per-job conversion callback in
    /// CreateJobViewModel passes the job's file and true instead.
    /// </summary>
    [RelayCommand]
    private void OpenMediaConverter() => RequestOpenMediaConverter?.Invoke(null, MediaContainerFormat.Mp4, false);

    [RelayCommand]
    private void OpenQueueScheduler() => RequestOpenQueueScheduler?.Invoke();

    [RelayCommand]
    private void OpenSettings() => RequestOpenSettings?.Invoke();

    [RelayCommand]
    private void ResumeSelected()
    {
        // Does nothing when no job is selected.
        if (SelectedJob is not null)
        {
            SelectedJob.StartOrResumeCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void PauseSelected()
    {
        if (SelectedJob is not null)
        {
            SelectedJob.PauseCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (SelectedJob is not null)
        {
            DeleteJob(SelectedJob);
        }
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    [RelayCommand]
    private void DeleteCompleted()
    {
        // Takes a snapshot with ToList so Jobs can be modified inside the loop. Unlike DeleteJob,
        // no pause is issued before the artifacts are deleted.
        var completedViews = Jobs.Where(j => j.Status == DownloadStatus.Completed).ToList();
        if (completedViews.Count == 0) return;

        foreach (var vm in completedViews)
        {
            Jobs.Remove(vm);
            Coordinator.DeleteJobArtifacts(vm.Model);
            if (SelectedJob == vm) SelectedJob = null;
        }

        // Falls back to the newest remaining job only if the selection was among the removed ones.
        SelectedJob ??= Jobs.FirstOrDefault();
        RefreshSummaryCounters();
        StatusMessage = $"Đã dọn {completedViews.Count} mục đã hoàn tất.";
        _ = SaveStateQuietAsync();
    }

    [RelayCommand]
    private void DeleteAll()
    {
        if (Jobs.Count == 0) return;
        // Pauses everything first. Artifacts are then deleted from a snapshot array, because Jobs
        // is cleared afterwards.
        Coordinator.PauseAll();

        foreach (var vm in Jobs.ToArray())
        {
            Coordinator.DeleteJobArtifacts(vm.Model);
        }

        Jobs.Clear();
        SelectedJob = null;
        RefreshSummaryCounters();
        StatusMessage = "Đã xóa tất cả lượt tải.";
        _ = SaveStateQuietAsync();
    }

    [RelayCommand]
    private void OpenDefaultFolder()
    {
        if (SelectedJob is not null)
        {
            // With a selection, opens that job's containing folder; otherwise opens the default
            // save directory from settings.
            DownloadCoordinatorService.OpenContainingFolder(SelectedJob.Model);
        }
        else
        {
            DownloadCoordinatorService.OpenDirectory(Coordinator.Settings.DefaultSaveDirectory);
        }
    }

    [RelayCommand]
    private void StartAll()
    {
        // Every queue is marked running, and Paused or Failed jobs go back to Queued, while
        // Cancelled and Completed jobs are left alone. PumpQueues then decides which ones actually
        // start.
        foreach (var q in Coordinator.Queues) q.IsRunning = true;
        foreach (var pending in Jobs.Where(j => j.Status is DownloadStatus.Paused or DownloadStatus.Failed))
        {
            pending.Model.Status = DownloadStatus.Queued;
            pending.NotifyAllDisplayProperties();
        }

        PumpQueues();
        StatusMessage = "Đã kích hoạt toàn bộ hàng đợi.";
    }

    [RelayCommand]
    private void PauseAll()
    {
        // Unlike StartAll, no job status is set here. Queues are marked stopped and the pausing
        // itself is left to the coordinator.
        foreach (var q in Coordinator.Queues) q.IsRunning = false;
        Coordinator.PauseAll();
        StatusMessage = "Đã tạm dừng toàn bộ lượt tải.";
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        IsDarkTheme = !IsDarkTheme;
        // The theme flag is stored in settings and saved, so InitializeAsync restores it on the
        // next start.
        Coordinator.Settings.IsDarkTheme = IsDarkTheme;
        ThemeService.Apply(IsDarkTheme ? ThemeKey.Dark : ThemeKey.Light, false);
        // Re-raises notifications on every job and segment so their bindings re-read values after
        // the theme resources change.
        foreach (var job in Jobs)
        {
            job.NotifyAllDisplayProperties();
            foreach (var segment in job.Segments)
            {
                segment.RefreshStatusBinding();
            }
        }
        OnPropertyChanged(nameof(ThemeIconPath));
        _ = SaveStateQuietAsync();
    }

    [RelayCommand]
    private async Task VerifySelectedChecksumAsync()
    {
        var vm = SelectedJob;
        // Silently does nothing unless a completed job is selected and its target file exists.
        if (vm is null || !vm.IsCompleted || !Coordinator.TargetFileExists(vm.Model))
        {
            return;
        }

        StatusMessage = $"Đang tính {vm.Model.ChecksumAlgorithm} cho {vm.FileName}...";
        try
        {
            // The returned hash is shown in the status line, and state is saved only on success.
            // Any exception becomes a status message instead.
            var hash = await Coordinator.VerifyJobChecksumAsync(vm.Model);
            vm.NotifyAllDisplayProperties();
            StatusMessage = $"{vm.Model.ChecksumAlgorithm}: {hash}";
            await SaveStateQuietAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Lỗi kiểm tra mã băm: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveSelectedJobTechnicalAsync()
    {
        var vm = SelectedJob;
        if (vm is null)
        {
            return;
        }

        // Persists whatever the model currently holds; nothing is validated here.
        vm.NotifyAllDisplayProperties();
        if (await SaveStateQuietAsync())
        {
            StatusMessage = $"Đã lưu mã băm và HTTP header cho {vm.FileName}.";
        }
    }

    public void EnqueueJobs(IReadOnlyList<DownloadJob> newJobs, bool startImmediately, bool allowProgressWindow = true)
    {
        if (newJobs.Count == 0)
        {
            return;
        }

        DownloadJobViewModel? newestAdded = null;
        // Inserts in reverse so the batch keeps its input order at the top. For input [A, B, C],
        // C, then B, then A go to index 0, leaving A, B, C above the older jobs, and A becomes the
        // selection.
        for (var i = newJobs.Count - 1; i >= 0; i--)
        {
            var job = newJobs[i];
            var vm = CreateJobViewModel(job);
            Jobs.Insert(0, vm);
            if (i == 0)
            {
                newestAdded = vm;
            }
        }

        if (newestAdded is not null)
        {
            SelectedJob = newestAdded;
        }

        RefreshSummaryCounters();

        if (startImmediately)
        {
            // Only jobs that are not already running are switched to Queued. PumpQueues then
            // starts as many as the coordinator allows.
            foreach (var job in newJobs)
            {
                if (!Coordinator.IsJobRunning(job.Id))
                {
                    job.Status = DownloadStatus.Queued;
                    var vm = Jobs.FirstOrDefault(j => j.Id == job.Id);
                    vm?.NotifyAllDisplayProperties();
                }
            }

            PumpQueues();
            // The progress window opens only for a single new job and only if the setting asks for
            // it, so a batch never opens one.
            if (allowProgressWindow && newestAdded is not null && Coordinator.Settings.AutoOpenProgressWindow && newJobs.Count == 1)
            {
                RequestOpenProgressWindow?.Invoke(newestAdded);
            }
        }

        // Saved even when nothing was started, so jobs that were added but left idle are
        // persisted.
        _ = SaveStateQuietAsync();
    }

    public void StartOrQueueJob(DownloadJob job)
    {
        var vm = Jobs.FirstOrDefault(j => j.Id == job.Id);
        if (vm is null) return;
        // Ignored if the job is not in the list or is already running, so repeated resume requests
        // do not start it twice.
        if (Coordinator.IsJobRunning(job.Id)) return;

        job.Status = DownloadStatus.Queued;
        vm.NotifyAllDisplayProperties();
        PumpQueues();
    }

    public void ApplySettingsUpdated()
    {
        // Re-applies the limit from settings through the coordinator, then refreshes the badge.
        Coordinator.UpdateGlobalSpeedLimit(Coordinator.Settings.GlobalSpeedLimitBytesPerSec);
        OnPropertyChanged(nameof(GlobalSpeedLimitBadgeText));
        _ = SaveStateQuietAsync();
    }

    public void ApplyQueuesUpdated()
    {
        // Queue settings may now allow more jobs, so queues are pumped before saving.
        PumpQueues();
        _ = SaveStateQuietAsync();
    }

    public void DeleteJob(DownloadJobViewModel vm)
    {
        // Pauses before removing, so the job is stopped before its artifacts are deleted. The
        // selection moves to the newest remaining job.
        Coordinator.PauseJob(vm.Id);
        Jobs.Remove(vm);
        if (SelectedJob == vm)
        {
            SelectedJob = Jobs.FirstOrDefault();
        }

        Coordinator.DeleteJobArtifacts(vm.Model);
        RefreshSummaryCounters();
        _ = SaveStateQuietAsync();
    }

    public async Task ShutdownAsync()
    {
        // The flag is set first, so a finish callback arriving during the awaits cannot launch
        // another job through PumpQueues. Unlike the quiet save, a failed save here propagates to
        // the caller.
        _isShuttingDown = true;
        _schedulerTimer.Stop();
        Coordinator.PauseAll();
        await Coordinator.SaveStateAsync(Jobs.Select(j => j.Model));
        await Torrent.ShutdownAsync();
    }

    public Task PrepareForUpdateExitAsync() => ShutdownAsync();

    public Task PersistSettingsAsync() => SaveStateQuietAsync();

    public void TriggerExitApplication() => RequestExitApplication?.Invoke();

    public void NotifyTrayMessage(string title, string message) => RequestTrayBalloon?.Invoke(title, message);

    private DownloadJobViewModel CreateJobViewModel(DownloadJob job)
    {
        // Each callback routes the job's own actions back into this view model or the coordinator.
        // DeleteJob, the link refresh and the preview are shared with the main window logic.
        var vm = new DownloadJobViewModel(
            job,
            v => StartOrQueueJob(v.Model),
            v => Coordinator.PauseJob(v.Id),
            v => RequestOpenProgressWindow?.Invoke(v),
            v => DownloadCoordinatorService.OpenContainingFolder(v.Model),
            v => DownloadCoordinatorService.OpenFile(v.Model),
            DeleteJob,
            Coordinator.TargetFileExists,
            (v, format) => RequestOpenMediaConverter?.Invoke([v.TargetFilePath], format, true),
            RefreshExpiredJobLink,
            PreviewJobMedia);

        // Requests a thumbnail right away using the ffmpeg path reported by the yt-dlp service.
        // LaunchJobExecution asks again when the job completes.
        vm.EnsureThumbnailLoaded(Coordinator.YtDlpService.FindFfmpegPath());
        return vm;
    }

    private void PumpQueues()
    {
        // No new launches once shutdown has begun.
        if (_isShuttingDown) return;
        // Jobs is newest first, so reversing hands the coordinator the oldest job first. Each job
        // the coordinator picks is matched back to its view model by id.
        var orderedModels = Jobs.Reverse().Select(j => j.Model);
        foreach (var job in Coordinator.SelectNextJobsToStart(orderedModels))
        {
            var vm = Jobs.FirstOrDefault(j => j.Id == job.Id);
            if (vm is not null)
            {
                LaunchJobExecution(vm);
            }
        }
    }

    private void LaunchJobExecution(DownloadJobViewModel vm)
    {
        // The returned task is not awaited. Progress and completion arrive only through the two
        // callbacks, which are posted to the dispatcher before they touch view state.
        Coordinator.RunJobAsync(
            vm.Model,
            snapshot => _dispatcher.BeginInvoke(() =>
            {
                vm.ApplySnapshot(snapshot);
                // Each snapshot also refreshes counters and the filtered view, since the job's
                // status may have changed.
                RefreshSummaryCounters();
            }),
            finishedJob => _dispatcher.BeginInvoke(() =>
            {
                vm.NotifyAllDisplayProperties();
                RefreshSummaryCounters();

                if (finishedJob.Status == DownloadStatus.Completed)
                {
                    // A finished .torrent file is handed to the torrent workspace and the Torrent
                    // tab is selected, instead of the usual completion balloon and window.
                    if (finishedJob.TargetFilePath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(finishedJob.TargetFilePath))
                    {
                        SelectedRibbonTab = "Torrent";
                        StatusMessage = $"Đã tải tệp .torrent: {finishedJob.FileName}";
                        _ = Torrent.AddTorrentAsync(finishedJob.TargetFilePath, Coordinator.Settings.DefaultSaveDirectory, false, true);
                    }
                    else
                    {
                        vm.EnsureThumbnailLoaded(Coordinator.YtDlpService.FindFfmpegPath());
                        StatusMessage = $"Hoàn tất: {finishedJob.FileName}";
                        RequestTrayBalloon?.Invoke("Tải xuống hoàn tất", finishedJob.FileName);
                        RequestDownloadCompletedWindow?.Invoke(vm);
                    }

                    // After each completion the coordinator reports whether this job's queue has a
                    // post action to run now. Exit is raised as an event, and shutdown is
                    // scheduled through the coordinator.
                    if (Coordinator.ShouldRunQueuePostAction(finishedJob.QueueId, Jobs.Select(j => j.Model), out var postAction))
                    {
                        if (postAction == PostQueueAction.ExitApp)
                        {
                            RequestExitApplication?.Invoke();
                        }
                        else if(postAction == PostQueueAction.ShutdownPc) DownloadCoordinatorService.ScheduleSystemShutdown();
                    }
                }
                else if (finishedJob.Status == DownloadStatus.Failed)
                {
                    // A failure only updates the status line, with no balloon or window.
                    StatusMessage = $"Lỗi ({finishedJob.FileName}): {finishedJob.ErrorMessage}";
                }

                // Pumped after every finish, whatever the status, so a freed slot can go to the
                // next queued job.
                PumpQueues();
                _ = SaveStateQuietAsync();
            }));
    }

    private void OnSchedulerTick()
    {
        // Schedules are checked against local time on every tick. Jobs are re-notified, queues
        // pumped and state saved only when the evaluation reports a change.
        var (hasChanges, scheduleMsg) = Coordinator.EvaluateSchedules(Jobs.Select(j => j.Model), DateTime.Now);
        if (hasChanges)
        {
            foreach (var vm in Jobs) vm.NotifyAllDisplayProperties();
            if (!string.IsNullOrWhiteSpace(scheduleMsg)) StatusMessage = scheduleMsg;
            PumpQueues();
            _ = SaveStateQuietAsync();
        }

        // Raised on every tick so the speed total stays current even between snapshots.
        OnPropertyChanged(nameof(TotalSpeedText));
    }

    private void PreviewJobMedia(DownloadJobViewModel vm)
    {
        // Only the message from the preview call is used, and a blank message leaves the status
        // line unchanged.
        var (_, message) = DownloadCoordinatorService.PreviewMedia(vm.Model);
        if (!string.IsNullOrWhiteSpace(message))
        {
            StatusMessage = message;
        }
    }

    private void RefreshExpiredJobLink(DownloadJobViewModel vm)
    {
        // A yt-dlp job with no separate page referer is simply requeued with its error cleared.
        // Any other job has its page opened in the browser and then waits for the next captured
        // link.
        if (vm.Model.IsYtDlpManaged && (string.IsNullOrWhiteSpace(vm.Model.PageReferer) || string.Equals(vm.Model.PageReferer, vm.Model.Url, StringComparison.OrdinalIgnoreCase)))
        {
            vm.Model.ErrorMessage = null;
            vm.NotifyAllDisplayProperties();
            StartOrQueueJob(vm.Model);
            StatusMessage = $"Đang thử làm mới liên kết video: {vm.FileName}";
            return;
        }

        // Prefers the referer page over the download URL, so a job with both opens the referer
        // page.
        var pageUrl = !string.IsNullOrWhiteSpace(vm.Model.PageReferer) ? vm.Model.PageReferer : vm.Model.Url;
        // Remembered so the next browser event is applied to this job. There is no timeout, only
        // the status check in ConsumeRefreshTargetJob.
        _awaitingRefreshJobId = vm.Id;
        DownloadCoordinatorService.OpenUrlInBrowser(pageUrl);
        StatusMessage = $"Đã mở trang gốc để bắt lại liên kết mới cho: {vm.FileName}";
    }

    private DownloadJobViewModel? ConsumeRefreshTargetJob()
    {
        // The id is not cleared when a job is returned; ApplyRefreshedLinkAndResume clears it. If
        // the job was deleted or has left the waiting states, the id is dropped and null is
        // returned.
        if (_awaitingRefreshJobId is not { } targetId)
        {
            return null;
        }

        var target = Jobs.FirstOrDefault(j => j.Id == targetId);
        if (target is not null && target.Status is DownloadStatus.Paused or DownloadStatus.Failed or DownloadStatus.Canceled)
        {
            return target;
        }

        _awaitingRefreshJobId = null;
        return null;
    }

    private void ApplyRefreshedLinkAndResume(DownloadJobViewModel target, string newUrl, string? referer, string? cookies, string? userAgent, IDictionary<string, string>? extraHeaders = null)
    {
        _awaitingRefreshJobId = null;
        // Replaces the URL and merges headers. Only non-blank values overwrite, so an existing
        // Cookie header survives a refresh that brings none.
        target.Model.Url = newUrl;
        if (!string.IsNullOrWhiteSpace(referer))
        {
            target.Model.PageReferer = referer;
            // The referer is stored both as the page referer and as a request header.
            target.Model.CustomHeaders["Referer"] = referer;
        }

        if (!string.IsNullOrWhiteSpace(cookies))
        {
            target.Model.CustomHeaders["Cookie"] = cookies;
        }

        if (!string.IsNullOrWhiteSpace(userAgent))
        {
            target.Model.CustomHeaders["User-Agent"] = userAgent;
        }

        if (extraHeaders is not null)
        {
            foreach (var header in extraHeaders)
            {
                if (!string.IsNullOrWhiteSpace(header.Value))
                {
                    target.Model.CustomHeaders[header.Key] = header.Value;
                }
            }
        }

        // The error is cleared before requeueing so the job no longer shows the old failure.
        target.Model.ErrorMessage = null;
        target.NotifyAllDisplayProperties();
        StartOrQueueJob(target.Model);
        StatusMessage = $"Đã cập nhật liên kết mới và tiếp tục tải: {target.FileName}";
    }

    private void OnBrowserDownloadRequested(BrowserDownloadRequest request)
    {
        _dispatcher.BeginInvoke(() =>
        {
            // Magnet links, and torrent files that a second launch forwards, go straight to the
            // torrent workspace under the default save directory and skip all job matching.
            if (request.Url.StartsWith("magnet:?xt=urn:", StringComparison.OrdinalIgnoreCase)
                || (request.Url.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(request.Url)))
            {
                SelectedRibbonTab = "Torrent";
                StatusMessage = "Đã nhận liên kết Magnet vào mục Torrent.";
                _ = Torrent.AddTorrentAsync(request.Url, Coordinator.Settings.DefaultSaveDirectory, false, true);
                return;
            }

            // A pending refresh wins. Otherwise a paused or failed job that looks like the same
            // file takes the new link, and only when neither matches is a new job considered.
            var refreshTarget = ConsumeRefreshTargetJob() ?? FindMatchingIncompleteJob(request.FileName, request.FileSize);
            if (refreshTarget is not null)
            {
                ApplyRefreshedLinkAndResume(refreshTarget, request.Url, request.Referer, request.Cookies, request.UserAgent);
                return;
            }

            // Either the global setting or the request itself can force an automatic start.
            // Otherwise the add dialog opens with the captured headers.
            if (Coordinator.Settings.AutoStartBrowserDownloads || request.AutoStart)
            {
                // The duplicate check uses the URL and file extension with no format selector, and
                // a match only selects the existing job.
                var duplicate = DuplicateDownloadDetector.FindActiveOrRecentDuplicate(
                    Jobs.Select(j => j.Model),
                    request.Url,
                    Path.GetExtension(request.FileName),
                    null,
                    DateTime.UtcNow);
                if (duplicate is not null)
                {
                    var existingVm = Jobs.FirstOrDefault(j => j.Id == duplicate.Id);
                    if (existingVm is not null)
                    {
                        SelectedJob = existingVm;
                    }
                    StatusMessage = $"Đang tải sẵn trong danh sách: {duplicate.FileName}";
                    return;
                }

                var job = Coordinator.CreateJobFromBrowserRequest(request, Jobs.Select(j => j.Model));
                EnqueueJobs([job], startImmediately: true, allowProgressWindow: true);
            }
            else
            {
                // Keys are case-insensitive, so each header name is stored once regardless of
                // casing.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(request.Referer))
                {
                    headers["Referer"] = request.Referer!;
                }

                if (!string.IsNullOrWhiteSpace(request.Cookies))
                {
                    headers["Cookie"] = request.Cookies!;
                }

                if (!string.IsNullOrWhiteSpace(request.UserAgent))
                {
                    headers["User-Agent"] = request.UserAgent!;
                }

                // A size of zero or less is passed as -1, the dialog's marker for an unknown size.
                RequestOpenAddDialog?.Invoke(
                    request.Url, 
                    request.FileName, 
                    headers,
                    request.FileSize > 0 ? request.FileSize : -1);
            }
        });
    }

    private DownloadJobViewModel? FindMatchingIncompleteJob(string fileName, long fileSize)
    {
        // Matches only paused, failed or cancelled jobs that already have bytes, either by
        // sanitized file name or by equal total size with a matching extension. For example, a
        // request for other.mkv of 1000 bytes matches a paused movie.mkv with TotalBytes 1000,
        // while a paused movie.zip of that size does not. With no usable name, size alone decides,
        // and Jobs is scanned newest first.
        var cleanName = !string.IsNullOrWhiteSpace(fileName) ? FileCategoryResolver.SanitizeFileName(fileName) : null;
        var ext = !string.IsNullOrWhiteSpace(cleanName) ? Path.GetExtension(cleanName) : null;

        return Jobs.FirstOrDefault(vm =>
            vm.Status is DownloadStatus.Paused or DownloadStatus.Failed or DownloadStatus.Canceled &&
            vm.DownloadedBytes > 0 &&
            ((!string.IsNullOrWhiteSpace(cleanName) && string.Equals(vm.FileName, cleanName, StringComparison.OrdinalIgnoreCase)) ||
             (fileSize > 0 && vm.TotalBytes == fileSize && (string.IsNullOrWhiteSpace(ext) || string.Equals(Path.GetExtension(vm.FileName), ext, StringComparison.OrdinalIgnoreCase)))));
    }

    private void OnMediaStreamDetected(MediaStreamCandidate candidate)
    {
        _dispatcher.BeginInvoke(() =>
        {
            // The count is re-read from the bridge instead of incremented, so it stays correct
            // when streams are cleared between events.
            DetectedMediaCount = Coordinator.BrowserServer.DetectedStreams.Count;

            var refreshTarget = ConsumeRefreshTargetJob();
            // Only streams with video or audio that are not flagged as ads or previews refresh a
            // job. Otherwise the pending refresh stays set for a later stream.
            if (refreshTarget is not null && (candidate.HasVideo || candidate.HasAudio) && !HtmlExtractionAnalyzer.IsAdOrPreviewUrl(candidate.StreamUrl))
            {
                // The stream-kind flags are copied onto the job before it resumes with the new
                // link.
                refreshTarget.Model.IsHlsStream = candidate.IsHls;
                refreshTarget.Model.IsYtDlpManaged = candidate.IsYtDlpManaged;
                ApplyRefreshedLinkAndResume(refreshTarget, candidate.StreamUrl, candidate.PageUrl, null, null, candidate.Headers);
                return;
            }

            StatusMessage = $"Phát hiện luồng video: {candidate.Title}";
        });
    }

    private void OnMediaStreamsCleared()
    {
        _dispatcher.BeginInvoke(() =>
        {
            DetectedMediaCount = Coordinator.BrowserServer.DetectedStreams.Count;
        });
    }

    private void OnPageVideoGrabRequested(BrowserPageVideoRequest request)
    {
        _dispatcher.BeginInvoke(() =>
        {
            var refreshTarget = ConsumeRefreshTargetJob();
            if (refreshTarget is not null)
            {
                // Picks the first captured URL that is not blank, not a blob: URL and not an ad or
                // preview.
                var directUrl = request.CapturedStreamUrls?
                    .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u) && !u.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && !HtmlExtractionAnalyzer.IsAdOrPreviewUrl(u));

                var canUseDirectVideo = !string.IsNullOrWhiteSpace(directUrl);
                // Pages on dedicated yt-dlp hosts go through yt-dlp even when a direct stream was
                // captured.
                var useDirect = canUseDirectVideo && !IsDedicatedYtDlpHost(request.PageUrl);

                refreshTarget.Model.IsHlsStream = useDirect && directUrl!.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
                // The job becomes yt-dlp managed exactly when the page URL is used.
                refreshTarget.Model.IsYtDlpManaged = !useDirect;

                ApplyRefreshedLinkAndResume(
                    refreshTarget,
                    useDirect ? directUrl! : request.PageUrl,
                    request.Referer,
                    request.Cookies,
                    request.UserAgent);
                return;
            }

            // Only single videos with AutoStart become jobs at once. Playlists and every other
            // request open the media grabber.
            if (request.AutoStart && !request.IsPlaylist)
            {
                var directUrl = request.CapturedStreamUrls?
                    .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u) && !u.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && !HtmlExtractionAnalyzer.IsAdOrPreviewUrl(u));

                var canUseDirectVideo = !string.IsNullOrWhiteSpace(directUrl);
                var useDirect = canUseDirectVideo && !IsDedicatedYtDlpHost(request.PageUrl);
                var targetUrl = useDirect ? directUrl! : request.PageUrl;

                // The format selector takes part in duplicate detection only on the yt-dlp path,
                // where the target URL is the page.
                var duplicate = DuplicateDownloadDetector.FindActiveOrRecentDuplicate(
                    Jobs.Select(j => j.Model),
                    targetUrl,
                    request.Extension,
                    useDirect ? null : request.FormatSelector,
                    DateTime.UtcNow);
                if (duplicate is not null)
                {
                    var existingVm = Jobs.FirstOrDefault(j => j.Id == duplicate.Id);
                    if (existingVm is not null)
                    {
                        SelectedJob = existingVm;
                    }
                    StatusMessage = $"Đang tải sẵn trong danh sách: {duplicate.FileName}";
                    return;
                }

                if (useDirect)
                {
                    var isHls = directUrl!.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
                    // Streams judged to be TS or HLS are saved as ts, with an optional output
                    // format set below; everything else is saved as mp4.
                    var isTsOrHls = MediaRemuxPlanner.IsTsOrHlsUrlOrFileName(directUrl, isHls);
                    var candidate = new MediaStreamCandidate
                    {
                        Title = string.IsNullOrWhiteSpace(request.PageTitle) ? "video" : request.PageTitle.Trim(),
                        PageUrl = request.PageUrl,
                        StreamUrl = directUrl,
                        Extension = isTsOrHls ? "ts" : "mp4",
                        IsHls = isHls,
                        HasVideo = true,
                        HasAudio = true,
                        IsYtDlpManaged = false,
                        ThumbnailUrl = request.ThumbnailUrl
                    };

                    if (!string.IsNullOrWhiteSpace(request.Referer))
                    {
                        candidate.Headers["Referer"] = request.Referer!;
                    }

                    if (!string.IsNullOrWhiteSpace(request.Cookies))
                    {
                        candidate.Headers["Cookie"] = request.Cookies!;
                    }

                    if (!string.IsNullOrWhiteSpace(request.UserAgent))
                    {
                        candidate.Headers["User-Agent"] = request.UserAgent!;
                    }

                    var saveDir = Coordinator.Settings.ResolveSaveDirectory(DownloadCategory.Video);
                    var job = Coordinator.CreateJobFromMediaCandidate(candidate, saveDir, Jobs.Select(j => j.Model));
                    // The output format follows the extension the request asked for, and other
                    // extensions leave the job's default.
                    if (isTsOrHls)
                    {
                        if (string.Equals(request.Extension, "mp4", StringComparison.OrdinalIgnoreCase))
                        {
                            job.TargetTsOutputFormat = HlsOutputFormat.Mp4;
                        }
                        else if (string.Equals(request.Extension, "mkv", StringComparison.OrdinalIgnoreCase))
                        {
                            job.TargetTsOutputFormat = HlsOutputFormat.Mkv;
                        }
                    }

                    StatusMessage = $"Đang tải luồng trực tiếp: {job.FileName}";
                    EnqueueJobs([job], startImmediately: true, allowProgressWindow: true);
                }
                else
                {
                    // On the yt-dlp path the job is built from the whole request.
                    var job = Coordinator.CreateDirectYtDlpJob(request, Jobs.Select(j => j.Model));
                    StatusMessage = $"Đang tải video: {job.FileName}";
                    EnqueueJobs([job], startImmediately: true, allowProgressWindow: true);
                }
            }
            else
            {
                // The title falls back to the page URL when it is missing.
                StatusMessage = request.IsPlaylist ? $"Đang mở phân tích album / playlist: {request.PageTitle ?? request.PageUrl}" : $"Đang mở phân tích video: {request.PageTitle ?? request.PageUrl}";
                RequestOpenMediaGrabber?.Invoke(request);
            }
        });
    }

    private static bool IsDedicatedYtDlpHost(string pageUrl)
    {
        // A relative or unparseable URL is not treated as a dedicated host.
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // These are substring checks, so subdomains of the listed sites match as well.
        var host = uri.Host.ToLowerInvariant();
        return host.Contains("youtube.com") ||
               host.Contains("youtu.be") ||
               host.Contains("tiktok.com") ||
               host.Contains("facebook.com");
    }

    private void OnShowMainWindowRequested()
    {
        // Posted to the dispatcher because bridge events may come from another thread.
        _dispatcher.BeginInvoke(() => RequestShowMainWindow?.Invoke());
    }

    private bool FilterPredicate(object obj)
    {
        // Items that are not job view models are hidden.
        if (obj is not DownloadJobViewModel vm) return false;

        // Unknown filter keys fall through to the All case.
        var matchesFilter = SelectedFilterKey switch
        {
            "Downloading" => vm.Status is DownloadStatus.Queued or DownloadStatus.Probing or DownloadStatus.Downloading or DownloadStatus.Merging or DownloadStatus.Assembling,
            "Unfinished" => vm.Status != DownloadStatus.Completed,
            "Completed" => vm.Status == DownloadStatus.Completed,
            "Compressed" => vm.Category == DownloadCategory.Compressed,
            "Programs" => vm.Category == DownloadCategory.Programs,
            "Video" => vm.Category == DownloadCategory.Video,
            "Music" => vm.Category == DownloadCategory.Music,
            "Documents" => vm.Category == DownloadCategory.Documents,
            "General" => vm.Category == DownloadCategory.General,
            _ => true // "All"
        };

        if (!matchesFilter) return false;

        if (string.IsNullOrWhiteSpace(SearchText)) return true;

        // The search term is trimmed and matched case-insensitively against the file name or the
        // URL.
        var term = SearchText.Trim();
        return vm.FileName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
               vm.Url.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshSummaryCounters()
    {
        // The counters are computed, so each one needs an explicit notification. The view is
        // refreshed too, since status changes move jobs between filters.
        OnPropertyChanged(nameof(AllCount));
        OnPropertyChanged(nameof(DownloadingCount));
        OnPropertyChanged(nameof(UnfinishedCount));
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(CompressedCount));
        OnPropertyChanged(nameof(ProgramsCount));
        OnPropertyChanged(nameof(VideoCount));
        OnPropertyChanged(nameof(MusicCount));
        OnPropertyChanged(nameof(DocumentsCount));
        OnPropertyChanged(nameof(GeneralCount));
        OnPropertyChanged(nameof(TotalSpeedText));
        OnPropertyChanged(nameof(TotalDownloadedText));
        OnPropertyChanged(nameof(HasAnyJobs));
        OnPropertyChanged(nameof(HasCompletedJobs));
        OnPropertyChanged(nameof(HasActiveDownloads));
        FilteredJobs.Refresh();
    }

    private async Task<bool> SaveStateQuietAsync()
    {
        try
        {
            // Fire-and-forget callers discard this task, so exceptions are caught here and shown in
            // the status line. Each save writes the full job list, so a later successful save
            // covers a failed one.
            await Coordinator.SaveStateAsync(Jobs.Select(j => j.Model));
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Lỗi lưu dữ liệu: " + ex.Message;
            return false;
        }
    }

    public void Dispose()
    {
        // Stops the timer, detaches every bridge handler, then disposes the torrent workspace and
        // the coordinator, including a coordinator passed in by the caller.
        _schedulerTimer.Stop();
        Coordinator.BrowserServer.DownloadRequested -= OnBrowserDownloadRequested;
        Coordinator.BrowserServer.MediaStreamDetected -= OnMediaStreamDetected;
        Coordinator.BrowserServer.MediaStreamsCleared -= OnMediaStreamsCleared;
        Coordinator.BrowserServer.PageVideoGrabRequested -= OnPageVideoGrabRequested;
        Coordinator.BrowserServer.ShowMainWindowRequested -= OnShowMainWindowRequested;
        Torrent.Dispose();
        Coordinator.Dispose();
    }
}
