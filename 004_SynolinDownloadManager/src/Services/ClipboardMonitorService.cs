/*
 * Watches the clipboard for download links. Attach hooks the window procedure and registers the
 * window as a clipboard listener. After that, every clipboard update is inspected while IsEnabled
 * is true, and a single-token http, https, ftp or magnet link raises DownloadUrlDetected. Two
 * fields filter the updates: the last reported text is never reported twice in a row, and a URL
 * given to SuppressNextUrl is swallowed once. Dispose unregisters the listener and removes the
 * hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Synolin.DownloadManager.Services;

/// <summary>
/// Watches WM_CLIPBOARDUPDATE on the main window and reports a copied download link (http, https,
/// ftp or magnet) once.
/// </summary>
public sealed class ClipboardMonitorService : IDisposable
{
    private const int WmClipboardUpdate = 0x031D;

    private HwndSource? _hwndSource;
    private string? _lastSeenUrl;
    private string? _suppressedUrl;

    public bool IsEnabled { get; set; }

    public event Action<string>? DownloadUrlDetected;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    public void Attach(Window window, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(window);
        IsEnabled = enabled;

        var interopHelper = new WindowInteropHelper(window);
        // The window's handle must already exist, which happens only after it is created or shown;
        // before that Attach returns without hooking, and only IsEnabled is updated.
        if (interopHelper.Handle == IntPtr.Zero)
        {
            return;
        }

        _hwndSource = HwndSource.FromHwnd(interopHelper.Handle);
        if (_hwndSource is null)
        {
            return;
        }

        _hwndSource.AddHook(WndProc);
        _ = AddClipboardFormatListener(interopHelper.Handle);
    }

    /// <summary>
    /// Used when the app itself is already adding this URL, so the copy does not open a second
    /// dialog.
    /// </summary>
    public void SuppressNextUrl(string url)
    {
        _suppressedUrl = url.Trim();
        // Also setting the last-seen URL means that once the suppression is used up, a later
        // update with the same text is still dropped as a repeat.
        _lastSeenUrl = _suppressedUrl;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmClipboardUpdate && IsEnabled)
        {
            TryInspectClipboard();
        }

        return IntPtr.Zero;
    }

    private void TryInspectClipboard()
    {
        try
        {
            if (!Clipboard.ContainsText())
            {
                return;
            }

            var text = Clipboard.GetText().Trim();
            if (!IsDownloadLink(text))
            {
                return;
            }

            // Suppression is checked before the repeat test and cleared on its first match, so it
            // swallows exactly one clipboard update.
            if (string.Equals(text, _suppressedUrl, StringComparison.Ordinal))
            {
                _suppressedUrl = null;
                return;
            }

            if (string.Equals(text, _lastSeenUrl, StringComparison.Ordinal))
            {
                return;
            }

            _lastSeenUrl = text;
            DownloadUrlDetected?.Invoke(text);
        }
        catch
        {
            // Another app may hold the clipboard open for a moment.
        }
    }

    private static bool IsDownloadLink(string text)
    {
        // Any space or line break rejects the text, so selections holding several links or prose
        // are ignored; a magnet link is accepted on its prefix alone, with no URI parsing.
        if (text.Length == 0 || text.Contains('\n') || text.Contains(' '))
        {
            return false;
        }

        if (text.StartsWith("magnet:?xt=urn:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp);
    }

    public void Dispose()
    {
        if (_hwndSource is not null)
        {
            try
            {
                // A failure here is swallowed so the hook below is still removed and the source
                // released.
                _ = RemoveClipboardFormatListener(_hwndSource.Handle);
            }
            catch
            {
            }

            _hwndSource.RemoveHook(WndProc);
            _hwndSource = null;
        }
    }
}
