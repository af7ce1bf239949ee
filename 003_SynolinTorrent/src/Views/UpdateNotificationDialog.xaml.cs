using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Synolin.Torrent.Services;

namespace Synolin.Torrent.Views;

/// <summary>
/// Update prompt and notice shown by AppUpdateOrchestrator: update available (with in-dialog
/// download and install), update completed, up to date, or error.
/// </summary>
public partial class UpdateNotificationDialog : Window
{
    private const string UpdateIconData = "M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.57 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.97.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z";
    private const string SuccessIconData = "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z";
    private const string ErrorIconData = "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z";

    private readonly Func<IProgress<int>, Task<string?>>? _downloadAndInstallAsync;
    private UpdateNotificationMode _mode;
    private bool _isInstalling;

    /// <summary>
    /// Closing by the title bar leaves Cancel (remind later). No means skip this version, Yes means
    /// the install was handed off, and OK means an informational state was closed.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    public UpdateNotificationDialog(
        UpdateNotificationMode mode,
        string currentVersion,
        string? targetVersion = null,
        string? notes = null,
        string? errorMessage = null,
        Func<IProgress<int>, Task<string?>>? downloadAndInstallAsync = null)
    {
        InitializeComponent();
        _downloadAndInstallAsync = downloadAndInstallAsync;
        ApplyState(mode, currentVersion, targetVersion, notes, errorMessage);
    }

    /// <summary>
    /// Each case sets every part that differs between modes, because a failed install moves the
    /// dialog from UpdateAvailable to Error.
    /// </summary>
    private void ApplyState(UpdateNotificationMode mode, string currentVersion, string? targetVersion, string? notes, string? errorMessage)
    {
        _mode = mode;
        var showNotes = !string.IsNullOrWhiteSpace(notes);
        NotesBlock.Text = notes?.Trim() ?? string.Empty;
        ProgressPanel.Visibility = Visibility.Collapsed;
        VersionMetaPanel.Visibility = Visibility.Collapsed;
        NotesPanel.Visibility = Visibility.Collapsed;
        SkipButton.Visibility = Visibility.Collapsed;
        SecondaryButton.Visibility = Visibility.Collapsed;
        PrimaryButton.Content = "Đóng";
        PrimaryButton.IsEnabled = true;

        switch (mode)
        {
            case UpdateNotificationMode.UpdateAvailable:
                Title = "Cập nhật phần mềm";
                HeadlineBlock.Text = "Đã có phiên bản mới";
                BodyBlock.Text = "Nhấn Cập nhật & Khởi động lại để tải và cài đặt tự động.";
                SetStatusIcon(UpdateIconData, "Primary");
                CurrentVersionBlock.Text = $"v{currentVersion}";
                TargetVersionBlock.Text = $"v{targetVersion}";
                VersionMetaPanel.Visibility = Visibility.Visible;
                NotesHeaderBlock.Text = "Chi tiết thay đổi";
                NotesPanel.Visibility = showNotes ? Visibility.Visible : Visibility.Collapsed;
                SkipButton.Visibility = Visibility.Visible;
                SecondaryButton.Visibility = Visibility.Visible;
                SecondaryButton.Content = "Nhắc tôi sau";
                PrimaryButton.Content = "Cập nhật & Khởi động lại";
                SkipButton.IsEnabled = true;
                SecondaryButton.IsEnabled = true;
                break;

            case UpdateNotificationMode.UpdateCompleted:
                Title = "Cập nhật hoàn tất";
                HeadlineBlock.Text = $"Đã cập nhật lên phiên bản v{currentVersion}";
                BodyBlock.Text = "Synolin Torrent đã được nâng cấp thành công và sẵn sàng sử dụng.";
                SetStatusIcon(SuccessIconData, "Success");
                NotesHeaderBlock.Text = "Có gì mới trong phiên bản này";
                NotesPanel.Visibility = showNotes ? Visibility.Visible : Visibility.Collapsed;
                break;

            case UpdateNotificationMode.UpToDate:
                Title = "Kiểm tra cập nhật";
                HeadlineBlock.Text = $"Bạn đang dùng phiên bản mới nhất (v{currentVersion})";
                BodyBlock.Text = "Không có bản cập nhật nào mới hơn tại thời điểm hiện tại.";
                SetStatusIcon(SuccessIconData, "Success");
                break;

            case UpdateNotificationMode.Error:
                Title = "Lỗi cập nhật";
                HeadlineBlock.Text = "Không thể hoàn tất kiểm tra hoặc cập nhật";
                BodyBlock.Text = errorMessage ?? "Đã xảy ra lỗi không xác định.";
                SetStatusIcon(ErrorIconData, "Danger");
                break;
        }

        HeaderTitleBlock.Text = Title;
    }

    private void SetStatusIcon(string pathData, string brushResourceKey)
    {
        StatusIconPath.Data = Geometry.Parse(pathData);
        // A resource reference, so the icon follows theme changes.
        StatusIconPath.SetResourceReference(Shape.FillProperty, brushResourceKey);
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isInstalling) return;
        Result = MessageBoxResult.No;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isInstalling) return;
        Result = MessageBoxResult.Cancel;
        Close();
    }

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isInstalling) return;

        if (_mode != UpdateNotificationMode.UpdateAvailable)
        {
            Result = MessageBoxResult.OK;
            Close();
            return;
        }

        // Without an install action, Yes hands the update back to the caller.
        if (_downloadAndInstallAsync is null)
        {
            Result = MessageBoxResult.Yes;
            Close();
            return;
        }

        _isInstalling = true;
        PrimaryButton.IsEnabled = false;
        SecondaryButton.IsEnabled = false;
        SkipButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressLabelBlock.Text = "Đang tải bản cập nhật...";
        ProgressPercentBlock.Text = "0%";
        DownloadProgressBar.Value = 0;

        // Progress<T> is created on the UI thread, so reports land on the dispatcher.
        var progress = new Progress<int>(percent =>
        {
            DownloadProgressBar.Value = percent;
            ProgressPercentBlock.Text = $"{percent}%";
            ProgressLabelBlock.Text = percent >= 100
                ? "Đang kiểm tra mã băm và khởi chạy bộ cài..."
                : "Đang tải bản cập nhật...";
        });

        // Null or blank means the install was handed off; any other text is the error to show.
        var error = await _downloadAndInstallAsync(progress);
        _isInstalling = false;
        if (string.IsNullOrWhiteSpace(error))
        {
            Result = MessageBoxResult.Yes;
            Close();
        }
        else
        {
            ApplyState(UpdateNotificationMode.Error, TargetVersionBlock.Text.TrimStart('v'), null, null, error);
        }
    }
}
