/*
 * Helps the user install the bundled unpacked extension by hand. The extension folder path is
 * passed to the caller's callback, the folder is opened in Explorer, and then the chosen browser
 * is started on its extensions page. Every step uses the same resolved folder path. The browser is
 * found by probing fixed install paths under Program Files, Program Files (x86) and the local
 * application data folder.
 */
using System.Diagnostics;
using System.IO;

namespace Synolin.DownloadManager.Services;

public enum SupportedBrowserKind
{
    Chrome,
    Edge
}

public static class BrowserExtensionLauncherService
{
    /// <summary>
    /// The unpacked browser extension ships in the BrowserExtension folder beside the executable.
    /// </summary>
    public static string ResolveExtensionDirectory() =>
        Path.Combine(AppContext.BaseDirectory, "BrowserExtension");

    /// <summary>
    /// Copies the extension folder path through the callback, opens the folder and then the
    /// browser's extensions page. False when the browser executable is not found.
    /// </summary>
    public static bool TryLaunchBrowserExtensionsAndFolder(SupportedBrowserKind kind, Action<string> copyPath)
    {
        // The path is handed over and the folder opened before the browser lookup, so both still
        // happen when the method then returns false.
        var directory = ResolveExtensionDirectory();
        copyPath(directory);
        OpenExtensionFolderInExplorer();

        var executable = FindBrowserExecutable(kind);
        if (executable is null)
        {
            return false;
        }

        var page = kind == SupportedBrowserKind.Edge ? "edge://extensions/" : "chrome://extensions/";
        try
        {
            // With a full executable path known, shell execution is not needed; the extensions
            // page goes to the browser as its only command-line argument.
            Process.Start(new ProcessStartInfo(executable, page) { UseShellExecute = false });
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void OpenExtensionFolderInExplorer()
    {
        var directory = ResolveExtensionDirectory();
        // The folder is created first so the path handed to Explorer exists; any failure to start
        // Explorer is swallowed.
        Directory.CreateDirectory(directory);
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private static string? FindBrowserExecutable(SupportedBrowserKind kind)
    {
        var relative = kind == SupportedBrowserKind.Edge
            ? Path.Combine("Microsoft", "Edge", "Application", "msedge.exe")
            : Path.Combine("Google", "Chrome", "Application", "chrome.exe");
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        // Roots are tried in array order and the first existing executable wins; a root that comes
        // back empty is skipped so it is never combined into a bare relative path.
        return roots.Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.Combine(r, relative))
            .FirstOrDefault(File.Exists);
    }
}
