/*
 * Runs the in-app update flow: it fetches an update manifest, compares its version with the
 * running one, asks the user through UpdateNotificationDialog, and on consent downloads a package
 * and hands over to an installer or a script before asking the app to exit. State passes between
 * runs through the engine settings. Before exiting, the download path records the changelog and
 * the current version, and on the next start ShowPostUpdateNoticeIfNeededAsync reads them, shows a
 * completion dialog and clears them. Ignore and remind-later choices go into the same settings and
 * are fed to AppUpdateEvaluator on later automatic checks.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Infrastructure.Http;
using Synolin.Torrent.Services;
using Synolin.Torrent.ViewModels;
using Synolin.Torrent.Views;

namespace Synolin.Torrent.Services;

public sealed class AppUpdateOrchestrator
{
    /// <summary>
    /// Reused for every check and download; its ManifestUrl is reassigned from settings before each
    /// fetch, so a changed setting takes effect on the next check.
    /// </summary>
    private readonly AppUpdateClient _client = new();
    /// <summary>
    /// Stops a second check from starting while one is running, including while its dialog is open,
    /// because the flag is cleared only when the whole check ends.
    /// </summary>
    private bool _isBusy;

    /// <summary>Bản portable (zip) không có uninstall.exe.</summary>
    public static bool IsInstalledEdition() =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "uninstall.exe"));

    /// <summary>
    /// Shows the completion dialog when the app was started after an update, when a changelog is
    /// still pending, or when the running version is newer than LastNotifiedAppVersion as
    /// IsNewerVersion judges it. For example, last notified 1.2.0 and running 1.3.0 shows it, while
    /// equal versions with no pending notes show nothing.
    /// </summary>
    public async Task ShowPostUpdateNoticeIfNeededAsync(Window owner, MainViewModel viewModel, bool startedAfterUpdate)
    {
        var settings = viewModel.Engine.Settings;
        var hasPending = !string.IsNullOrWhiteSpace(settings.PendingUpdateChangelog);
        var updatedSinceLastNotice = !string.IsNullOrWhiteSpace(settings.LastNotifiedAppVersion)
                                     && AppUpdateEvaluator.IsNewerVersion(settings.LastNotifiedAppVersion, viewModel.AppVersion);

        if (!startedAfterUpdate && !hasPending && !updatedSinceLastNotice)
        {
            // On a first run with no recorded version, the current version is stored silently so
            // the next version bump can be detected.
            if (string.IsNullOrWhiteSpace(settings.LastNotifiedAppVersion))
            {
                settings.LastNotifiedAppVersion = viewModel.AppVersion;
                await viewModel.PersistStateAsync();
            }

            return;
        }

        var notes = settings.PendingUpdateChangelog;
        settings.LastNotifiedAppVersion = viewModel.AppVersion;
        settings.PendingUpdateChangelog = null;
        settings.IgnoredUpdateVersion = null;
        settings.UpdateRemindAfterUtc = null;
        // Settings are saved before the dialog is shown, so the notice is not repeated on the next
        // start even if the app closes while the dialog is open.
        await viewModel.PersistStateAsync();

        viewModel.StatusMessage = $"Đã cập nhật thành công lên phiên bản v{viewModel.AppVersion}.";
        var dialog = new UpdateNotificationDialog(
            UpdateNotificationMode.UpdateCompleted,
            viewModel.AppVersion,
            notes: notes);
        ShowPopupDialog(dialog, owner, forceBringToFront: true);
    }

    /// <summary>
    /// isManualCheck sets how quiet the check is. A manual check reports errors and up-to-date
    /// results in the status text and a dialog. An automatic check returns silently in those cases
    /// and prompts only when ShouldPromptAutoCheck allows it.
    /// </summary>
    public async Task CheckForUpdatesAsync(Window owner, MainViewModel viewModel, bool isManualCheck)
    {
        // A call made during another check returns at once, with no feedback.
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        viewModel.IsCheckingUpdate = true;
        if (isManualCheck)
        {
            viewModel.StatusMessage = "Đang kiểm tra phiên bản mới...";
        }

        AppUpdateManifest? manifest;
        string? error;
        try
        {
            _client.ManifestUrl = viewModel.Engine.Settings.UpdateManifestUrl;
            (manifest, error) = await _client.FetchManifestAsync();
        }
        finally
        {
            // Reset in finally so the checking indicator turns off even if the fetch throws.
            viewModel.IsCheckingUpdate = false;
        }

        try
        {
            // A returned error wins even if a manifest was parsed. A null manifest with no error
            // gets the generic message.
            if (manifest is null || !string.IsNullOrWhiteSpace(error))
            {
                var message = error ?? "Không kiểm tra được thông tin cập nhật.";
                if (isManualCheck)
                {
                    viewModel.StatusMessage = message;
                    ShowPopupDialog(new UpdateNotificationDialog(
                        UpdateNotificationMode.Error,
                        viewModel.AppVersion,
                        errorMessage: message), owner, false);
                }

                return;
            }

            if (!AppUpdateEvaluator.IsNewerVersion(viewModel.AppVersion, manifest.Version))
            {
                viewModel.AvailableUpdateVersion = null;
                if (isManualCheck)
                {
                    viewModel.StatusMessage = $"Bạn đang sử dụng phiên bản mới nhất (v{viewModel.AppVersion}).";
                    ShowPopupDialog(new UpdateNotificationDialog(
                        UpdateNotificationMode.UpToDate,
                        viewModel.AppVersion), owner, false);
                }

                return;
            }

            // These are set before the auto-check gate, so they show even when the prompt itself
            // is held back by an ignore or remind-later setting.
            viewModel.AvailableUpdateVersion = manifest.Version;
            viewModel.StatusMessage = $"Đã có bản cập nhật mới: v{manifest.Version}";

            var settings = viewModel.Engine.Settings;
            if (!isManualCheck && !AppUpdateEvaluator.ShouldPromptAutoCheck(
                    settings,
                    viewModel.AppVersion,
                    manifest,
                    DateTime.UtcNow))
            {
                return;
            }

            if (!isManualCheck && !owner.IsVisible)
            {
                viewModel.NotifyTray("Có bản cập nhật mới",
                    $"Synolin Torrent v{manifest.Version} đã sẵn sàng.");
            }

            // The notes fall back from Changelog to Notes and then to a fixed message. The chosen
            // text is also what gets saved as the pending changelog after a successful download.
            var notes = !string.IsNullOrWhiteSpace(manifest.Changelog)
                ? manifest.Changelog!
                : (manifest.Notes ?? "Bản cập nhật cải thiện hiệu năng và sửa lỗi.");
            // Set inside the dialog's download callback, which runs while ShowDialog blocks. If it
            // is true, the installer or script has already been started and exit has been
            // requested, so no choice is recorded.
            var installTriggered = false;
            var dialog = new UpdateNotificationDialog(
                UpdateNotificationMode.UpdateAvailable,
                viewModel.AppVersion,
                manifest.Version,
                notes: notes,
                downloadAndInstallAsync: async progress =>
                {
                    var downloadError = await DownloadAndPrepareInstallAsync(viewModel, manifest, notes, progress);
                    if (downloadError is null)
                    {
                        installTriggered = true;
                    }

                    return downloadError;
                });
            ShowPopupDialog(dialog, owner, isManualCheck || !owner.IsVisible);
            if (installTriggered)
            {
                return;
            }

            // No stores the version as ignored. Cancel sets a 12-hour delay, so a cancel at 08:00
            // UTC holds off automatic prompts until 20:00 UTC. Any other result saves nothing.
            if (dialog.Result == MessageBoxResult.No)
            {
                settings.IgnoredUpdateVersion = manifest.Version;
                await viewModel.PersistStateAsync();
            }
            else if (dialog.Result == MessageBoxResult.Cancel)
            {
                settings.UpdateRemindAfterUtc = DateTime.UtcNow.AddHours(12);
                await viewModel.PersistStateAsync();
            }
        }
        finally
        {
            _isBusy = false;
        }
    }

    /// <summary>
    /// When the owner is hidden, the dialog is left unowned, centred on screen and shown in the
    /// taskbar so it can still be found. Otherwise it centres over the owner. ShowDialog blocks the
    /// caller until the dialog closes.
    /// </summary>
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
            // Setting Topmost briefly after the first render, then clearing it, raises the dialog
            // above other windows without keeping it on top.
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
    /// Returns null once an installer or update script has been launched and exit has been
    /// requested. Otherwise it returns an error message for the dialog to show; exceptions are
    /// caught and turned into that message.
    /// </summary>
    private async Task<string?> DownloadAndPrepareInstallAsync(
        MainViewModel viewModel,
        AppUpdateManifest manifest,
        string notes,
        IProgress<int>? dialogProgress)
    {
        var selection = AppUpdateEvaluator.SelectPackageForEdition(manifest, IsInstalledEdition());
        if (selection is null)
        {
            return "Không tìm thấy gói cập nhật phù hợp trên máy chủ.";
        }

        var updatesDir = Path.Combine(Path.GetTempPath(), "SynolinTorrent", "Updates");
        Directory.CreateDirectory(updatesDir);
        // The file name depends only on the version and package type, so a repeated attempt for
        // the same version writes to the same path.
        var file = selection.IsInstallerExe
            ? $"Synolin-Torrent-{manifest.Version}-Setup-x64.exe"
            : $"Synolin-Torrent-{manifest.Version}-x64.zip";
        var packagePath = Path.Combine(updatesDir, file);

        viewModel.UpdateDownloadPercent = 0;
        viewModel.StatusMessage = $"Đang tải bản cập nhật v{manifest.Version}...";

        try
        {
            var progress = new Progress<int>(percent =>
            {
                dialogProgress?.Report(percent);
                viewModel.UpdateDownloadPercent = percent;
                viewModel.StatusMessage = $"Đang tải bản cập nhật v{manifest.Version}: {percent}%";
            });
            await _client.DownloadPackageAsync(selection.Url, packagePath, selection.Sha256, progress);

            // Settings are saved before anything is launched. The notes become
            // PendingUpdateChangelog, which ShowPostUpdateNoticeIfNeededAsync shows and clears on
            // the next start.
            var settings = viewModel.Engine.Settings;
            settings.IgnoredUpdateVersion = null;
            settings.UpdateRemindAfterUtc = null;
            settings.LastNotifiedAppVersion = viewModel.AppVersion;
            settings.PendingUpdateChangelog = notes;
            await viewModel.PersistStateAsync();

            if (selection.IsInstallerExe)
            {
                // BaseDirectory ends with a backslash. It is trimmed so the /D= argument carries
                // the bare folder path.
                var installRoot = AppContext.BaseDirectory.TrimEnd('\\');
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = packagePath,
                    Arguments = $"/S /D={installRoot}",
                    UseShellExecute = true
                });
                viewModel.TriggerExitApplication();
                return null;
            }

            // A GUID in the folder name keeps each extraction apart from earlier attempts for the
            // same version.
            var stageDir = Path.Combine(updatesDir, $"stage_{manifest.Version}_{Guid.NewGuid():N}");
            System.IO.Compression.ZipFile.ExtractToDirectory(packagePath, stageDir, overwriteFiles: true);

            // The script is built from this process id, the staging folder, the app folder and the
            // executable name. It is run hidden through cmd.exe just before the app asks to exit.
            var script = AppUpdateEvaluator.BuildPortableUpdateBatchScript(
                Environment.ProcessId,
                stageDir,
                AppContext.BaseDirectory,
                "Synolin.Torrent.exe");
            var scriptPath = Path.Combine(updatesDir, $"apply-update-{Guid.NewGuid():N}.cmd");
            await File.WriteAllTextAsync(scriptPath, script);

            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{scriptPath}\"",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(startInfo);
            viewModel.TriggerExitApplication();
            return null;
        }
        catch (Exception ex)
        {
            // Setting the percentage to null clears the download progress. The message is both
            // shown in the status text and returned to the dialog.
            viewModel.UpdateDownloadPercent = null;
            viewModel.StatusMessage = $"Lỗi cập nhật: {ex.Message}";
            return ex.Message;
        }
    }
}
