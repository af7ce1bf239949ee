/*
 * Hosts the main download window and turns each view-model request into the matching dialog or
 * window. The constructor wires view-model, clipboard-monitor and tray events. Tray and clipboard
 * callbacks are queued through Dispatcher.BeginInvoke so they run on the window's UI thread.
 * Runtime setup runs once: right away when starting in the background, otherwise on Loaded.
 * Progress windows are keyed by job id so a job has at most one, and other non-modal tool windows
 * are kept in a list so shutdown can close them. Closing either hides to the tray or runs an async
 * shutdown that cancels the first close, tears down services and windows, then ends the
 * application.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Infrastructure.Ipc;
using Synolin.DownloadManager.Services;
using Synolin.DownloadManager.ViewModels;
using Microsoft.Win32;

namespace Synolin.DownloadManager.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created in the constructor and set as DataContext. Its events decide which dialogs this
    /// window opens.
    /// </summary>
    private readonly MainViewModel _viewModel;
    private readonly ClipboardMonitorService _clipboardMonitor = new();
    private readonly SystemTrayService _trayService = new();
    private readonly IDesktopDialogService _dialogService = new DesktopDialogService();
    private readonly AppUpdateOrchestrator _updateOrchestrator = new();
    /// <summary>
    /// Holds one progress window per job id. An entry is removed when its window closes or the job
    /// completes, so the map holds only open windows.
    /// </summary>
    private readonly Dictionary<Guid, DownloadProgressWindow> _progressWindows = new();
    /// <summary>
    /// Holds the non-modal tool and completion windows that shutdown must close. Each window
    /// removes itself on Closed. Progress windows are tracked separately in _progressWindows.
    /// </summary>
    private readonly List<Window> _floatingToolWindows = [];
    private readonly bool _startedAfterUpdate;
    private readonly bool _openExtensionSetup;
    private readonly string? _startupTorrentInput;
    /// <summary>
    /// Holds the single open extension-setup dialog, or null. A request while it is loaded reuses
    /// it instead of opening another.
    /// </summary>
    private BrowserExtensionSetupDialog? _extensionSetupDialog;
    /// <summary>
    /// Set only by ExitApplication, so Closing skips the minimize-to-tray path.
    /// </summary>
    private bool _explicitExit;
    /// <summary>
    /// Set once the async teardown has finished. It keeps the teardown from running twice and stops
    /// the delayed startup update check.
    /// </summary>
    private bool _shutdownCompleted;
    /// <summary>
    /// Makes InitializeRuntimeAsync run only once, even if Loaded fires more than once.
    /// </summary>
    private bool _initialized;

    public MainWindow() : this(false)
    {
    }

    /// <summary>
    /// When startInBackground is true, the window is never shown here, but initialization still
    /// starts at once. Otherwise initialization waits until the window has loaded.
    /// </summary>
    public MainWindow(bool startInBackground, bool startedAfterUpdate = false, bool openExtensionSetup = false, string? startupTorrentInput = null)
    {
        InitializeComponent();
        Synolin.UI.Helpers.MaximizedWindowInset.Attach(this, RootGrid);
        _startedAfterUpdate = startedAfterUpdate;
        _openExtensionSetup = openExtensionSetup;
        _startupTorrentInput = startupTorrentInput;
        _viewModel = new MainViewModel();
        DataContext = _viewModel;
        _viewModel.RequestOpenAddDialog += OpenAddDownloadDialog;
        _viewModel.Torrent.RequestOpenAddTorrentDialog += OpenAddTorrentDialog;
        _viewModel.Torrent.RequestOpenCreateTorrentDialog += OpenCreateTorrentDialog;
        _viewModel.Torrent.RequestOpenTorrentSettingsDialog += OpenTorrentSettingsDialog;
        _viewModel.RequestOpenMediaGrabber += OpenMediaGrabberDialog;
        _viewModel.RequestOpenMediaConverter += OpenMediaConverterDialog;
        _viewModel.RequestOpenQueueScheduler += OpenQueueSchedulerDialog;
        _viewModel.RequestOpenSettings += OpenSettingsDialog;
        // Fire-and-forget. The bool says whether the user asked for this check.
        _viewModel.RequestCheckUpdate += isManual => _ = _updateOrchestrator.CheckForUpdatesAsync(this, _viewModel, isManual);
        _viewModel.RequestOpenProgressWindow += OpenProgressWindow;
        _viewModel.RequestDownloadCompletedWindow += ShowDownloadCompletedWindow;
        _viewModel.RequestTrayBalloon += (title, msg) => _trayService.ShowBalloon(title, msg);
        _viewModel.RequestShowMainWindow += ShowFromTray;
        _viewModel.RequestExitApplication += ExitApplication;
        _viewModel.Coordinator.BrowserServer.OpenExtensionSetupRequested += OnOpenExtensionSetupRequested;
        // Queued onto the Dispatcher so the dialog is created on the window's UI thread, whatever
        // thread raises the event.
        _clipboardMonitor.DownloadUrlDetected += url => Dispatcher.BeginInvoke(() => OpenAddDownloadDialog(url));
        _trayService.OpenRequested += () => Dispatcher.BeginInvoke(ShowFromTray);
        _trayService.AddDownloadRequested += () => Dispatcher.BeginInvoke(() => OpenAddDownloadDialog());
        _trayService.StartAllRequested += () => Dispatcher.BeginInvoke(() => _viewModel.StartAllCommand.Execute(null));
        _trayService.PauseAllRequested += () => Dispatcher.BeginInvoke(() => _viewModel.PauseAllCommand.Execute(null));
        _trayService.ExitRequested += () => Dispatcher.BeginInvoke(ExitApplication);
        Closing += MainWindow_Closing;

        if (startInBackground)
        {
            // Creates the native window handle without showing the window, so handle-dependent
            // setup can run while the window stays hidden.
            new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            // The returned task is discarded, so exceptions from initialization are not observed
            // here.
            _ = InitializeRuntimeAsync();
        }
        else
        {
            Loaded += async (_, _) => await InitializeRuntimeAsync();
        }
    }

    private async Task InitializeRuntimeAsync()
    {
        if (_initialized) return;
        _initialized = true;
        // Awaited first, because every later step reads Coordinator.Settings.
        await _viewModel.InitializeAsync();
        _clipboardMonitor.Attach(this, _viewModel.Coordinator.Settings.MonitorClipboard);
        WindowsIntegrationService.ConfigureStartupAndProtocol(_viewModel.Coordinator.Settings.RunOnWindowsStartup);
        await _updateOrchestrator.ShowPostUpdateNoticeIfNeededAsync(this, _viewModel, _startedAfterUpdate);

        // The constructor's startup requests (extension setup, torrent input) are handled only
        // after initialization and the post-update notice.
        if (_openExtensionSetup)
        {
            OpenBrowserExtensionSetupDialog();
        }

        if (!string.IsNullOrWhiteSpace(_startupTorrentInput))
        {
            OpenAddTorrentDialog(_startupTorrentInput!);
        }

        // Lazy-load update check in background 3s after UI is ready
        if (_viewModel.Coordinator.Settings.AutoCheckUpdatesOnStartup)
        {
            _ = ScheduleStartupUpdateCheckAsync();
        }
    }

    private async Task ScheduleStartupUpdateCheckAsync()
    {
        // Uses a fixed 3000 ms delay. If shutdown has completed in the meantime, the check is
        // skipped.
        await Task.Delay(3000);
        if (!_shutdownCompleted)
        {
            await _updateOrchestrator.CheckForUpdatesAsync(this, _viewModel, isManual: false);
        }
    }

    /// <summary>
    /// Declared async void because it is an event handler. While shutdown hasn't run, the close is
    /// cancelled so the awaited teardown can finish before Application.Shutdown is called.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // A plain close with minimize-to-tray enabled only hides the window and shows a balloon.
        // ExitApplication sets _explicitExit to get past this.
        if (!_explicitExit && _viewModel.Coordinator.Settings.MinimizeToTrayOnClose)
        {
            e.Cancel = true;
            Hide();
            _trayService.ShowBalloon("Synolin Download Manager", "Ứng dụng đang chạy ngầm ở khay hệ thống.");
            return;
        }

        if (!_shutdownCompleted)
        {
            e.Cancel = true;
            Hide();

            _clipboardMonitor.Dispose();
            _trayService.Dispose();
            // Iterates over a copy, because closing a window raises Closed, and that handler
            // removes the entry from the dictionary during enumeration.
            foreach (var window in _progressWindows.Values.ToArray())
            {
                window.Close();
            }

            _progressWindows.Clear();

            // Close any floating tool windows
            foreach (var win in _floatingToolWindows.ToArray())
            {
                win.Close();
            }

            _floatingToolWindows.Clear();
            await _viewModel.ShutdownAsync();
            _viewModel.Coordinator.BrowserServer.OpenExtensionSetupRequested -= OnOpenExtensionSetupRequested;
            _viewModel.Dispose();
            // Marked done before calling Shutdown, so any later Closing on this window skips the
            // teardown block.
            _shutdownCompleted = true;
            System.Windows.Application.Current.Shutdown();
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

    /// <summary>
    /// A detached popup has no owner, so it gets its own taskbar button and doesn't minimize with
    /// the main window. Setting Topmost and then clearing it on Loaded brings the popup to the
    /// front, after which it behaves as a normal window.
    /// </summary>
    private void ConfigureDetachedWindow(Window popup)
    {
        popup.Owner = null;
        popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        popup.ShowInTaskbar = true;
        popup.Loaded += (_, _) =>
        {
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

    private void OpenAddDownloadDialog(string? url = null, string? fileName = null, IDictionary<string, string>? headers = null, long fileSize = -1)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            // Only two kinds of input go to the torrent dialog: a "magnet:?xt=urn:btih:..." link,
            // or a local path ending ".torrent" that exists on disk. A web URL ending ".torrent"
            // fails File.Exists and is treated as a normal download.
            var isTorrentMagnet = url.StartsWith("magnet:?xt=urn:", StringComparison.OrdinalIgnoreCase) ||
                                  (url.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(url));
            if (isTorrentMagnet)
            {
                OpenAddTorrentDialog(url);
                return;
            }
            // Tells the clipboard monitor to skip this URL, which is already being added through
            // this dialog.
            _clipboardMonitor.SuppressNextUrl(url);
        }

        var addViewModel = new AddDownloadViewModel(_viewModel.Coordinator, _dialogService, url, fileName, headers, fileSize);
        var addWindow = new AddDownloadDialog(addViewModel);
        ConfigureDetachedWindow(addWindow);
        TrackFloatingWindow(addWindow);
        addWindow.JobsConfirmed += (jobs, startImmediately) =>
        {
            // Evaluated when the jobs are confirmed, not when the dialog opened. A popup is
            // allowed only if the main window is hidden or minimized at that moment.
            var popupAllowed = !IsMainWindowActiveVisible;
            _viewModel.EnqueueJobs(jobs, startImmediately, popupAllowed);
        };
        addWindow.Show();
    }

    /// <summary>
    /// Opens a modal dialog after switching the ribbon to the Torrent tab.
    /// </summary>
    private void OpenAddTorrentDialog(string initialInput)
    {
        // Switch main ribbon to Torrent tab
        _viewModel.SelectedRibbonTab = "Torrent";
        var vm = new AddTorrentViewModel(_viewModel.Torrent.Engine, _viewModel.Torrent.Dialogs, initialInput);
        var win = new AddTorrentDialog(vm);
        ConfigureDetachedWindow(win);
        // The async registration is not awaited by the event handler.
        win.TorrentAdded += record => _viewModel.Torrent.RegisterAddedTorrentAsync(record);
        win.ShowDialog();
    }

    private void OpenCreateTorrentDialog()
    {
        var vm = new CreateTorrentViewModel(_viewModel.Torrent.TorrentCreator, _viewModel.Torrent.Engine, _viewModel.Torrent.Dialogs);
        var win = new CreateTorrentDialog(vm);
        ConfigureDetachedWindow(win);
        win.ShowDialog();
        // A torrent the dialog added for seeding is listed like one added through AddTorrentDialog.
        if (vm.AddedTorrent is not null)
            _ = _viewModel.Torrent.RegisterAddedTorrentAsync(vm.AddedTorrent);
    }

    private void OpenTorrentSettingsDialog()
    {
        var vm = new TorrentSettingsViewModel(_viewModel.Torrent.Engine.Settings, _viewModel.Torrent.Dialogs);
        var win = new TorrentSettingsDialog(vm);
        ConfigureDetachedWindow(win);
        // Settings are applied only when the dialog returns true. The rebuilt settings are applied
        // without awaiting.
        if (win.ShowDialog() == true)
        {
            _ = _viewModel.Torrent.ApplySettingsAsync(vm.BuildUpdatedSettings());
        }
    }

    /// <summary>
    /// False when the window is hidden, for example in the tray, or minimized. Used to decide
    /// whether extra popups are needed.
    /// </summary>
    private bool IsMainWindowActiveVisible => IsVisible && WindowState != WindowState.Minimized;

    private void OpenMediaGrabberDialog(BrowserPageVideoRequest? initialRequest)
    {
        var grabberViewModel = new MediaGrabberViewModel(_viewModel.Coordinator, _dialogService, initialRequest);
        var grabberWindow = new MediaGrabberDialog(grabberViewModel);
        ConfigureDetachedWindow(grabberWindow);
        TrackFloatingWindow(grabberWindow);

        // A popup is allowed only for requests that came from the browser, and only when the main
        // window isn't visibly active.
        var openedFromBrowser = initialRequest is not null;
        var popupAllowed = openedFromBrowser && !IsMainWindowActiveVisible;

        grabberWindow.StreamsConfirmed += jobs =>
        {
            _viewModel.EnqueueJobs(jobs, startImmediately: true, popupAllowed);
        };

        // Non-modal
        grabberWindow.Show();
    }

    private void OpenMediaConverterDialog(IReadOnlyList<string> initialFiles, Core.Domain.Models.MediaContainerFormat targetFormat, bool autoStart)
    {
        var converterViewModel = new MediaConverterViewModel(_viewModel.Coordinator, _dialogService, initialFiles, targetFormat);
        var converterWindow = new MediaConverterDialog(converterViewModel, autoStart);
        ConfigureDetachedWindow(converterWindow);
        TrackFloatingWindow(converterWindow);
        converterWindow.Show();
    }

    private void OpenQueueSchedulerDialog()
    {
        var viewModel = new QueueSchedulerViewModel(_viewModel.Coordinator.Queues);
        // Owned by this window and modal, unlike the detached tool windows. Queues are re-applied
        // only after Save.
        var dialog = new QueueSchedulerDialog(viewModel)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        if (dialog.ShowDialog() == true)
        {
            _viewModel.ApplyQueuesUpdated();
        }
    }

    private void OnOpenExtensionSetupRequested()
    {
        // Shows the main window first, then the setup dialog, both on the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            ShowFromTray();
            OpenBrowserExtensionSetupDialog();
        });
    }

    private void OpenBrowserExtensionSetupDialog()
    {
        // An already loaded dialog is restored from minimized and activated instead of opening a
        // second one.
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
            // Clears the field only if it still points at this dialog, so a newer dialog's
            // reference is kept.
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
        // After Save, clipboard monitoring, startup registration and the view model are refreshed
        // from the saved settings.
        if (dialog.ShowDialog() == true)
        {
            _clipboardMonitor.IsEnabled = _viewModel.Coordinator.Settings.MonitorClipboard;
            WindowsIntegrationService.ConfigureStartupAndProtocol(_viewModel.Coordinator.Settings.RunOnWindowsStartup);
            _viewModel.ApplySettingsUpdated();
        }
    }

    private void JobsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.SelectedJob is not null)
        {
            OpenProgressWindow(_viewModel.SelectedJob);
        }
    }

    private void OpenProgressWindow(DownloadJobViewModel jobVm)
    {
        // Reuses the job's existing window, restoring it if minimized.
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
        var window = new DownloadProgressWindow(vm);
        ConfigureDetachedWindow(window);
        // Removing the entry on close lets a later double-click open a fresh window.
        window.Closed += (_, _) => _progressWindows.Remove(jobVm.Id);
        _progressWindows[jobVm.Id] = window;
        window.Show();
    }

    private void ShowDownloadCompletedWindow(DownloadJobViewModel jobVm)
    {
        // Close the progress window and show a "Download Complete" summary window
        var hadProgressWindow = _progressWindows.TryGetValue(jobVm.Id, out var progressWin);
        if (hadProgressWindow && progressWin is not null)
        {
            _progressWindows.Remove(jobVm.Id);
            progressWin.Close();
        }

        // Only open new completing window if PostAction is None
        if (jobVm.Model.PostAction != PostDownloadAction.None)
        {
            return;
        }

        // With no progress window open, the summary appears only when the main window is hidden or
        // minimized. A job that finishes while the user watches the list shows nothing extra.
        if (!hadProgressWindow && IsMainWindowActiveVisible)
        {
            return;
        }

        // Tracked in the floating list so shutdown closes it.
        var completedWindow = new DownloadCompleteWindow(jobVm);
        ConfigureDetachedWindow(completedWindow);
        TrackFloatingWindow(completedWindow);
        completedWindow.Show();
    }
}
