using System.Net.Http;
using System.Text;
using System.Windows;
using Synolin.DownloadManager.Views;
using Synolin.UI.Services;

namespace Synolin.DownloadManager;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so each signed-in user gets one
    /// instance.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\SynolinDownloadManager_SingleInstance";

    private Mutex? _instanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A protocol link launch counts as a background start, so no window is shown for it.
        var startInBackground = e.Args.Any(arg =>
            arg.Equals("--background", StringComparison.OrdinalIgnoreCase) ||
            arg.StartsWith("felixdm://", StringComparison.OrdinalIgnoreCase));
        var startAfterUpdate = e.Args.Any(arg => arg.Equals("--updated", StringComparison.OrdinalIgnoreCase));
        var startExtensionSetup = e.Args.Any(arg => arg.Equals("--install-extension", StringComparison.OrdinalIgnoreCase));
        var createdNewInstance = false;

        // Sau khi cập nhật, process cũ có thể chưa thoát kịp:
        // chờ process cũ giải phóng mutex trước khi khởi động.
        var waitAttempts = startAfterUpdate ? 20 : 1;
        // With --updated this polls up to 20 times at 150 ms, about 3 seconds, for the old process
        // to release the mutex; otherwise it tries once.
        for (var attempt = 0; attempt < waitAttempts; attempt++)
        {
            // Each retry opens a fresh handle, so the previous one is disposed first to avoid
            // leaking it.
            _instanceMutex?.Dispose();
            _instanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out createdNewInstance);
            if (createdNewInstance || attempt == waitAttempts - 1)
            {
                break;
            }

            Thread.Sleep(150);
        }

        // A second copy only forwards a request to the owner and exits; a background launch sends
        // nothing so the owner's window stays as it is.
        if (!createdNewInstance)
        {
            if (startExtensionSetup)
            {
                WakeExistingInstance("open-extension-setup");
            }
            else if (!startInBackground)
            {
                WakeExistingInstance("show-main");
            }

            Shutdown();
            return;
        }

        // Áp dụng theme trước khi tạo MainWindow để DynamicResource lấy đúng
        // brush từ Application.Resources.
        ThemeService.Apply(ThemeKey.Azure, false);

        var mainWindow = new MainWindow(startInBackground, startAfterUpdate, startExtensionSetup);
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
            // ReleaseMutex throws if this thread does not own the mutex, which is why failures are
            // swallowed here.
            _instanceMutex?.ReleaseMutex();
        }
        catch
        {
            // Ignore: mutex may already be abandoned during shutdown.
        }

        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    private static void WakeExistingInstance(string endpoint)
    {
        try
        {
            // The two-second timeout keeps a stuck owner from hanging this short-lived process
            // before it shuts down.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            client.PostAsync($"http://127.0.0.1:45789/api/v1/{endpoint}", content)
                .GetAwaiter()
                .GetResult();
        }
        catch
        {
            // The owner may not have finished binding IPC yet during a background startup race.
        }
    }
}
