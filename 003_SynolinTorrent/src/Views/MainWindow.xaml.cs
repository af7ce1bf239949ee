/*
 * Turns view model requests, tray menu actions and clipboard magnet detections into dialogs,
 * window restores and shutdown. Tray and clipboard events are queued onto the UI dispatcher before
 * they touch the window. On load, the view model is initialized with the launch input, and then
 * the clipboard monitor, alt-speed indicator, Windows integration and update checks are set from
 * the engine settings. A close hides the window to the tray when settings ask for it, unless
 * ExitApplication asked for the exit.
 */
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Infrastructure.Engine;
using Synolin.Torrent.Core.Infrastructure.Ipc;
using Synolin.Torrent.Core.Infrastructure.Persistence;
using Synolin.Torrent.Services;
using Synolin.Torrent.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Synolin.UI.Helpers;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace Synolin.Torrent.Views;

public partial class MainWindow : Window
{
    private readonly ITorrentDialogService _dialogs = new TorrentDialogService();
    private readonly TorrentSystemTrayService _tray = new();
    private readonly MagnetClipboardMonitorService _clipboard = new();
    private readonly MainViewModel _viewModel;
    private readonly string? _initialInput;
    private readonly bool _startedAfterUpdate;
    private readonly AppUpdateOrchestrator _updateOrchestrator = new();
    /// <summary>
    /// Only ExitApplication sets this; it tells OnClosing that this close must end the app instead
    /// of hiding it to the tray.
    /// </summary>
    private bool _exitRequested;

    public MainWindow(MonoTorrentEngineService engine, TorrentFileCreatorService creator, TorrentLocalIpcServer ipcServer,
        bool startInBackground = false, bool startedAfterUpdate = false, string? initialInput = null)
    {
        InitializeComponent();
        MaximizedWindowInset.Attach(this, RootGrid);
        _initialInput = initialInput;
        _startedAfterUpdate = startedAfterUpdate;
        _viewModel = new MainViewModel(engine, creator, ipcServer, _dialogs);

        DataContext = _viewModel;
        _viewModel.RequestOpenAddTorrentDialog += OpenAddTorrentDialog;
        _viewModel.RequestOpenCreateTorrentDialog += OpenCreateTorrentDialog;
        _viewModel.RequestOpenSettingsDialog += OpenSettingsDialog;
        _viewModel.RequestShowMainWindow += RestoreAndActivate;
        _viewModel.RequestCheckUpdate += () => _updateOrchestrator.CheckForUpdatesAsync(this, _viewModel, isManualCheck: true);
        _viewModel.RequestExitApplication += ExitApplication;
        _viewModel.NotifyTrayRequested += (title, message) => _tray.ShowBalloon(title, message);
        // Tray and clipboard callbacks go through BeginInvoke, so the handlers run on the UI
        // thread whichever thread raises the event.
        _tray.OpenRequested += () => Dispatcher.BeginInvoke(RestoreAndActivate);
        _tray.AddTorrentRequested += () => Dispatcher.BeginInvoke(() => OpenAddTorrentDialog());
        _tray.StartAllRequested += () => Dispatcher.BeginInvoke(async () => await _viewModel.StartAllCommand.ExecuteAsync(null));
        _tray.PauseAllRequested += () => Dispatcher.BeginInvoke(async () => await _viewModel.PauseAllCommand.ExecuteAsync(null));
        _tray.ToggleAltSpeedRequested += () => Dispatcher.BeginInvoke(async () => await _viewModel.ToggleAltSpeedAsync());
        _tray.ExitRequested += () => Dispatcher.BeginInvoke(ExitApplication);
        _clipboard.MagnetDetected += magnet => Dispatcher.BeginInvoke(() =>
        {
            RestoreAndActivate();
            OpenAddTorrentDialog(magnet);
        });
        // The clipboard monitor is attached at SourceInitialized, the first point at which the
        // window has a Win32 handle, and is enabled or not according to the current setting.
        SourceInitialized += (_, _) => _clipboard.Attach(this, _viewModel.Engine.Settings.MonitorClipboardMagnets);

        Loaded += async (_, _) =>
        {
            await _viewModel.InitializeAsync(_initialInput);
            // Settings are read after InitializeAsync completes, and startup and file-association
            // integration is applied from them on every launch.
            _clipboard.IsEnabled = _viewModel.Engine.Settings.MonitorClipboardMagnets;
            _tray.UpdateAltSpeedState(_viewModel.IsAltSpeedActive);
            TorrentWindowsIntegrationService.ApplyIntegration(
                _viewModel.Engine.Settings.RunOnWindowsStartup,
                _viewModel.Engine.Settings.AssociateMagnetAndTorrentFiles);
            await _updateOrchestrator.ShowPostUpdateNoticeIfNeededAsync(this, _viewModel, _startedAfterUpdate);
            if (_viewModel.Engine.Settings.AutoCheckUpdatesOnStartup)
            {
                // This call is not awaited, so the automatic check does not hold up the rest of
                // the Loaded handler.
                _updateOrchestrator.CheckForUpdatesAsync(this, _viewModel, isManualCheck: false);
            }
        };

        // A background start keeps the window minimized and off the taskbar; App never shows it,
        // so it appears only when RestoreAndActivate calls Show.
        if (startInBackground)
        {
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }
    }

    private void OpenAddTorrentDialog(string? input = null)
    {
        // Input that is known here is passed to SuppressNext before the dialog opens, so the
        // clipboard monitor is told about it.
        if (!string.IsNullOrWhiteSpace(input))
        {
            _clipboard.SuppressNext(input);
        }

        var addViewModel = new AddTorrentViewModel(_viewModel.Engine, _dialogs, input);
        // WPF does not accept as Owner a window that has never been shown, which is the case after
        // a background start, so the dialog has no owner while this window is not visible.
        var dialog = new AddTorrentDialog(addViewModel)
        {
            Owner = IsVisible ? this : null
        };
        dialog.TorrentAdded += record => _viewModel.OnTorrentAdded(record);
        dialog.ShowDialog();
    }

    private void OpenCreateTorrentDialog()
    {
        var createViewModel = new CreateTorrentViewModel(_viewModel.Creator, _viewModel.Engine, _dialogs);
        var dialog = new CreateTorrentDialog(createViewModel)
        {
            Owner = this
        };
        _ = dialog.ShowDialog();
        // The added torrent is read from the view model, not from the dialog result, so it is
        // passed on however the dialog closed.
        if (createViewModel.AddedTorrent is not null)
            _viewModel.OnTorrentAdded(createViewModel.AddedTorrent);
    }

    private async void OpenSettingsDialog()
    {
        var settingsViewModel = new SettingsViewModel(_viewModel.Engine.Settings, _dialogs);
        var dialog = new SettingsDialog(settingsViewModel)
        {
            Owner = this
        };

        // Nothing is applied unless Save set the result to true. The new settings go to the engine
        // first, then to the clipboard monitor, the tray and the Windows integration.
        if (dialog.ShowDialog() == true)
        {
            var updated = settingsViewModel.BuildUpdatedSettings();
            await _viewModel.ApplyNewSettingsAsync(updated);
            _clipboard.IsEnabled = updated.MonitorClipboardMagnets;
            _tray.UpdateAltSpeedState(_viewModel.IsAltSpeedActive);
            TorrentWindowsIntegrationService.ApplyIntegration(
                updated.RunOnWindowsStartup,
                updated.AssociateMagnetAndTorrentFiles);
        }
    }

    private void RestoreAndActivate()
    {
        // ShowInTaskbar is restored first, which undoes what a background start or hide-to-tray
        // cleared.
        ShowInTaskbar = true;
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void ExitApplication()
    {
        _exitRequested = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // With minimize-to-tray on, an ordinary close is cancelled and the window is hidden and
        // taken off the taskbar; the tray's open request brings it back through
        // RestoreAndActivate.
        if (!_exitRequested && _viewModel.Engine.Settings.MinimizeToTrayOnClose)
        {
            e.Cancel = true;
            Hide();
            ShowInTaskbar = false;
            return;
        }

        _clipboard.Dispose();
        _tray.Dispose();
        _viewModel.Dispose();
        base.OnClosing(e);
        // Services are disposed before the explicit Shutdown, so the whole application ends with
        // this window.
        System.Windows.Application.Current.Shutdown();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; any other data gets the no-drop effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            await _viewModel.HandleDroppedPathsAsync(paths);
        }
    }

    private void TorrentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox listBox)
        {
            // The whole current selection, not just the change, is passed on as a new list of
            // torrent item view models.
            _viewModel.UpdateSelectedItems(listBox.SelectedItems.OfType<TorrentItemViewModel>().ToList());
        }
    }

    // ── Detail tab buttons ────────────────────────────────────────────────────

    private void TabOverview_Click(object sender, RoutedEventArgs e)      => _viewModel.SelectedDetailTabIndex = 0;
    /// <summary>
    /// Tab indices run from 0 to 5 in this order: overview, download details, files, trackers,
    /// peers, log.
    /// </summary>
    private void TabDownloadDetails_Click(object sender, RoutedEventArgs e) => _viewModel.SelectedDetailTabIndex = 1;
    private void TabFiles_Click(object sender, RoutedEventArgs e)         => _viewModel.SelectedDetailTabIndex = 2;
    private void TabTrackers_Click(object sender, RoutedEventArgs e)      => _viewModel.SelectedDetailTabIndex = 3;
    private void TabPeers_Click(object sender, RoutedEventArgs e)         => _viewModel.SelectedDetailTabIndex = 4;
    private void TabLog_Click(object sender, RoutedEventArgs e)           => _viewModel.SelectedDetailTabIndex = 5;

}
