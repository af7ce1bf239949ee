/*
 * Puts an icon in the Windows notification area with a context menu. Each menu choice, and a
 * double-click on the icon, becomes a plain event for the app to handle. The only state fed back
 * in is the check mark on the alternate-speed item, plus balloon notifications shown on request.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace Synolin.Torrent.Services;

public sealed class TorrentSystemTrayService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ToolStripMenuItem _altSpeedMenuItem;

    public event Action? OpenRequested;
    public event Action? AddTorrentRequested;
    public event Action? StartAllRequested;
    public event Action? PauseAllRequested;
    public event Action? ToggleAltSpeedRequested;
    public event Action? ExitRequested;

    public TorrentSystemTrayService()
    {
        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add("Mở Synolin Torrent", null, (_, _) => OpenRequested?.Invoke());
        contextMenu.Items.Add("Thêm Torrent / Magnet...", null, (_, _) => AddTorrentRequested?.Invoke());
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Tiếp tục tất cả", null, (_, _) => StartAllRequested?.Invoke());
        contextMenu.Items.Add("Tạm dừng tất cả", null, (_, _) => PauseAllRequested?.Invoke());
        // Kept in a field so UpdateAltSpeedState can set its check mark. Clicking the item only
        // raises the event and leaves the mark to the caller.
        _altSpeedMenuItem = new ToolStripMenuItem("Bật tốc độ phụ", null, (_, _) => ToggleAltSpeedRequested?.Invoke());
        contextMenu.Items.Add(_altSpeedMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Thoát", null, (_, _) => ExitRequested?.Invoke());

        // Visible is set at construction, so the icon appears as soon as the service is created
        // and stays until Dispose.
        _notifyIcon = new NotifyIcon
        {
            Text = "Synolin Torrent",
            Icon = LoadAppIcon(),
            ContextMenuStrip = contextMenu,
            Visible = true,
        };

        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void UpdateAltSpeedState(bool isAltActive)
    {
        _altSpeedMenuItem.Checked = isAltActive;
    }

    public void ShowBalloon(string title, string message)
    {
        try
        {
            // The balloon is requested for 3000 ms, and any failure to show it is swallowed.
            _notifyIcon.ShowBalloonTip(3000, title, message, ToolTipIcon.Info);
        }
        catch
        {
            // Some environments don't support balloon tips; ignore notification failures.
        }
    }

    /// <summary>
    /// Cố gắng tải icon embed từ WPF. Thất bại thì dùng icon mặc định.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        try
        {
            // The icon is read from the application's resources through a pack URI. A missing
            // resource or any exception falls back to the generic system application icon.
            var uri = new Uri("pack://application:,,,/Synolin.Torrent;component/Resources/Icons/app.ico");
            var resource = System.Windows.Application.GetResourceStream(uri);
            if (resource is not null)
            {
                using var stream = resource.Stream;
                return new Icon(stream);
            }
        }
        catch
        {
            // fallback below
        }

        return SystemIcons.Application;
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
