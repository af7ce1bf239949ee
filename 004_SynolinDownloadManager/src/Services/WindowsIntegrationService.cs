using Microsoft.Win32;

namespace Synolin.DownloadManager.Services;

public static class WindowsIntegrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "SynolinDownloadManager";
    private const string ProtocolScheme = "felixdm";

    /// <summary>
    /// Adds or removes the per-user start-up entry (started with --background) and registers the
    /// felixdm:// protocol for the current executable.
    /// </summary>
    public static void ConfigureStartupAndProtocol(bool runOnStartup)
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

            using var protocolKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolScheme}");
            protocolKey.SetValue(string.Empty, "URL:Synolin Download Manager");
            protocolKey.SetValue("URL Protocol", string.Empty);
            using var commandKey = protocolKey.CreateSubKey(@"shell\open\command");
            commandKey.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
        }
        catch
        {
            // Registry writes can be blocked by policy; the app runs without them.
        }
    }
}
