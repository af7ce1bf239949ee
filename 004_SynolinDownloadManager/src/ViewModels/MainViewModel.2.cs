using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Infrastructure.Ipc;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _schedulerTimer;
    private bool _isShuttingDown;
    private Guid? _awaitingRefreshJobId;

    public DownloadCoordinatorService Coordinator { get; }

    public ObservableCollection<DownloadJobViewModel> Jobs { get; } = new();
    public ICollectionView FilteredJobs { get; }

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
    private int _detectedMediaCount;

    [ObservableProperty]
    private bool _isTechnicalTabSelected;

    [ObservableProperty]
    private bool _isCheckingUpdate;

    [ObservableProperty]
    private string? _availableUpdateVersion;

    [ObservableProperty]
    private int? _updateDownloadPercent;

    public string[] ChecksumAlgorithms { get; } = ["SHA-256", "SHA-512", "MD5", "SHA-1"];

    public bool IsSegmentsTabSelected => !IsTechnicalTabSelected;

    public bool HasAvailableUpdate => !string.IsNullOrWhiteSpace(AvailableUpdateVersion);

    public bool IsUpdatingOrChecking => IsCheckingUpdate || UpdateDownloadPercent.HasValue;

    public string UpdateButtonText
    {
        get
        {
            if (UpdateDownloadPercent.HasValue)
            {
                return $"Đang cập nhật {UpdateDownloadPercent.Value}%";
            }
            if (IsCheckingUpdate)
            {
                return "Đang kiểm tra...";
            }
            if (HasAvailableUpdate)
            {
                return $"Cập nhật v{AvailableUpdateVersion}";
            }
            return "Kiểm tra cập nhật";
        }
    }

    [RelayCommand]
    private void CheckUpdate()
    {
        RequestCheckUpdate?.Invoke(true);
    }

    [RelayCommand]
    private void SelectDetailTab(string? tabKey)
    {
        IsTechnicalTabSelected = string.Equals(tabKey, "Technical", StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void SetFilter(string? filterKey)
    {
        SelectedFilterKey = filterKey!;
    }

    public event Action<string?, string?, IDictionary<string, string>?, long>? RequestOpenAddDialog;
    public event Action<BrowserPageVideoRequest?>? RequestOpenMediaGrabber;
    public event Action<IReadOnlyList<string>?, MediaContainerFormat, bool>? RequestOpenMediaConverter;
    public event Action? RequestOpenQueueScheduler;
    public event Action? RequestOpenSettings;
    public event Action<bool>? RequestCheckUpdate;
    public event Action<DownloadJobViewModel>? RequestOpenProgressWindow;
    public event Action<DownloadJobViewModel>? RequestDownloadCompletedWindow;
    public event Action<string, string>? RequestTrayBalloon;
    public event Action? RequestShowMainWindow;
    public event Action? RequestExitApplication;

    /// <summary>
    /// The text after '+' (build metadata) is dropped, so for example "1.2.3+abc" shows as "1.2.3".
    /// When the attribute is missing, the version falls back to "1.0.0".
    /// </summary>
    public string AppVersion { get; } = (typeof(MainViewModel).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion ?? "1.0.0").Split('+')[0];

    public string AppVersionBadge => $"v{AppVersion}";
    public string FooterVersionText => $"Synolin Download Manager v{AppVersion}";

    public string ThemeIconPath => IsDarkTheme 
        ? "M12 7c-2.76 0-5 2.24-5 5s2.24 5 5 5 5-2.24 5-5-2.24-5-5-5zM2 13h2c.55 0 1-.45 1-1s-.45-1-1-1H2c-.55 0-1 .45-1 1s.45 1 1 1zm18 0h2c.55 0 1-.45 1-1s-.45-1-1-1h-2c-.55 0-1 .45-1 1s.45 1 1 1zM11 2v2c0 .55.45 1 1 1s1-.45 1-1V2c0-.55-.45-1-1-1s-1 .45-1 1zm0 18v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zM5.99 4.58a.996.996 0 0 0-1.41 0 .996.996 0 0 0 0 1.41l1.06 1.06c.39.39 1.03.39 1.41 0s.39-1.03 0-1.41L5.99 4.58zm12.37 12.37a.996.996 0 0 0-1.41 0 .996.996 0 0 0 0 1.41l1.06 1.06c.39.39 1.03.39 1.41 0s.39-1.03 0-1.41l-1.06-1.06zm1.06-10.96a.996.996 0 0 0 0-1.41.996.996 0 0 0-1.41 0l-1.06 1.06c-.39.39-.39 1.03 0 1.41s1.03.39 1.41 0l1.06-1.06zM7.05 18.36a.996.996 0 0 0 0-1.41.996.996 0 0 0-1.41 0l-1.06 1.06c-.39.39-.39 1.03 0 1.41s1.03.39 1.41 0l1.06-1.06z"
        : "M12.3 2a10 10 0 0 0-.19 14 9.92 9.92 0 0 0 7.9 3.89c.35 0 .69-.02 1.03-.06A10 10 0 1 1 12.3 2z";

    public int AllCount => Jobs.Count;
    public int DownloadingCount => Jobs.Count(j => j.Status is DownloadStatus.Queued or DownloadStatus.Connecting or DownloadStatus.Downloading
        or DownloadStatus.Joining or DownloadStatus.Remuxing);
    public int UnfinishedCount => Jobs.Count(j => j.Status != DownloadStatus.Completed);
    public int CompletedCount => Jobs.Count(j => j.Status == DownloadStatus.Completed);
    public int CompressedCount => Jobs.Count(j => j.Category == DownloadCategory.CompressedArchives);
    public int ProgramsCount => Jobs.Count(j => j.Category == DownloadCategory.Programs);
    public int VideoCount => Jobs.Count(j => j.Category == DownloadCategory.Video);
    public int MusicCount => Jobs.Count(j => j.Category == DownloadCategory.Music);
    public int DocumentsCount => Jobs.Count(j => j.Category == DownloadCategory.Documents);
    public int GeneralCount => Jobs.Count(j => j.Category == DownloadCategory.General);

    public bool HasSelectedJob => SelectedJob is not null;
    public bool HasAnyJobs => Jobs.Count > 0;
    public bool HasCompletedJobs => CompletedCount > 0;
    public bool HasActiveDownloads => DownloadingCount > 0;
    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);
    public string TotalSpeedText
    {
        get
        {
            // Only jobs in Downloading count toward the total speed, so jobs that are connecting
            // or remuxing add nothing.
            double total = Jobs.Where(j => j.Status == DownloadStatus.Downloading).Sum(j => j.SpeedBytesPerSec);
            return total > 0 ? FormatHelper.FormatSpeed(total) : "0 KB/s";
        }
    }

    public string TotalDownloadedText
    {
        get
        {
            long bytes = Jobs.Sum(j => j.DownloadedBytes);
            return FormatHelper.FormatBytes(bytes);
        }
    }

    public string BrowserBridgeStatusText => Coordinator.BrowserServer.IsRunning
        ? $"Trình duyệt: Cổng {Coordinator.BrowserServer.ListeningPort}"
        : "Trình duyệt: Chưa bật";

    /// <summary>
    /// A limit of zero or less means no limit.
    /// </summary>
    public string GlobalSpeedLimitBadgeText => Coordinator.Settings.GlobalSpeedLimitBytesPerSec <= 0
        ? "Không giới hạn"
        : "Giới hạn: " + FormatHelper.FormatSpeed(Coordinator.Settings.GlobalSpeedLimitBytesPerSec);

    public MainViewModel() : this(new DownloadCoordinatorService(null))
    {
    }

    public MainViewModel(DownloadCoordinatorService coordinator)
    {
        // The dispatcher is captured here, so this constructor must run on the UI thread.
        _dispatcher = Dispatcher.CurrentDispatcher;
        Coordinator = coordinator;
        FilteredJobs = CollectionViewSource.GetDefaultView(Jobs);
        FilteredJobs.Filter = FilterPredicate;
        Coordinator.BrowserServer.DownloadRequested += OnBrowserDownloadRequested;
        Coordinator.BrowserServer.MediaStreamDetected += OnMediaStreamDetected;
        Coordinator.BrowserServer.MediaStreamsCleared += OnMediaStreamsCleared;
        Coordinator.BrowserServer.PageVideoGrabRequested += OnPageVideoGrabRequested;
        Coordinator.BrowserServer.ShowMainWindowRequested += OnShowMainWindowRequested;
        _schedulerTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _schedulerTimer.Tick += (_, _) => OnSchedulerTick();
    }

    public async Task InitializeAsync()
    {
        var state = await Coordinator.InitializeAsync();
        IsDarkTheme = state.Settings.IsDarkTheme;
        Synolin.UI.Services.ThemeService.Apply(IsDarkTheme ? Synolin.UI.Services.ThemeKey.Dark : Synolin.UI.Services.ThemeKey.Light);
        Jobs.Clear();
        foreach (DownloadJob job in state.Jobs.OrderByDescending(j => j.CreatedAtUtc))
        {
            Jobs.Add(CreateJobViewModel(job));
        }
        SelectedJob = Jobs.FirstOrDefault();
        RefreshSummaryCounters();
        OnPropertyChanged(nameof(BrowserBridgeStatusText));
        OnPropertyChanged(nameof(GlobalSpeedLimitBadgeText));
        _schedulerTimer.Start();
    }

    [RelayCommand]
    private void AddDownload()
    {
        RequestOpenAddDialog?.Invoke(null, null, null, -1);
    }

    [RelayCommand]
    private void OpenMediaGrabber()
    {
        RequestOpenMediaGrabber?.Invoke(null);
    }

    [RelayCommand]
    private void OpenMediaConverter()
    {
        RequestOpenMediaConverter?.Invoke(null, MediaContainerFormat.Original, false);
    }

    [RelayCommand]
    private void OpenQueueScheduler()
    {
        RequestOpenQueueScheduler?.Invoke();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        RequestOpenSettings?.Invoke();
    }

    [RelayCommand]
    private void ResumeSelected()
    {
        SelectedJob?.StartOrResumeCommand.Execute(null);
    }

    [RelayCommand]
    private void PauseSelected()
    {
        SelectedJob?.PauseCommand.Execute(null);
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (SelectedJob is not null) DeleteJob(SelectedJob);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    [RelayCommand]
    private void DeleteCompleted()
    {
        // The list is copied first because Jobs is modified inside the loop.
        var completedItems = Jobs.Where(j => j.Status == DownloadStatus.Completed).ToList();
        if (completedItems.Count == 0)
        {
            return;
        }
        foreach (var vm in completedItems)
        {
            Jobs.Remove(vm);
            Coordinator.DeleteJobArtifacts(vm.Model);
            if (SelectedJob == vm)
            {
                SelectedJob = null;
            }
        }
        // When the selected job was removed, the selection falls back to the newest remaining job,
        // or null when the list is empty.
        SelectedJob ??= Jobs.FirstOrDefault();
        RefreshSummaryCounters();
        StatusMessage = $"Đã dọn {completedItems.Count} mục đã hoàn tất.";
        _ = SaveStateQuietAsync();
    }

    [RelayCommand]
    private void DeleteAll()
    {
        if (Jobs.Count == 0)
        {
            return;
        }
        // Running downloads are paused before their files are deleted.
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
        foreach (var q in Coordinator.Queues)
        {
            q.IsRunning = true;
        }
        // Only paused and errored jobs are re-queued. Cancelled and completed jobs are left as
        // they are.
        foreach (var vm in Jobs.Where(j => j.Status is DownloadStatus.Paused or DownloadStatus.Error))
        {
            vm.Model.Status = DownloadStatus.Queued;
            vm.NotifyAllDisplayProperties();
        }
        PumpQueues();
        StatusMessage = "Đã kích hoạt toàn bộ hàng đợi.";
    }

    [RelayCommand]
    private void PauseAll()
    {
        foreach (var q in Coordinator.Queues)
        {
            q.IsRunning = false;
        }
        Coordinator.PauseAll();
        StatusMessage = "Đã tạm dừng toàn bộ lượt tải.";
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        IsDarkTheme = !IsDarkTheme;
        Coordinator.Settings.IsDarkTheme = IsDarkTheme;
        Synolin.UI.Services.ThemeService.Apply(IsDarkTheme ? Synolin.UI.Services.ThemeKey.Dark : Synolin.UI.Services.ThemeKey.Light);

        foreach (var vm in Jobs)
        {
            // A theme switch changes the resources behind the status bindings, so every job and
            // segment is asked to re-read its display properties.
            vm.NotifyAllDisplayProperties();
            foreach (SegmentViewModel child in vm.Segments)
            {
                child.RefreshStatusBinding();
            }
        }
        OnPropertyChanged(nameof(ThemeIconPath));
        _ = SaveStateQuietAsync();
    }

    [RelayCommand]
    private async Task VerifySelectedChecksumAsync()
    {
        DownloadJobViewModel? vm = SelectedJob;
        // A checksum is computed only for a completed job whose target file exists; otherwise the
        // command does nothing.
        if (vm is null || !vm.IsCompleted || !Coordinator.TargetFileExists(vm.Model))
        {
            return;
        }
        StatusMessage = $"Đang tính {vm.Model.ChecksumAlgorithm} cho {vm.FileName}...";
        try
        {
            string hex = await Coordinator.VerifyJobChecksumAsync(vm.Model);
            vm.NotifyAllDisplayProperties();
            StatusMessage = vm.Model.ChecksumAlgorithm + ": " + hex;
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
        DownloadJobViewModel? vm = SelectedJob;
        if (vm is null)
        {
            return;
        }
        vm.NotifyAllDisplayProperties();
        await SaveStateQuietAsync();
        StatusMessage = "Đã lưu mã băm và HTTP header cho " + vm.FileName + ".";
    }

    public void EnqueueJobs(IReadOnlyList<DownloadJob> newJobs, bool startImmediately, bool allowProgressWindow = true)
    {
        if (newJobs.Count == 0)
        {
            return;
        }
        DownloadJobViewModel? firstVm = null;
        // The jobs are inserted at index 0 from last to first so that they keep the caller's order
        // at the top of the list. For [X, Y, Z], Z goes in first, then Y, then X, which leaves [X,
        // Y, Z, ...older]. X, the job at index 0, becomes the selection.
        for (int i = newJobs.Count - 1; i >= 0; i--)
        {
            DownloadJob job = newJobs[i];
            DownloadJobViewModel vm = CreateJobViewModel(job);
            Jobs.Insert(0, vm);
            if (i == 0)
            {
                firstVm = vm;
            }
        }
        if (firstVm is not null)
        {
            SelectedJob = firstVm;
        }
        RefreshSummaryCounters();
        if (startImmediately)
        {
            foreach (DownloadJob job in newJobs)
            {
                // A job the coordinator is already running keeps its current status, so it is not
                // knocked back to Queued.
                if (!Coordinator.IsJobRunning(job.Id))
                {
                    job.Status = DownloadStatus.Queued;
                    DownloadJobViewModel? jobVm = Jobs.FirstOrDefault(j => j.Id == job.Id);
                    jobVm?.NotifyAllDisplayProperties();
                }
            }
            PumpQueues();
            // The progress window opens only when a single job was added, so a batch add does not
            // open one window per job.
            if (allowProgressWindow && firstVm is not null && Coordinator.Settings.AutoOpenProgressWindow && newJobs.Count == 1)
            {
                RequestOpenProgressWindow?.Invoke(firstVm);
            }
        }
        _ = SaveStateQuietAsync();
    }

    public void StartOrQueueJob(DownloadJob job)
    {
        DownloadJobViewModel? vm = Jobs.FirstOrDefault(j => j.Id == job.Id);
        if (vm is null || Coordinator.IsJobRunning(job.Id))
        {
            return;
        }
        job.Status = DownloadStatus.Queued;
        vm.NotifyAllDisplayProperties();
        PumpQueues();
    }

    public void ApplySettingsUpdated()
    {
        Coordinator.UpdateGlobalSpeedLimit(Coordinator.Settings.GlobalSpeedLimitBytesPerSec);
        OnPropertyChanged(nameof(GlobalSpeedLimitBadgeText));
        _ = SaveStateQuietAsync();
    }

    public void ApplyQueuesUpdated()
    {
        PumpQueues();
        _ = SaveStateQuietAsync();
    }

    public void DeleteJob(DownloadJobViewModel vm)
    {
        // The job is paused before its files are deleted.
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
        _isShuttingDown = true;
        _schedulerTimer.Stop();
        Coordinator.PauseAll();
        await Coordinator.SaveStateAsync(Jobs.Select(j => j.Model));
    }

    public Task PrepareForUpdateExitAsync() => ShutdownAsync();

    public Task PersistSettingsAsync() => SaveStateQuietAsync();

    public void TriggerExitApplication()
    {
        RequestExitApplication?.Invoke();
    }

    public void NotifyTrayMessage(string title, string message)
    {
        RequestTrayBalloon?.Invoke(title, message);
    }

    private DownloadJobViewModel CreateJobViewModel(DownloadJob job)
    {
        var vm = new DownloadJobViewModel(
            job,
            onResume: v => StartOrQueueJob(v.Model),
            onPause: v => Coordinator.PauseJob(v.Id),
            onOpenProgress: v => RequestOpenProgressWindow?.Invoke(v),
            onOpenFolder: v => DownloadCoordinatorService.OpenContainingFolder(v.Model),
            onOpenFile: v => DownloadCoordinatorService.OpenFile(v.Model),
            onDelete: DeleteJob,
            fileExists: Coordinator.TargetFileExists,
            onOpenMediaConverter: (v, fmt) => RequestOpenMediaConverter?.Invoke([v.TargetFilePath], fmt, true),
            onRefreshLink: RefreshExpiredJobLink,
            preview: PreviewJobMedia);
        vm.EnsureThumbnailLoaded(Coordinator.YtDlpService.FindFfmpegPath());
        return vm;
    }

    /// <summary>
    /// No new jobs are started once shutdown has begun. Without this check, finish callbacks
    /// arriving during ShutdownAsync could relaunch downloads.
    /// </summary>
    private void PumpQueues()
    {
        if (_isShuttingDown)
        {
            return;
        }
        // Jobs holds the newest job at index 0, so it is reversed here to give the coordinator the
        // jobs oldest first. With jobs A, B, C added in that order, Jobs is [C, B, A] and the
        // coordinator sees A, B, C, so older queued work is offered first.
        IEnumerable<DownloadJob> orderedAll = Jobs.Reverse().Select(j => j.Model);
        foreach (DownloadJob job in Coordinator.SelectNextJobsToStart(orderedAll))
        {
            DownloadJobViewModel? vm = Jobs.FirstOrDefault(j => j.Id == job.Id);
            if (vm is not null)
            {
                LaunchJobExecution(vm);
            }
        }
    }

    /// <summary>
    /// The snapshot and finish callbacks run on a background context, so each one is posted to the
    /// UI dispatcher before it touches the view model.
    /// </summary>
    private void LaunchJobExecution(DownloadJobViewModel vm)
    {
        Coordinator.RunJobAsync(
            vm.Model,
            snapshot => _dispatcher.BeginInvoke(() =>
            {
                vm.ApplySnapshot(snapshot);
                RefreshSummaryCounters();
            }),
            finishedJob => _dispatcher.BeginInvoke(() =>
            {
                vm.NotifyAllDisplayProperties();
                RefreshSummaryCounters();
                if (finishedJob.Status == DownloadStatus.Completed)
                {
                    vm.EnsureThumbnailLoaded(Coordinator.YtDlpService.FindFfmpegPath());
                    StatusMessage = $"Hoàn tất: {finishedJob.FileName}";
                    RequestTrayBalloon?.Invoke("Tải xuống hoàn tất", finishedJob.FileName);
                    RequestDownloadCompletedWindow?.Invoke(vm);

                    // Check post-queue actions (e.g., exit app, shutdown)
                    if (Coordinator.ShouldRunQueuePostAction(finishedJob.QueueId, Jobs.Select(j => j.Model), out PostQueueAction postAction))
                    {
                        if (postAction == PostQueueAction.ExitApplication)
                        {
                            RequestExitApplication?.Invoke();
                        }
                        else if (postAction == PostQueueAction.Shutdown)
                        {
                            DownloadCoordinatorService.ScheduleSystemShutdown();
                        }
                    }
                }
                else if (finishedJob.Status == DownloadStatus.Error)
                {
                    StatusMessage = $"Lỗi ({finishedJob.FileName}): {finishedJob.ErrorMessage}";
                }
                // Each finished job frees a slot, so the queues are pumped again here to start the
                // next waiting job.
                PumpQueues();
                _ = SaveStateQuietAsync();
            }));
    }

    /// <summary>
    /// This runs on the UI thread once a second. Display properties are refreshed and state is
    /// saved only when a schedule changed something. The speed text is refreshed on every tick
    /// because it changes continuously.
    /// </summary>
    private void OnSchedulerTick()
    {
        (bool changed, string? message) = Coordinator.EvaluateSchedules(Jobs.Select(j => j.Model), DateTime.Now);
        if (changed)
        {
            foreach (DownloadJobViewModel vm in Jobs)
            {
                vm.NotifyAllDisplayProperties();
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                StatusMessage = message!;
            }
            PumpQueues();
            _ = SaveStateQuietAsync();
        }
        OnPropertyChanged(nameof(TotalSpeedText));
    }

    private void PreviewJobMedia(DownloadJobViewModel vm)
    {
        (bool launched, string message) = DownloadCoordinatorService.PreviewMedia(vm.Model);
        if (!string.IsNullOrWhiteSpace(message))
        {
            StatusMessage = message;
        }
    }

    private void RefreshExpiredJobLink(DownloadJobViewModel vm)
    {
        // A yt-dlp job whose referer is empty or equal to its own URL has no separate page to
        // reopen, so it is simply re-queued and yt-dlp resolves the link again.
        if (vm.Model.IsYtDlpManaged && (string.IsNullOrWhiteSpace(vm.Model.PageReferer) || string.Equals(vm.Model.PageReferer, vm.Model.Url, StringComparison.OrdinalIgnoreCase)))
        {
            vm.Model.ErrorMessage = null;
            vm.NotifyAllDisplayProperties();
            StartOrQueueJob(vm.Model);
            StatusMessage = "Đang thử làm mới liên kết video: " + vm.FileName;
            return;
        }

        string pageUrl = !string.IsNullOrWhiteSpace(vm.Model.PageReferer) ? vm.Model.PageReferer! : vm.Model.Url;
        // Only one refresh can be pending at a time. The next browser download, media stream or
        // page grab that arrives is redirected to this job instead of creating a new one.
        _awaitingRefreshJobId = vm.Id;
        DownloadCoordinatorService.OpenUrlInBrowser(pageUrl);
        StatusMessage = "Đã mở trang gốc để bắt lại liên kết mới cho: " + vm.FileName;
    }

    /// <summary>
    /// This returns the job still waiting for a new link, but only while it is paused, errored or
    /// cancelled. If the job was deleted or has moved on to another state, the pending id is
    /// cleared so that later browser requests are handled normally.
    /// </summary>
    private DownloadJobViewModel? ConsumeRefreshTargetJob()
    {
        if (_awaitingRefreshJobId is not { } targetId)
        {
            // _awaitingRefreshJobId is null when no refresh is pending.
            return null;
        }
        var candidate = Jobs.FirstOrDefault(j => j.Id == targetId);
        bool stillExists = candidate is not null
            && candidate.Status is DownloadStatus.Paused or DownloadStatus.Error or DownloadStatus.Cancelled;
        if (stillExists)
        {
            return candidate;
        }
        _awaitingRefreshJobId = null;
        return null;
    }

    private void ApplyRefreshedLinkAndResume(DownloadJobViewModel target, string newUrl, string? referer, string? cookies, string? userAgent, IDictionary<string, string>? extraHeaders = null)
    {
        // The pending id is cleared first, so a second event that arrives for the same page cannot
        // apply itself to this job again.
        _awaitingRefreshJobId = null;
        target.Model.Url = newUrl;
        // Values that are blank are skipped, so a capture without a referer, cookies or user agent
        // keeps the headers the job already had. Extra headers overwrite the job's headers key by
        // key.
        if (!string.IsNullOrWhiteSpace(referer))
        {
            target.Model.PageReferer = referer;
            target.Model.CustomHeaders["Referer"] = referer!;
        }
        if (!string.IsNullOrWhiteSpace(cookies))
        {
            target.Model.CustomHeaders["Cookie"] = cookies!;
        }
        if (!string.IsNullOrWhiteSpace(userAgent))
        {
            target.Model.CustomHeaders["User-Agent"] = userAgent!;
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
        target.Model.ErrorMessage = null;
        target.NotifyAllDisplayProperties();
        StartOrQueueJob(target.Model);
        StatusMessage = "Đã cập nhật liên kết mới và tiếp tục tải: " + target.FileName;
    }

    private void OnBrowserDownloadRequested(BrowserDownloadRequest request)
    {
        _dispatcher.BeginInvoke(() =>
        {
            // A pending refresh takes priority. Failing that, a browser download that matches a
            // partially downloaded stalled job resumes that job rather than adding a duplicate.
            DownloadJobViewModel? refreshTarget = ConsumeRefreshTargetJob() ?? FindMatchingIncompleteJob(request.FileName, request.FileSize);
            if (refreshTarget is not null)
            {
                ApplyRefreshedLinkAndResume(refreshTarget, request.Url, request.Referer, request.Cookies, request.UserAgent);
                return;
            }

            if (Coordinator.Settings.AutoStartBrowserDownloads || request.AutoStart)
            {
                DownloadJob job = Coordinator.CreateJobFromBrowserRequest(request);
                EnqueueJobs([job], startImmediately: true);
            }
            else
            {
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(request.Referer)) headers["Referer"] = request.Referer!;
                if (!string.IsNullOrWhiteSpace(request.Cookies)) headers["Cookie"] = request.Cookies!;
                if (!string.IsNullOrWhiteSpace(request.UserAgent)) headers["User-Agent"] = request.UserAgent!;
                // A size of 0 or less is passed as -1, the same value AddDownload uses when there
                // is no known size.
                RequestOpenAddDialog?.Invoke(request.Url, request.FileName, headers, request.FileSize > 0 ? request.FileSize : -1);
            }
        });
    }

    /// <summary>
    /// A match must be paused, errored or cancelled and must already have bytes on disk. It must
    /// then either have the same sanitized file name (ignoring case), or have the same known total
    /// size and, when the request has an extension, the same extension. A file size of 0 or less
    /// never matches on size.
    /// </summary>
    private DownloadJobViewModel? FindMatchingIncompleteJob(string? fileName, long fileSize)
    {
        string? cleanName = string.IsNullOrWhiteSpace(fileName) ? null : Core.Domain.Services.FileCategoryResolver.SanitizeFileName(fileName);
        string? ext = string.IsNullOrWhiteSpace(cleanName) ? null : Path.GetExtension(cleanName);
        return Jobs.FirstOrDefault(vm =>
            vm.Status is DownloadStatus.Paused or DownloadStatus.Error or DownloadStatus.Cancelled
            && vm.DownloadedBytes > 0
            && ((!string.IsNullOrWhiteSpace(cleanName) && string.Equals(vm.FileName, cleanName, StringComparison.OrdinalIgnoreCase))
                || (fileSize > 0 && vm.TotalBytes == fileSize && (string.IsNullOrWhiteSpace(ext) || string.Equals(Path.GetExtension(vm.FileName), ext, StringComparison.OrdinalIgnoreCase)))));
    }

    private void OnMediaStreamDetected(MediaStreamCandidate candidate)
    {
        _dispatcher.BeginInvoke(() =>
        {
            DetectedMediaCount = Coordinator.BrowserServer.DetectedStreams.Count;
            DownloadJobViewModel? refreshTarget = ConsumeRefreshTargetJob();
            // A stream is applied to a pending refresh only if it carries video or audio and is
            // not an ad or preview URL. Any other stream just updates the status text and leaves
            // the refresh pending.
            if (refreshTarget is not null
                && (candidate.HasVideo || candidate.HasAudio)
                && !Core.Domain.Services.HtmlVideoPageParser.IsAdOrPreviewUrl(candidate.StreamUrl))
            {
                refreshTarget.Model.IsHlsStream = candidate.IsHls;
                refreshTarget.Model.IsYtDlpManaged = candidate.IsYtDlpManaged;
                ApplyRefreshedLinkAndResume(refreshTarget, candidate.StreamUrl, candidate.PageUrl, null, null, candidate.Headers);
                return;
            }
            StatusMessage = "Phát hiện luồng video: " + candidate.Title;
        });
    }

    private void OnMediaStreamsCleared()
    {
        _dispatcher.BeginInvoke(() => DetectedMediaCount = Coordinator.BrowserServer.DetectedStreams.Count);
    }

    private void OnPageVideoGrabRequested(BrowserPageVideoRequest request)
    {
        _dispatcher.BeginInvoke(() =>
        {
            DownloadJobViewModel? refreshTarget = ConsumeRefreshTargetJob();
            if (refreshTarget is not null)
            {
                // blob: URLs are skipped because they exist only inside the page. The first
                // remaining captured URL that is not an ad is used as the direct stream.
                string? directStreamUrl = request.CapturedStreamUrls?.FirstOrDefault(u =>
                    !string.IsNullOrWhiteSpace(u) && !u.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                    && !Core.Domain.Services.HtmlVideoPageParser.IsAdOrPreviewUrl(u));
                // On the hosts listed in IsDedicatedYtDlpHost, a captured direct URL is ignored
                // and the page URL goes to yt-dlp.
                bool useDirectStream = !string.IsNullOrWhiteSpace(directStreamUrl) && !IsDedicatedYtDlpHost(request.PageUrl);
                refreshTarget.Model.IsHlsStream = useDirectStream && directStreamUrl!.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
                refreshTarget.Model.IsYtDlpManaged = !useDirectStream;
                ApplyRefreshedLinkAndResume(refreshTarget,
                    useDirectStream ? directStreamUrl! : request.PageUrl,
                    request.Referer, request.Cookies, request.UserAgent);
                return;
            }

            // Playlists are never started automatically; they always go through the media grabber.
            if (request.AutoStart && !request.IsPlaylist)
            {
                string? directStreamUrl = request.CapturedStreamUrls?.FirstOrDefault(u =>
                    !string.IsNullOrWhiteSpace(u) && !u.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                    && !Core.Domain.Services.HtmlVideoPageParser.IsAdOrPreviewUrl(u));

                if (!string.IsNullOrWhiteSpace(directStreamUrl) && !IsDedicatedYtDlpHost(request.PageUrl))
                {
                    bool isHls = directStreamUrl.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
                    // A TS or HLS source is saved with a .ts extension. The requested mp4 or mkv
                    // extension then only sets the remux target; any other extension leaves the
                    // job's default target unchanged.
                    bool tsRemux = Core.Domain.Services.MediaRemuxPlanner.IsTsOrHlsUrlOrFileName(directStreamUrl, isHls);
                    var candidate = new MediaStreamCandidate
                    {
                        Title = string.IsNullOrWhiteSpace(request.PageTitle) ? "video" : request.PageTitle!.Trim(),
                        PageUrl = request.PageUrl,
                        StreamUrl = directStreamUrl,
                        Extension = tsRemux ? "ts" : "mp4",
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

                    string targetDir = Coordinator.Settings.ResolveSaveDirectory(DownloadCategory.Video);
                    DownloadJob job = Coordinator.CreateJobFromMediaCandidate(candidate, targetDir);
                    if (tsRemux)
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
                    EnqueueJobs([job], startImmediately: true);
                    return;
                }

                var ytDlpJob = Coordinator.CreateDirectYtDlpJob(request);
                StatusMessage = $"Đang tải video: {ytDlpJob.FileName}";
                EnqueueJobs([ytDlpJob], startImmediately: true);
                return;
            }

            StatusMessage = request.IsPlaylist
                ? $"Đang mở phân tích album / playlist: {request.PageTitle ?? request.PageUrl}"
                : $"Đang mở phân tích video: {request.PageTitle ?? request.PageUrl}";
            RequestOpenMediaGrabber?.Invoke(request);
        });
    }

    /// <summary>
    /// Hosts are matched by substring on the lowercased host, so subdomains also match. A page URL
    /// that is not absolute never counts as one of these hosts.
    /// </summary>
    private static bool IsDedicatedYtDlpHost(string pageUrl)
    {
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }
        string host = uri.Host.ToLowerInvariant();
        return host.Contains("youtube.com") || host.Contains("youtu.be")
            || host.Contains("tiktok.com") || host.Contains("facebook.com");
    }

    private void OnShowMainWindowRequested()
    {
        _dispatcher.BeginInvoke(() => RequestShowMainWindow?.Invoke());
    }

    partial void OnSelectedJobChanged(DownloadJobViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedJob));
    }

    partial void OnSelectedFilterKeyChanged(string value)
    {
        FilteredJobs.Refresh();
    }

    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasSearchText));
        FilteredJobs.Refresh();
    }

    partial void OnIsTechnicalTabSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSegmentsTabSelected));
    }

    partial void OnIsCheckingUpdateChanged(bool value)
    {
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

    private bool FilterPredicate(object? obj)
    {
        if (obj is not DownloadJobViewModel vm) return false;

        // Filter keys must match the strings sent by the SetFilter buttons. Any unknown key,
        // including "All", shows every job. The search term is trimmed and matched against the
        // file name or URL, ignoring case.
        bool passFilter = SelectedFilterKey switch
        {
            "Downloading" => vm.Status is DownloadStatus.Queued or DownloadStatus.Connecting or DownloadStatus.Downloading
                or DownloadStatus.Joining or DownloadStatus.Remuxing,
            "Unfinished" => vm.Status != DownloadStatus.Completed,
            "Completed" => vm.Status == DownloadStatus.Completed,
            "Compressed" => vm.Category == DownloadCategory.CompressedArchives,
            "Programs" => vm.Category == DownloadCategory.Programs,
            "Video" => vm.Category == DownloadCategory.Video,
            "Music" => vm.Category == DownloadCategory.Music,
            "Documents" => vm.Category == DownloadCategory.Documents,
            "General" => vm.Category == DownloadCategory.General,
            _ => true
        };

        if (!passFilter) return false;

        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        string term = SearchText.Trim();
        return vm.FileName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
               vm.Url.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The counts are computed from Jobs every time they are read, so every change to a job's
    /// status or to the list must end here. The view is refreshed too, because status changes can
    /// move a job in or out of the current filter.
    /// </summary>
    private void RefreshSummaryCounters()
    {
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

    /// <summary>
    /// Save errors are swallowed so that fire-and-forget saves never surface an unobserved
    /// exception. A failed save is only retried by the next call.
    /// </summary>
    private async Task SaveStateQuietAsync()
    {
        try
        {
            await Coordinator.SaveStateAsync(Jobs.Select(j => j.Model));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The browser server handlers are detached before the coordinator is disposed, so that no
    /// event can reach this view model after disposal.
    /// </summary>
    public void Dispose()
    {
        _schedulerTimer.Stop();
        Coordinator.BrowserServer.DownloadRequested -= OnBrowserDownloadRequested;
        Coordinator.BrowserServer.MediaStreamDetected -= OnMediaStreamDetected;
        Coordinator.BrowserServer.MediaStreamsCleared -= OnMediaStreamsCleared;
        Coordinator.BrowserServer.PageVideoGrabRequested -= OnPageVideoGrabRequested;
        Coordinator.BrowserServer.ShowMainWindowRequested -= OnShowMainWindowRequested;
        Coordinator.Dispose();
    }
}
