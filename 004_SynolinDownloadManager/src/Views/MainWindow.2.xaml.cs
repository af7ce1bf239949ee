using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Services;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shell window that owns every popup, the tray icon and the clipboard monitor, and runs the
    /// shutdown sequence when the app really exits.
    /// </summary>
    private readonly MainViewModel _viewModel;
    private readonly ClipboardMonitorService _clipboardMonitor = new();
    private readonly SystemTrayService _trayService = new();
    private readonly IDesktopDialogService _dialogService = new DesktopDialogService();
    private readonly AppUpdateOrchestrator _updateOrchestrator = new();
    private readonly bool _startedAfterUpdate;
    private readonly bool _openExtensionSetup;
    /// <summary>
    /// Keyed by job id so each download has at most one progress window; double-clicking the same
    /// job activates the existing one.
    /// </summary>
    private readonly Dictionary<Guid, DownloadProgressWindow> _progressWindows = [];
    /// <summary>
    /// Detached popups have no Owner, so they are tracked here to be closed explicitly on shutdown.
    /// </summary>
    private readonly List<Window> _floatingToolWindows = [];
    private BrowserExtensionSetupDialog? _extensionSetupDialog;
    private bool _explicitExit;
    private bool _shutdownCompleted;
    private bool _initialized;

    public MainWindow() : this(false)
    {
    }

    /// <summary>
    /// With startInBackground the window is never shown, so Loaded would not fire; the handle is
    /// created and initialization started directly instead.
    /// </summary>
    public MainWindow(bool startInBackground, bool startedAfterUpdate = false, bool openExtensionSetup = false)
    {
        InitializeComponent();
        Synolin.UI.Helpers.MaximizedWindowInset.Attach(this, RootGrid);
        _startedAfterUpdate = startedAfterUpdate;
        _openExtensionSetup = openExtensionSetup;
        _viewModel = new MainViewModel();
        DataContext = _viewModel;

        _viewModel.RequestOpenAddDialog += OpenAddDownloadDialog;
        _viewModel.RequestOpenMediaGrabber += OpenMediaGrabberDialog;
        _viewModel.RequestOpenMediaConverter += OpenMediaConverterDialog;
        _viewModel.RequestOpenQueueScheduler += OpenQueueSchedulerDialog;
        _viewModel.RequestOpenSettings += OpenSettingsDialog;
        _viewModel.RequestCheckUpdate += isManual => _updateOrchestrator.CheckForUpdatesAsync(this, _viewModel, isManual);
        _viewModel.RequestOpenProgressWindow += OpenProgressWindow;
        _viewModel.RequestDownloadCompletedWindow += ShowDownloadCompletedWindow;
        _viewModel.RequestTrayBalloon += (title, msg) => _trayService.ShowBalloon(title, msg);
        _viewModel.RequestShowMainWindow += ShowFromTray;
        _viewModel.RequestExitApplication += ExitApplication;
        _viewModel.Coordinator.BrowserServer.OpenExtensionSetupRequested += OnOpenExtensionSetupRequested;

        // Clipboard and tray events may arrive off the UI thread, so every handler is marshalled
        // through the Dispatcher before touching windows.
        _clipboardMonitor.DownloadUrlDetected += url => Dispatcher.BeginInvoke(() => OpenAddDownloadDialog(url, null, null));
        _trayService.OpenRequested += () => Dispatcher.BeginInvoke(ShowFromTray);
        _trayService.AddDownloadRequested += () => Dispatcher.BeginInvoke(() => OpenAddDownloadDialog(null, null, null));
        _trayService.StartAllRequested += () => Dispatcher.BeginInvoke(() => _viewModel.StartAllCommand.Execute(null));
        _trayService.PauseAllRequested += () => Dispatcher.BeginInvoke(() => _viewModel.PauseAllCommand.Execute(null));
        _trayService.ExitRequested += () => Dispatcher.BeginInvoke(ExitApplication);
        Closing += MainWindow_Closing;

        if (startInBackground)
        {
            // The clipboard monitor attaches to this window, which needs a native handle even
            // while the window stays hidden.
            new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            _ = InitializeRuntimeAsync();
        }
        else
        {
            Loaded += async (_, _) => await InitializeRuntimeAsync();
        }
    }

    private async Task InitializeRuntimeAsync()
    {
        // Guards against a second run, because both the background path and Loaded lead here.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        await _viewModel.InitializeAsync();
        // Attach runs only after InitializeAsync, since the clipboard setting is read from the
        // loaded settings.
        _clipboardMonitor.Attach(this, _viewModel.Coordinator.Settings.MonitorClipboard);
        WindowsIntegrationService.ConfigureStartupAndProtocol(_viewModel.Coordinator.Settings.RunOnWindowsStartup);
        await _updateOrchestrator.ShowPostUpdateNoticeIfNeededAsync(this, _viewModel, _startedAfterUpdate);
        if (_openExtensionSetup)
        {
            OpenBrowserExtensionSetupDialog();
        }
        if (_viewModel.Coordinator.Settings.AutoCheckUpdatesOnStartup)
        {
            _ = ScheduleStartupUpdateCheckAsync();
        }
    }

    /// <summary>
    /// The three-second delay lets startup finish first; the check is skipped if shutdown already
    /// completed during the wait.
    /// </summary>
    private async Task ScheduleStartupUpdateCheckAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(3));
        if (!_shutdownCompleted)
        {
            await _updateOrchestrator.CheckForUpdatesAsync(this, _viewModel, isManual: false);
        }
    }

    /// <summary>
    /// Closing runs twice on a real exit: the first pass cancels, cleans up asynchronously and sets
    /// _shutdownCompleted, then Application.Shutdown closes the window again and this handler lets
    /// it through.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // A plain close with minimize-to-tray enabled only hides the window; ExitApplication sets
        // _explicitExit to get past this.
        if (!_explicitExit && _viewModel.Coordinator.Settings.MinimizeToTrayOnClose)
        {
            e.Cancel = true;
            Hide();
            _trayService.ShowBalloon("Synolin Download Manager", "Ứng dụng đang chạy ngầm ở khay hệ thống.");
            return;
        }

        if (!_shutdownCompleted)
        {
            // Close cannot wait for async work, so the close is cancelled and the window hidden
            // while ShutdownAsync runs.
            e.Cancel = true;
            Hide();
            _clipboardMonitor.Dispose();
            _trayService.Dispose();
            // ToArray copies first because each window's Closed handler removes itself from the
            // collection being iterated.
            foreach (var progressWindow in _progressWindows.Values.ToArray())
            {
                progressWindow.Close();
            }
            _progressWindows.Clear();
            foreach (var toolWindow in _floatingToolWindows.ToArray())
            {
                toolWindow.Close();
            }
            _floatingToolWindows.Clear();
            await _viewModel.ShutdownAsync();
            // Unhooked before Dispose so a browser request arriving late does not reopen a dialog
            // on a disposed view model.
            _viewModel.Coordinator.BrowserServer.OpenExtensionSetupRequested -= OnOpenExtensionSetupRequested;
            _viewModel.Dispose();
            _shutdownCompleted = true;
            
            Application.Current.Shutdown();
        }
    }

    private void ExitApplication()
    {
        _explicitExit = true;
        Close();
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void ConfigureDetachedWindow(Window popup)
    {
        // IDM-style: popup là cửa sổ độc lập hoàn toàn.
        // KHÔNG đặt Owner — tránh việc khi popup đóng, Windows re-assign focus lên MainWindow
        // vốn có thể đang bị minimize/hide và làm popup tự đóng theo.
        popup.Owner = null;
        popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        popup.ShowInTaskbar = true;

        // Chỉ set Topmost một lần khi show, giải phóng sau đó.
        // Không giữ Topmost=True liên tục vì nó sẽ chặn tương tác với app khác.
        popup.Loaded += (_, _) =>
        {
            // Toggling Topmost on and back off brings the popup in front of other apps once
            // without pinning it above them.
            popup.Topmost = true;
            popup.Activate();
            popup.Topmost = false;
            popup.Focus();
        };
    }

    private void TrackFloatingWindow(Window win)
    {
        _floatingToolWindows.Add(win);
        win.Closed += (_, _) => _floatingToolWindows.Remove(win);
    }

    private void OpenAddDownloadDialog(string? url, string? fileName, IDictionary<string, string?>? headers, long fileSize = -1)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            // The URL is suppressed so the clipboard monitor does not open a second add dialog for
            // the same address.
            _clipboardMonitor.SuppressNextUrl(url);
        }
        var viewModel = new AddDownloadViewModel(_viewModel.Coordinator, _dialogService, url, fileName, headers, fileSize);
        var dialog = new AddDownloadDialog(viewModel);
        ConfigureDetachedWindow(dialog);
        TrackFloatingWindow(dialog);
        // The progress popup is allowed only when the main window is hidden or minimized.
        dialog.JobsConfirmed += (jobs, startImmediately) => _viewModel.EnqueueJobs(jobs, startImmediately, allowPopup: !IsMainWindowActiveVisible);
        dialog.Show();
    }

    private bool IsMainWindowActiveVisible => IsVisible && WindowState != WindowState.Minimized;

    private void OpenMediaGrabberDialog(Core.Infrastructure.Ipc.BrowserPageVideoRequest? initialRequest)
    {
        var viewModel = new MediaGrabberViewModel(_viewModel.Coordinator, _dialogService, initialRequest);
        var dialog = new MediaGrabberDialog(viewModel);
        ConfigureDetachedWindow(dialog);
        TrackFloatingWindow(dialog);
        // Captured when the dialog opens, not when streams are confirmed; only browser-initiated
        // grabs can raise the popup.
        var allowPopup = initialRequest is not null && !IsMainWindowActiveVisible;
        dialog.StreamsConfirmed += jobs => _viewModel.EnqueueJobs(jobs, startImmediately: true, allowPopup: allowPopup);
        dialog.Show();
    }

    private void OpenMediaConverterDialog(IReadOnlyList<string> initialFiles, MediaContainerFormat targetFormat, bool autoStart)
    {
        var viewModel = new MediaConverterViewModel(_viewModel.Coordinator, _dialogService, initialFiles, targetFormat);
        var dialog = new MediaConverterDialog(viewModel, autoStart);
        ConfigureDetachedWindow(dialog);
        TrackFloatingWindow(dialog);
        dialog.Show();
    }

    private void OpenQueueSchedulerDialog()
    {
        var viewModel = new QueueSchedulerViewModel(_viewModel.Coordinator.Queues);
        var dialog = new QueueSchedulerDialog(viewModel)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // A modal dialog owned by this window; queues are refreshed only when it returns true from
        // Save.
        if (dialog.ShowDialog() == true)
        {
            _viewModel.ApplyQueuesUpdated();
        }
    }

    private void OnOpenExtensionSetupRequested()
    {
        Dispatcher.BeginInvoke(() =>
        {
            ShowFromTray();
            OpenBrowserExtensionSetupDialog();
        });
    }

    private void OpenBrowserExtensionSetupDialog()
    {
        // Only one setup dialog at a time; a loaded one is restored and activated instead of a
        // second being created.
        if (_extensionSetupDialog?.IsLoaded == true)
        {
            if (_extensionSetupDialog.WindowState == WindowState.Minimized)
            {
                _extensionSetupDialog.WindowState = WindowState.Normal;
            }
            _extensionSetupDialog.Activate();
            return;
        }

        var dialog = new BrowserExtensionSetupDialog(_viewModel.Coordinator.BrowserServer, _dialogService);
        _extensionSetupDialog = dialog;
        ConfigureDetachedWindow(dialog);
        TrackFloatingWindow(dialog);
        dialog.Closed += (_, _) =>
        {
            // Clears the field only if it still points to this dialog, so a newer instance is not
            // forgotten.
            if (ReferenceEquals(_extensionSetupDialog, dialog))
            {
                _extensionSetupDialog = null;
            }
        };
        dialog.Show();
    }

    private void OpenSettingsDialog()
    {
        var viewModel = new SettingsViewModel(_viewModel.Coordinator.Settings, _dialogService);
        viewModel.RequestOpenExtensionSetup += OpenBrowserExtensionSetupDialog;
        var dialog = new SettingsDialog(viewModel)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        if (dialog.ShowDialog() == true)
        {
            // Settings are reapplied to the running services only after a save, since cancelling
            // leaves them unchanged.
            _clipboardMonitor.IsEnabled = _viewModel.Coordinator.Settings.MonitorClipboard;
            WindowsIntegrationService.ConfigureStartupAndProtocol(_viewModel.Coordinator.Settings.RunOnWindowsStartup);
            _viewModel.ApplySettingsUpdated();
        }
    }

    private void OpenProgressWindow(DownloadJobViewModel jobVm)
    {
        if (_progressWindows.TryGetValue(jobVm.Id, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }
            existing.Activate();
            return;
        }

        var vm = new DownloadProgressViewModel(jobVm, _viewModel.Coordinator);
        var win = new DownloadProgressWindow(vm);
        ConfigureDetachedWindow(win);
        // Closing the window by hand removes it from the map, so the next open creates a new one.
        win.Closed += (_, _) => _progressWindows.Remove(jobVm.Id);
        _progressWindows[jobVm.Id] = win;
        win.Show();
    }

    private void ShowDownloadCompletedWindow(DownloadJobViewModel jobVm)
    {
        // Records whether a progress window was open, which decides below whether the completion
        // window is shown.
        var hadOwnProgressWindow = _progressWindows.TryGetValue(jobVm.Id, out var owned);
        if (hadOwnProgressWindow && owned is not null)
        {
            _progressWindows.Remove(jobVm.Id);
            owned.Close();
        }

        // A job with a post-download action such as shutdown gets no completion window.
        if (jobVm.Model.PostAction != PostDownloadAction.None)
        {
            // Tắt máy / thoát: Coordinator vẫn xử lý. Hẹn giờ tắt máy KHÔNG mở hộp thoại "đã hoàn tất".
            return;
        }

        // A background capture while the user is looking at the app finishes silently.
        if (!hadOwnProgressWindow && IsMainWindowActiveVisible)
        {
            // File được bắt từ trình duyệt đang chạy nền (IDM không có cửa sổ tiến độ)
            // và ứng dụng đang được hiển thị/đang dùng. IDM không hiện hộp thoại hoàn tất.
            return;
        }

        var window = new DownloadCompleteWindow(jobVm);
        ConfigureDetachedWindow(window);
        TrackFloatingWindow(window);
        window.Show();
    }

    private void JobsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.SelectedJob is { } selected)
        {
            OpenProgressWindow(selected);
        }
    }
}
