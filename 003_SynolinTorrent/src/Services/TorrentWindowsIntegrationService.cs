using Microsoft.Win32;

namespace Synolin.Torrent.Services;

/// <summary>
/// Per-user (HKCU) Windows integration: the start-up entry (started with --background) and the
/// .torrent file association plus the magnet: protocol handler, both opening this executable with
/// the file or link as its argument.
/// </summary>
public static class TorrentWindowsIntegrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "SynolinTorrent";
    private const string ClassesKeyPath = @"Software\Classes";
    private const string TorrentExtension = ".torrent";
    private const string TorrentProgId = "SynolinTorrent.torrent";
    private const string MagnetScheme = "magnet";

    public static void ApplyIntegration(bool runOnStartup, bool associateMagnetAndTorrentFiles)
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using (var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (runOnStartup)
                {
                    runKey.SetValue(RunValueName, $"\"{exePath}\" --background");
                }
                else
                {
                    runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
            }

            using var classesKey = Registry.CurrentUser.CreateSubKey(ClassesKeyPath);
            var openCommand = $"\"{exePath}\" \"%1\"";
            if (associateMagnetAndTorrentFiles)
            {
                using (var progIdKey = classesKey.CreateSubKey(TorrentProgId))
                {
                    progIdKey.SetValue(string.Empty, "Torrent file");
                    using var iconKey = progIdKey.CreateSubKey("DefaultIcon");
                    iconKey.SetValue(string.Empty, $"\"{exePath}\",0");
                    using var commandKey = progIdKey.CreateSubKey(@"shell\open\command");
                    commandKey.SetValue(string.Empty, openCommand);
                }

                using (var extensionKey = classesKey.CreateSubKey(TorrentExtension))
                {
                    extensionKey.SetValue(string.Empty, TorrentProgId);
                }

                using var magnetKey = classesKey.CreateSubKey(MagnetScheme);
                magnetKey.SetValue(string.Empty, "URL:Magnet link");
                magnetKey.SetValue("URL Protocol", string.Empty);
                using var magnetCommandKey = magnetKey.CreateSubKey(@"shell\open\command");
                magnetCommandKey.SetValue(string.Empty, openCommand);
            }
            else
            {
                // Only entries that point at this program are removed; another client's
                // association is left alone.
                classesKey.DeleteSubKeyTree(TorrentProgId, throwOnMissingSubKey: false);
                using (var extensionKey = classesKey.OpenSubKey(TorrentExtension, writable: true))
                {
                    if (extensionKey?.GetValue(string.Empty) as string == TorrentProgId)
                    {
                        extensionKey.DeleteValue(string.Empty, throwOnMissingValue: false);
                    }
                }

                string? magnetCommand;
                using (var magnetCommandKey = classesKey.OpenSubKey($@"{MagnetScheme}\shell\open\command"))
                {
                    magnetCommand = magnetCommandKey?.GetValue(string.Empty) as string;
                }

                if (string.Equals(magnetCommand, openCommand, StringComparison.OrdinalIgnoreCase))
                {
                    classesKey.DeleteSubKeyTree(MagnetScheme, throwOnMissingSubKey: false);
                }
            }
        }
        catch
        {
            // Registry writes can be blocked by policy; the app runs without them.
        }
    }
}
