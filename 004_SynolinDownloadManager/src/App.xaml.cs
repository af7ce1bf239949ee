/*
 * Keeps one running process per session with a named mutex: a later launch wakes the running one
 * over loopback HTTP, hands it any magnet link or torrent file and exits, while the first launch
 * builds the main window. Arguments choose a hidden tray start, post-update or extension-setup
 * mode, and a magnet link or existing torrent file for a quick download. The mutex is held until
 * OnExit releases it.
 */
using System.IO;
using System.Windows;
using Synolin.DownloadManager.Views;
using Synolin.UI.Services;

namespace Synolin.DownloadManager;

public partial class App : Application
{
    // Named mutex lets us detect a running instance.
    private const string SingleInstanceMutexName = "Local\\SynolinDownloadManager_SingleInstance";
    private Mutex? _instanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var startInTray = e.Args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("felixdm://", StringComparison.OrdinalIgnoreCase));
        var isPostUpdateLaunch = e.Args.Any(a => a.Equals("--updated", StringComparison.OrdinalIgnoreCase));
        var isExtensionSetupLaunch = e.Args.Any(a => a.Equals("--install-extension", StringComparison.OrdinalIgnoreCase));
        var quickDownloadUrl = e.Args.FirstOrDefault(a => a.StartsWith("magnet:?xt=urn:", StringComparison.OrdinalIgnoreCase)
            || (a.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(a)));

        var isFirstInstance = false;
        // Post-update relaunch retries the mutex acquire briefly so the new version
        // can boot the UI; normal launches make a single attempt.
        var acquireAttempts = isPostUpdateLaunch ? 20 : 1;
        // The out flag receives the mutex's createdNew value, true when this process made the
        // mutex. A post-update launch retries up to 20 times with 150 ms between tries, about 2.85
        // s in all.
        for (var attempt = 0; attempt < acquireAttempts; attempt++)
        {
            _instanceMutex?.Dispose();
            _instanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out isFirstInstance);
            if (isFirstInstance || attempt == acquireAttempts - 1)
            {
                break;
            }
            Thread.Sleep(150);
        }

        // Another process holds the name. Extension setup or a visible launch wakes it, while a
        // tray launch just exits. A magnet link or torrent file is posted to its download route.
        if (!isFirstInstance)
        {
            if (isExtensionSetupLaunch)
            {
                WakeExistingInstance("open-extension-setup");
            }
            else if (!startInTray)
            {
                WakeExistingInstance("show-main");
            }
            if (quickDownloadUrl is not null)
            {
                WakeExistingInstance("download", System.Text.Json.JsonSerializer.Serialize(new { url = quickDownloadUrl }));
            }
            Shutdown();
            return;
        }

        ThemeService.Apply(ThemeKey.Cyber, false);

        var mainWindow = new MainWindow(startInTray, isPostUpdateLaunch, isExtensionSetupLaunch, quickDownloadUrl);
        MainWindow = mainWindow;
        if (!startInTray)
        {
            mainWindow.Show();
        }

    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // ReleaseMutex throws if this thread does not own the mutex, as when another process
            // created it. Ignoring that exception lets disposal and base exit still run.
            _instanceMutex?.ReleaseMutex();
        }
        catch
        {
        }

        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    private static void WakeExistingInstance(string endpoint, string body = "{}")
    {
        try
        {
            // Blocks for at most the 2-second timeout, and failures are ignored.
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            // The running instance listens on the port saved in its settings.
            var port = Task.Run(() => new Core.Infrastructure.Persistence.JobStateRepository().LoadAsync()).GetAwaiter().GetResult().Settings.BrowserBridgePort;
            client.PostAsync($"http://127.0.0.1:{port}/api/v1/{endpoint}", content)
                .GetAwaiter().GetResult();
        }
        catch
        {
            // best effort
        }
    }
}
