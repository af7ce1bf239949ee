using System.Windows;
using Synolin.DownloadManager.Core.Infrastructure.Ipc;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.Views;

/// <summary>
/// Hướng dẫn cài extension và kiểm tra kết nối (ping) từ tiện ích trình duyệt.</summary>
public partial class BrowserExtensionSetupDialog : Window
{
    private readonly BrowserIntegrationServer _server;
    private readonly IDesktopDialogService _dialogService;

    public BrowserExtensionSetupDialog(BrowserIntegrationServer server, IDesktopDialogService dialogService)
    {
        InitializeComponent();
        _server = server;
        _dialogService = dialogService;
        ExtensionPathBox.Text = BrowserExtensionLauncherService.ResolveExtensionDirectory();

        // The handler is removed on Closed so the long-lived server does not keep this closed
        // dialog alive.
        _server.ExtensionPingReceived += OnExtensionPingReceived;
        Closed += (_, _) => _server.ExtensionPingReceived -= OnExtensionPingReceived;

        // Covers an extension that connected before the dialog opened, since no new ping may
        // arrive.
        if (_server.IsExtensionConnected) ApplyConnectedVisualState();
    }

    private void OnExtensionPingReceived()
    {
        // The ping can arrive off the UI thread, so the visual update is marshalled to the
        // dispatcher.
        Dispatcher.BeginInvoke(new Action(ApplyConnectedVisualState));
    }

    private void ApplyConnectedVisualState()
    {
        StatusText.Text = "Đã kết nối tiện ích trình duyệt thành công!";
        CloseBtn.Content = "Hoàn tất";

        // If the Success brush is not in resources, only the text changes and the colours stay as
        // they are.
        if (TryFindResource("Success") is System.Windows.Media.Brush successBrush)
        {
            StatusDot.Fill = successBrush;
            StatusText.Foreground = successBrush;
            StatusBanner.BorderBrush = successBrush;
        }
    }

    private void LaunchChrome_Click(object sender, RoutedEventArgs e) =>
        LaunchBrowser(SupportedBrowserKind.Chrome, "Google Chrome");

    private void LaunchEdge_Click(object sender, RoutedEventArgs e) =>
        LaunchBrowser(SupportedBrowserKind.Edge, "Microsoft Edge");

    private void LaunchBrowser(SupportedBrowserKind kind, string displayName)
    {
        var launched = BrowserExtensionLauncherService.TryLaunchBrowserExtensionsAndFolder(
            kind,
            dir => _dialogService.SetClipboardText(dir));

        if (!launched)
        {
            StatusText.Text = $"Không tìm thấy {displayName}; đã chép đường dẫn và mở thư mục tiện ích.";
            return;
        }

        // Once connected, the success message is kept instead of being replaced with launch
        // instructions.
        if (!_server.IsExtensionConnected)
        {
            StatusText.Text = $"Đã mở {displayName} và chép sẵn đường dẫn tiện ích. Kéo thư mục hoặc Ctrl + V để thêm.";
        }
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        var path = BrowserExtensionLauncherService.ResolveExtensionDirectory();
        _dialogService.SetClipboardText(path);

        if (!_server.IsExtensionConnected)
        {
            StatusText.Text = "Đã sao chép đường dẫn thư mục tiện ích vào Clipboard.";
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) =>
        BrowserExtensionLauncherService.OpenExtensionFolderInExplorer();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
