/*
 * Guides browser-extension setup: it shows the extension folder path, opens Chrome or Edge with
 * that path on the clipboard, and switches to a connected state once the integration server
 * reports the extension. It listens to the server's ping event while open and checks the server's
 * connection flag before writing hints, so the success message stays once it is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Synolin.DownloadManager.Core.Infrastructure.Ipc;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.Views;

/// <summary>
/// Hướng dẫn cài extension và kiểm tra kết nối (ping) từ tiện ích trình duyệt.</summary>
public partial class BrowserExtensionSetupDialog : Window
{
    private readonly BrowserIntegrationServer _server;
    private readonly IDesktopDialogService _dialogService;

    public BrowserExtensionSetupDialog(
        BrowserIntegrationServer server,
        IDesktopDialogService dialogService)
    {
        InitializeComponent();
        _server = server;
        _dialogService = dialogService;

        ExtensionPathBox.Text = BrowserExtensionLauncherService.ResolveExtensionDirectory();

        // Subscribing before checking IsExtensionConnected means a ping that arrives in between is
        // still caught. The Closed handler detaches the subscription so the server stops
        // referencing the window.
        _server.ExtensionPingReceived += OnExtensionPingReceived;
        Closed += (_, _) => _server.ExtensionPingReceived -= OnExtensionPingReceived;

        if (_server.IsExtensionConnected)
        {
            ApplyConnectedVisualState();
        }
    }

    private void OnExtensionPingReceived()
    {
        // BeginInvoke queues the update on the UI thread, whichever thread raised the ping.
        Dispatcher.BeginInvoke(ApplyConnectedVisualState);
    }

    private void ApplyConnectedVisualState()
    {
        StatusText.Text = "Đã kết nối tiện ích trình duyệt thành công!";
        CloseBtn.Content = "Hoàn tất";

        // If no Success brush resource is found, only the texts change.
        if (TryFindResource("Success") is Brush successBrush)
        {
            StatusDot.Fill = successBrush;
            StatusText.Foreground = successBrush;
            StatusBanner.BorderBrush = successBrush;
        }
    }

    private void LaunchChrome_Click(object sender, RoutedEventArgs e)
    {
        LaunchBrowser(SupportedBrowserKind.Chrome, "Google Chrome");
    }

    private void LaunchEdge_Click(object sender, RoutedEventArgs e)
    {
        LaunchBrowser(SupportedBrowserKind.Edge, "Microsoft Edge");
    }

    private void LaunchBrowser(SupportedBrowserKind kind, string displayName)
    {
        // The callback puts the extension directory on the clipboard.
        var opened = BrowserExtensionLauncherService.TryLaunchBrowserExtensionsAndFolder(
            kind,
            dir => _dialogService.SetClipboardText(dir));

        // This failure message is written even when the extension is already connected.
        if (!opened)
        {
            StatusText.Text = $"Không tìm thấy {displayName}; đã chép đường dẫn và mở thư mục tiện ích.";
            return;
        }

        if (!_server.IsExtensionConnected)
        {
            StatusText.Text = $"Đã mở {displayName} và chép sẵn đường dẫn tiện ích. Kéo thư mục hoặc Ctrl + V để thêm.";
        }
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        var dir = BrowserExtensionLauncherService.ResolveExtensionDirectory();
        _dialogService.SetClipboardText(dir);

        if (!_server.IsExtensionConnected)
        {
            StatusText.Text = "Đã sao chép đường dẫn thư mục tiện ích vào Clipboard.";
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        BrowserExtensionLauncherService.OpenExtensionFolderInExplorer();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
