using System.Diagnostics;
using System.IO;
using System.Windows;
using Synolin.DownloadManager.ViewModels;
using Synolin.DownloadManager.Views;
using Synolin.Torrent.Core.Infrastructure.Http;

namespace Synolin.DownloadManager.Services;

/// <summary>
/// Runs the app update flow for the main window: fetches the manifest, prompts the user, downloads
/// the package and hands off to the installer or to a file-swap script before exiting.
/// </summary>
public sealed class AppUpdateOrchestrator
{
    private readonly AppUpdateClient _client = new();
    private bool _isBusy;

    public static bool IsInstalledEdition() =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "uninstall.exe"));

    public async Task ShowPostUpdateNoticeIfNeededAsync(Window owner, MainViewModel viewModel, bool startedAfterUpdate)
    {
        var settings = viewModel.Coordinator.Settings;
        var hasPending = !string.IsNullOrWhiteSpace(settings.PendingUpdateChangelog);
        var hasHigherLast = !string.IsNullOrWhiteSpace(settings.LastNotifiedAppVersion)
                            && IsNewerVersion(settings.LastNotifiedAppVersion, viewModel.AppVersion);

        if (!startedAfterUpdate && !hasPending && !hasHigherLast)
        {
            if (string.IsNullOrWhiteSpace(settings.LastNotifiedAppVersion))
            {
                settings.LastNotifiedAppVersion = viewModel.AppVersion;
                await viewModel.PersistSettingsAsync();
            }

            return;
        }

        var notes = settings.PendingUpdateChangelog;
        settings.LastNotifiedAppVersion = viewModel.AppVersion;
        settings.PendingUpdateChangelog = null;
        settings.IgnoredUpdateVersion = null;
        settings.UpdateRemindAfterUtc = null;
        await viewModel.PersistSettingsAsync();

        viewModel.StatusMessage = $"Đã cập nhật thành công lên phiên bản v{viewModel.AppVersion}.";
        ShowPopupDialog(new UpdateNotificationDialog(UpdateNotificationMode.UpdateCompleted, viewModel.AppVersion, changelog: notes), owner, true);
    }

    public async Task CheckForUpdatesAsync(Window owner, MainViewModel viewModel, bool isManual)
    {
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        try
        {
            viewModel.IsCheckingUpdate = true;
            if (isManual)
            {
                viewModel.StatusMessage = "Đang kiểm tra phiên bản mới...";
            }

            _client.ManifestUrl = viewModel.Coordinator.Settings.UpdateManifestUrl;
            var (manifest, error) = await _client.FetchManifestAsync();
            viewModel.IsCheckingUpdate = false;

            if (manifest is null || !string.IsNullOrWhiteSpace(error))
            {
                var message = error ?? "Không kiểm tra được thông tin cập nhật.";
                if (isManual)
                {
                    viewModel.StatusMessage = message;
                    ShowPopupDialog(new UpdateNotificationDialog(UpdateNotificationMode.Error, viewModel.AppVersion, message: message), owner, false);
                }

                return;
            }

            if (!IsNewerVersion(viewModel.AppVersion, manifest.Version))
            {
                viewModel.AvailableUpdateVersion = null;
                if (isManual)
                {
                    viewModel.StatusMessage = $"Bạn đang sử dụng phiên bản mới nhất (v{viewModel.AppVersion}).";
                    ShowPopupDialog(new UpdateNotificationDialog(UpdateNotificationMode.UpToDate, viewModel.AppVersion), owner, false);
                }

                return;
            }

            viewModel.AvailableUpdateVersion = manifest.Version;
            viewModel.StatusMessage = $"Đã có bản cập nhật mới: v{manifest.Version}";

            // Automatic checks respect an ignored version and the remind-later time; manual checks
            // always prompt.
            var settings = viewModel.Coordinator.Settings;
            if (!isManual
                && (string.Equals(settings.IgnoredUpdateVersion, manifest.Version, StringComparison.OrdinalIgnoreCase)
                    || (settings.UpdateRemindAfterUtc is { } remindAfter && DateTime.UtcNow < remindAfter)))
            {
                return;
            }

            if (!isManual && !owner.IsVisible)
            {
                viewModel.NotifyTrayMessage("Có bản cập nhật mới", $"Synolin Download Manager v{manifest.Version} đã sẵn sàng.");
            }

            var notes = !string.IsNullOrWhiteSpace(manifest.Changelog)
                ? manifest.Changelog!
                : (manifest.Notes ?? "Bản cập nhật cải thiện hiệu năng và sửa lỗi.");
            var installed = IsInstalledEdition();
            var packageUrl = installed ? manifest.InstallerUrl : manifest.PortableUrl;
            var packageSha256 = installed ? manifest.InstallerSha256 : manifest.PortableSha256;
            var installTriggered = false;
            var dialog = new UpdateNotificationDialog(
                UpdateNotificationMode.UpdateAvailable,
                viewModel.AppVersion,
                manifest.Version,
                changelog: notes,
                installActionAsync: async progress =>
                {
                    var downloadError = await DownloadAndPrepareInstallAsync(viewModel, manifest.Version, packageUrl, packageSha256, installed, notes, progress);
                    installTriggered = downloadError is null;
                    return downloadError ?? string.Empty;
                });
            ShowPopupDialog(dialog, owner, isManual || !owner.IsVisible);
            if (installTriggered)
            {
                return;
            }

            // No skips this version; Cancel postpones the prompt by 12 hours.
            if (dialog.Result == MessageBoxResult.No)
            {
                settings.IgnoredUpdateVersion = manifest.Version;
                await viewModel.PersistSettingsAsync();
            }
            else if (dialog.Result == MessageBoxResult.Cancel)
            {
                settings.UpdateRemindAfterUtc = DateTime.UtcNow.AddHours(12);
                await viewModel.PersistSettingsAsync();
            }
        }
        finally
        {
            viewModel.IsCheckingUpdate = false;
            _isBusy = false;
        }
    }

    private static bool IsNewerVersion(string currentVersion, string? candidateVersion) =>
        Version.TryParse(currentVersion.TrimStart('v'), out var current)
        && Version.TryParse(candidateVersion?.TrimStart('v'), out var candidate)
        && candidate > current;

    private static void ShowPopupDialog(UpdateNotificationDialog dialog, Window owner, bool forceBringToFront)
    {
        if (owner.IsVisible)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.Owner = null;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
        }

        if (forceBringToFront)
        {
            dialog.ContentRendered += (_, _) =>
            {
                dialog.Topmost = true;
                dialog.Activate();
                dialog.Topmost = false;
            };
        }

        dialog.ShowDialog();
    }

    /// <summary>
    /// Returns null when the install has been handed off and exit requested, otherwise an error
    /// message for the dialog.
    /// </summary>
    private async Task<string?> DownloadAndPrepareInstallAsync(
        MainViewModel viewModel,
        string version,
        string? packageUrl,
        string? packageSha256,
        bool isInstaller,
        string notes,
        IProgress<int> dialogProgress)
    {
        if (string.IsNullOrWhiteSpace(packageUrl))
        {
            return "Không tìm thấy gói cập nhật phù hợp trên máy chủ.";
        }

        var updatesDir = Path.Combine(Path.GetTempPath(), "SynolinDownloadManager", "Updates");
        Directory.CreateDirectory(updatesDir);
        var packagePath = Path.Combine(updatesDir, isInstaller
            ? $"Synolin-DownloadManager-{version}-Setup-x64.exe"
            : $"Synolin-DownloadManager-{version}-x64.zip");

        viewModel.UpdateDownloadPercent = 0;
        try
        {
            var progress = new Progress<int>(percent =>
            {
                dialogProgress.Report(percent);
                viewModel.UpdateDownloadPercent = percent;
                viewModel.StatusMessage = $"Đang tải bản cập nhật v{version}: {percent}%";
            });
            await _client.DownloadPackageAsync(packageUrl, packagePath, packageSha256, progress);

            var settings = viewModel.Coordinator.Settings;
            settings.IgnoredUpdateVersion = null;
            settings.UpdateRemindAfterUtc = null;
            settings.LastNotifiedAppVersion = viewModel.AppVersion;
            settings.PendingUpdateChangelog = notes;
            await viewModel.PrepareForUpdateExitAsync();

            if (isInstaller)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = packagePath,
                    Arguments = $"/S /D={AppContext.BaseDirectory.TrimEnd('\\')}",
                    UseShellExecute = true
                });
                viewModel.TriggerExitApplication();
                return null;
            }

            // The portable package is unpacked beside the updates folder and copied over the app
            // folder by a script that waits for this process to exit, then relaunches it.
            var stageDir = Path.Combine(updatesDir, $"stage_{version}_{Guid.NewGuid():N}");
            System.IO.Compression.ZipFile.ExtractToDirectory(packagePath, stageDir, overwriteFiles: true);
            var appDir = AppContext.BaseDirectory.TrimEnd('\\');
            var exePath = Path.Combine(appDir, "Synolin.DownloadManager.exe");
            var script =
                $"@echo off\r\n" +
                $":wait\r\n" +
                $"tasklist /FI \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
                $"xcopy /E /Y /Q \"{stageDir}\\*\" \"{appDir}\\\" >nul\r\n" +
                $"start \"\" \"{exePath}\" --updated\r\n";
            var scriptPath = Path.Combine(updatesDir, $"apply-update-{Guid.NewGuid():N}.cmd");
            await File.WriteAllTextAsync(scriptPath, script);
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{scriptPath}\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = true
            });
            viewModel.TriggerExitApplication();
            return null;
        }
        catch (Exception ex)
        {
            viewModel.UpdateDownloadPercent = null;
            viewModel.StatusMessage = $"Lỗi cập nhật: {ex.Message}";
            return ex.Message;
        }
    }
}
