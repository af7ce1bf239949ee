/*
 * A window that presents one of four update states: update available, update completed, already up
 * to date, or error. ApplyState sets every text, icon, panel visibility and button state for the
 * chosen mode and records it in _mode. The click handlers then read _mode, set Result and close
 * the window. In the update-available mode, the primary button can also run an injected install
 * delegate. That delegate reports percent progress into a progress panel; if it returns an error
 * text, the same window switches to the error state instead of closing. While the install runs,
 * _isInstalling makes every button handler ignore clicks.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Synolin.DownloadManager.Views;

public partial class UpdateNotificationDialog : Window
{
    /// <summary>
    /// Path markup strings for the status icon; SetStatusIcon turns them into a Geometry with
    /// Geometry.Parse.
    /// </summary>
    private const string UpdateIconData = "M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.57 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.97.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z";
    private const string SuccessIconData = "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z";
    private const string ErrorIconData = "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z";

    /// <summary>
    /// Install step for the update-available mode. It receives a percent reporter and returns an
    /// error text. A null or whitespace result counts as success. When no delegate is supplied, the
    /// primary button only returns Yes.
    /// </summary>
    private readonly Func<IProgress<int>, Task<string>>? _installActionAsync;
    private UpdateNotificationMode _mode;
    /// <summary>
    /// Set only for the duration of the awaited install. While the await yields to the dispatcher,
    /// the window stays responsive, so every click handler checks this flag first.
    /// </summary>
    private bool _isInstalling;

    /// <summary>
    /// Cancel is the default, so a window closed any other way (for example from the title bar)
    /// reports Cancel. The buttons map to results as follows: skip gives No, secondary gives
    /// Cancel, primary gives Yes in the update-available mode and OK otherwise.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    public UpdateNotificationDialog(
        UpdateNotificationMode mode,
        string currentVersion,
        string? targetVersion = null,
        string? message = null,
        string? changelog = null,
        Func<IProgress<int>, Task<string>>? installActionAsync = null)
    {
        InitializeComponent();
        _installActionAsync = installActionAsync;
        // Runs after InitializeComponent because it writes to the named elements created there.
        ApplyState(mode, currentVersion, targetVersion, message, changelog);
    }

    private void ApplyState(UpdateNotificationMode mode, string currentVersion, string? targetVersion, string? message, string? changelog)
    {
        _mode = mode;

        // A changelog that is null, empty or whitespace-only hides the changelog border in both
        // modes that can show it.
        bool showChangelog = !string.IsNullOrWhiteSpace(changelog);

        switch (mode)
        {
            case UpdateNotificationMode.UpdateAvailable:
                Title = "Cập nhật phần mềm";
                HeaderTitleBlock.Text = "Cập nhật phần mềm";
                HeadlineBlock.Text = "Đã có phiên bản mới";
                BodyBlock.Text = "Nhấn Cập nhật & Khởi động lại để tải và cài đặt tự động.";
                SetStatusIcon(UpdateIconData, "Primary");
                CurrentVersionBlock.Text = $"v{currentVersion}";
                // A null targetVersion renders as just "v".
                TargetVersionBlock.Text = $"v{targetVersion}";
                VersionMetaBorder.Visibility = Visibility.Visible;
                ChangelogHeaderBlock.Text = "Chi tiết thay đổi";
                ChangelogBlock.Text = changelog?.Trim() ?? string.Empty;
                ChangelogBorder.Visibility = showChangelog ? Visibility.Visible : Visibility.Collapsed;
                ProgressPanel.Visibility = Visibility.Collapsed;
                SkipButton.Visibility = Visibility.Visible;
                SecondaryButton.Visibility = Visibility.Visible;
                SecondaryButton.Content = "Nhắc tôi sau";
                PrimaryButton.Content = "Cập nhật & Khởi động lại";
                // All three buttons are enabled explicitly here; the install path later disables
                // them.
                PrimaryButton.IsEnabled = true;
                SkipButton.IsEnabled = true;
                SecondaryButton.IsEnabled = true;
                break;

            case UpdateNotificationMode.UpdateCompleted:
                Title = "Cập nhật hoàn tất";
                HeaderTitleBlock.Text = "Cập nhật hoàn tất";
                // In this mode currentVersion is the version that was just installed.
                HeadlineBlock.Text = $"Đã cập nhật lên phiên bản v{currentVersion}";
                BodyBlock.Text = "Synolin Download Manager đã được nâng cấp thành công và sẵn sàng sử dụng.";
                SetStatusIcon(SuccessIconData, "Success");
                VersionMetaBorder.Visibility = Visibility.Collapsed;
                ChangelogHeaderBlock.Text = "Có gì mới trong phiên bản này";
                ChangelogBlock.Text = changelog?.Trim() ?? string.Empty;
                ChangelogBorder.Visibility = showChangelog ? Visibility.Visible : Visibility.Collapsed;
                ProgressPanel.Visibility = Visibility.Collapsed;
                SkipButton.Visibility = Visibility.Collapsed;
                SecondaryButton.Visibility = Visibility.Collapsed;
                PrimaryButton.Content = "Đóng";
                PrimaryButton.IsEnabled = true;
                break;

            case UpdateNotificationMode.UpToDate:
                Title = "Kiểm tra cập nhật";
                HeaderTitleBlock.Text = "Kiểm tra cập nhật";
                HeadlineBlock.Text = $"Bạn đang dùng phiên bản mới nhất (v{currentVersion})";
                BodyBlock.Text = "Không có bản cập nhật nào mới hơn tại thời điểm hiện tại.";
                SetStatusIcon(SuccessIconData, "Success");
                VersionMetaBorder.Visibility = Visibility.Collapsed;
                ChangelogBorder.Visibility = Visibility.Collapsed;
                ProgressPanel.Visibility = Visibility.Collapsed;
                SkipButton.Visibility = Visibility.Collapsed;
                SecondaryButton.Visibility = Visibility.Collapsed;
                PrimaryButton.Content = "Đóng";
                PrimaryButton.IsEnabled = true;
                break;

            case UpdateNotificationMode.Error:
                Title = "Lỗi cập nhật";
                HeaderTitleBlock.Text = "Lỗi cập nhật";
                HeadlineBlock.Text = "Không thể hoàn tất kiểm tra hoặc cập nhật";
                // A null message falls back to a generic error text.
                BodyBlock.Text = message ?? "Đã xảy ra lỗi không xác định.";
                SetStatusIcon(ErrorIconData, "Danger");
                VersionMetaBorder.Visibility = Visibility.Collapsed;
                ChangelogBorder.Visibility = Visibility.Collapsed;
                ProgressPanel.Visibility = Visibility.Collapsed;
                SkipButton.Visibility = Visibility.Collapsed;
                SecondaryButton.Visibility = Visibility.Collapsed;
                PrimaryButton.Content = "Đóng";
                PrimaryButton.IsEnabled = true;
                break;
        }
    }

    private void SetStatusIcon(string pathData, string brushResourceKey)
    {
        StatusIconPath.Data = Geometry.Parse(pathData);
        // A resource reference, not a one-time lookup, so the fill follows later changes to the
        // brush under that key.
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
        // Ignores clicks made while an install is still running.
        if (_isInstalling) return;

        if (_mode == UpdateNotificationMode.UpdateAvailable)
        {
            if (_installActionAsync == null)
            {
                Result = MessageBoxResult.Yes;
                Close();
                return;
            }

            // The flag is set and all buttons disabled before the first await, so no second
            // install can start.
            _isInstalling = true;
            PrimaryButton.IsEnabled = false;
            SecondaryButton.IsEnabled = false;
            SkipButton.IsEnabled = false;

            ProgressPanel.Visibility = Visibility.Visible;
            ProgressLabelBlock.Text = "Đang tải bản cập nhật...";
            ProgressPercentBlock.Text = "0%";
            DownloadProgressBar.Value = 0;

            // Progress<int> is built on the UI thread, so its callback runs there and may write to
            // the controls directly. At 100 or more the label switches to the
            // verification-and-launch text.
            var progress = new Progress<int>(percent =>
            {
                DownloadProgressBar.Value = percent;
                ProgressPercentBlock.Text = $"{percent}%";
                ProgressLabelBlock.Text = percent >= 100
                    ? "Đang kiểm tra mã băm và khởi chạy bộ cài..."
                    : "Đang tải bản cập nhật...";
            });

            string errorMessage = await _installActionAsync(progress);
            // Cleared before either branch, so the Close button of the error state responds.
            _isInstalling = false;

            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                Result = MessageBoxResult.Yes;
                Close();
            }
            else
            {
                // Rebuilds the version from the displayed target text by trimming the leading 'v',
                // e.g. "v2.1.0" gives "2.1.0". The window stays open; _mode becomes Error, so a
                // later primary click takes the OK branch.
                ApplyState(UpdateNotificationMode.Error, TargetVersionBlock.Text.TrimStart('v'), null, errorMessage, null);
            }
        }
        else
        {
            // In the other three modes the primary button is the only visible one, so it always
            // closes with OK.
            Result = MessageBoxResult.OK;
            Close();
        }
    }
}
