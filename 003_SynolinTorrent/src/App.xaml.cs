/*
 * Keeps one running instance per session through a named mutex. A later launch that cannot take
 * the mutex passes its magnet or torrent argument, or a show-window request, to the running
 * instance over a local HTTP endpoint, then shuts down. The instance that holds the mutex applies
 * the theme, builds the engine with its state repository, and hands the engine, creator and IPC
 * server to the main window. On a background start that window is not shown. The mutex is held for
 * the life of the process and released in OnExit.
 */
using Synolin.UI.Services;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Infrastructure.Engine;
using Synolin.Torrent.Core.Infrastructure.Ipc;
using Synolin.Torrent.Core.Infrastructure.Persistence;

namespace Synolin.Torrent;

public partial class App : Application
{
    private const string SingleInstanceMutexName = @"Local\SynolinTorrent_SingleInstance";

    private Mutex? _instanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var startInBackground = e.Args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase));
        var startedAfterUpdate = e.Args.Any(a => a.Equals("--updated", StringComparison.OrdinalIgnoreCase));
        // The first argument that parses as a magnet or torrent input becomes the initial input;
        // other arguments are not used here.
        var initialInput = e.Args.FirstOrDefault(a => MagnetAndTorrentInputParser.TryParseInput(a, out _));

        const int attempts = 20;
        var hasInstanceLock = false;
        // With --updated, up to 20 tries are made 150 ms apart, which is 19 sleeps or about 2.85 s
        // in all, so an instance that is still running has time to release the mutex; a normal
        // start tries once.
        var maxAttempts = startedAfterUpdate ? attempts : 1;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            // Each retry closes the handle from the failed try before it opens a new one.
            _instanceMutex?.Dispose();
            _instanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out hasInstanceLock);
            if (hasInstanceLock || attempt == maxAttempts - 1)
            {
                break;
            }

            Thread.Sleep(150);
        }

        // A background start with no input sends nothing, so the running instance's window is left
        // as it is.
        if (!hasInstanceLock)
        {
            if (!string.IsNullOrWhiteSpace(initialInput))
            {
                SendToExistingInstance("open-torrent", JsonSerializer.Serialize(new { input = initialInput }));
            }
            else if (!startInBackground)
            {
                SendToExistingInstance("show-main", "{}");
            }

            Shutdown();
            return;
        }

        ThemeService.Apply(ThemeKey.AbyssTechDark);
        // The repository's default location holds the torrent list and settings between runs.
        var engine = new MonoTorrentEngineService(new TorrentStateRepository(null));
        var mainWindow = new Views.MainWindow(engine, new TorrentFileCreatorService(), new TorrentLocalIpcServer(),
            startInBackground, startedAfterUpdate, initialInput);
        MainWindow = mainWindow;
        if (!startInBackground)
        {
            mainWindow.Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // In a process that never acquired the mutex, ReleaseMutex throws because the thread
            // does not own it, and the catch absorbs that.
            _instanceMutex?.ReleaseMutex();
        }
        catch
        {
            // Ignore release failures during shutdown.
        }
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    private static void SendToExistingInstance(string endpoint, string jsonBody)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            // The call blocks for at most the 2-second timeout, and its response is discarded.
            _ = client.PostAsync($"http://127.0.0.1:{TorrentAppSettings.DefaultIpcPort}/api/v1/{endpoint}", content).GetAwaiter().GetResult();
        }
        catch
        {
            // Ignore relay failures when the running instance is unavailable.
        }
    }
}
