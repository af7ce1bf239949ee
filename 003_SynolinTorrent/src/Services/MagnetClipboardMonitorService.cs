/*
 * Watches the clipboard through a window message hook and raises MagnetDetected when newly copied
 * text yields a magnet link. Attach registers the window as a clipboard listener. Each update
 * message, while IsEnabled is set, reads the text and checks it against the last magnet seen and a
 * one-shot suppressed magnet before firing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Synolin.Torrent.Core.Domain.Services;

namespace Synolin.Torrent.Services;

/// <summary>
/// Phát hiện magnet mới vừa được copy gần đây bằng cơ chế chỉ đọc clipboard sau khi
/// nhận thông điệp WM_CLIPBOARDUPDATE từ cửa sổ chính của WPF.
/// </summary>
public sealed class MagnetClipboardMonitorService : IDisposable
{
    private const int WmClipboardUpdate = 0x031D;

    private HwndSource? _hwndSource;
    private string? _lastSeenMagnet;
    private string? _suppressedMagnet;

    public bool IsEnabled { get; set; }

    public event Action<string>? MagnetDetected;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    /// <summary>
    /// The window's handle must already exist. If called earlier, it returns having only set
    /// IsEnabled, and no updates are ever received.
    /// </summary>
    public void Attach(Window window, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(window);
        IsEnabled = enabled;

        var interopHelper = new WindowInteropHelper(window);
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
    /// Used for a magnet the app puts on the clipboard itself. The next update with exactly that
    /// text is skipped once, and because it also becomes the last seen magnet, later repeats stay
    /// silent too.
    /// </summary>
    public void SuppressNext(string magnet)
    {
        _suppressedMagnet = magnet;
        _lastSeenMagnet = magnet;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The message is never marked handled, so other hooks still see it.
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

            var text = Clipboard.GetText();
            if (!MagnetAndTorrentInputParser.TryExtractMagnetUri(text, out var magnet))
            {
                return;
            }

            if (string.Equals(magnet, _suppressedMagnet, StringComparison.Ordinal))
            {
                _suppressedMagnet = null;
                return;
            }

            // Copying the same magnet twice in a row raises the event only once; the comparison is
            // ordinal.
            if (string.Equals(magnet, _lastSeenMagnet, StringComparison.Ordinal))
            {
                return;
            }

            _lastSeenMagnet = magnet;
            MagnetDetected?.Invoke(magnet!);
        }
        catch
        {
            // Clipboard có thể bị app khác khóa tạm thời; bỏ qua để không ảnh hưởng luồng chính.
        }
    }

    /// <summary>
    /// Removes the listener and the hook. Once _hwndSource is null, a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_hwndSource is not null)
        {
            try
            {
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
