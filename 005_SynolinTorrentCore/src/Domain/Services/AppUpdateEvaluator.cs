using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.Core.Domain.Services;

/// <summary>The package to download for this edition: the installer (.exe) or the portable zip.</summary>
public sealed record AppUpdatePackageSelection(string Url, string? Sha256, bool IsInstallerExe);

public static class AppUpdateEvaluator
{
    /// <summary>True when <paramref name="candidateVersion"/> is a higher version; a leading "v" is ignored.</summary>
    public static bool IsNewerVersion(string? currentVersion, string? candidateVersion) =>
        Version.TryParse(currentVersion?.Trim().TrimStart('v', 'V'), out Version? current)
        && Version.TryParse(candidateVersion?.Trim().TrimStart('v', 'V'), out Version? candidate)
        && candidate > current;

    /// <summary>
    /// An automatic check prompts for a newer version unless the user ignored that version or
    /// asked to be reminded later than <paramref name="utcNow"/>.
    /// </summary>
    public static bool ShouldPromptAutoCheck(TorrentAppSettings settings, string currentVersion, AppUpdateManifest manifest, DateTime utcNow) =>
        IsNewerVersion(currentVersion, manifest.Version)
        && !string.Equals(settings.IgnoredUpdateVersion, manifest.Version, StringComparison.OrdinalIgnoreCase)
        && !(settings.UpdateRemindAfterUtc is { } remindAfter && utcNow < remindAfter);

    /// <summary>
    /// The installed edition takes the installer and the portable one the zip; the manifest's
    /// plain url is the fallback for either. Null when the manifest names no package.
    /// </summary>
    public static AppUpdatePackageSelection? SelectPackageForEdition(AppUpdateManifest manifest, bool isInstalledEdition)
    {
        string? url = isInstalledEdition ? manifest.InstallerUrl : manifest.PortableUrl;
        if (!string.IsNullOrWhiteSpace(url))
            return new AppUpdatePackageSelection(url, isInstalledEdition ? manifest.InstallerSha256 : manifest.PortableSha256, isInstalledEdition);
        if (string.IsNullOrWhiteSpace(manifest.Url)) return null;
        bool isExe = manifest.Url.Split('?')[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        return new AppUpdatePackageSelection(manifest.Url, manifest.Sha256, isExe);
    }

    /// <summary>
    /// A cmd script that waits for process <paramref name="processId"/> to exit, copies the
    /// unpacked package over the app folder and starts the app again with --updated.
    /// </summary>
    public static string BuildPortableUpdateBatchScript(int processId, string stageDirectory, string appDirectory, string exeName)
    {
        string appDir = appDirectory.TrimEnd('\\', '/');
        return "@echo off\r\n" +
               ":wait\r\n" +
               $"tasklist /FI \"PID eq {processId}\" | find \"{processId}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
               $"xcopy /E /Y /Q \"{stageDirectory}\\*\" \"{appDir}\\\" >nul\r\n" +
               $"start \"\" \"{appDir}\\{exeName}\" --updated\r\n";
    }
}
