/*
 * Shows a notification-area icon as soon as it is constructed. Its context-menu items and a
 * double-click are turned into events for the owner to handle, and each item raises the event
 * wired beside it. A double-click raises the same event as the first item. Dispose hides the icon
 * before releasing it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Synolin.DownloadManager.Services;

public sealed class SystemTrayService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;

    public event Action? OpenRequested;
    public event Action? AddDownloadRequested;
    public event Action? StartAllRequested;
    public event Action? PauseAllRequested;
    public event Action? ExitRequested;

    public SystemTrayService()
    {
        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add("Mở Synolin Download Manager", null, (_, _) => OpenRequested?.Invoke());
        contextMenu.Items.Add("Thêm lượt tải...", null, (_, _) => AddDownloadRequested?.Invoke());
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Tiếp tục tất cả", null, (_, _) => StartAllRequested?.Invoke());
        contextMenu.Items.Add("Tạm dừng tất cả", null, (_, _) => PauseAllRequested?.Invoke());
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Thoát", null, (_, _) => ExitRequested?.Invoke());

        // Visible is set in the initializer, so the icon appears during construction with no
        // separate call.
        _notifyIcon = new NotifyIcon
        {
            Text = "Synolin Download Manager",
            // No app icon ships yet: the blank system placeholder stands in.
            Icon = SystemIcons.Application,
            ContextMenuStrip = contextMenu,
            Visible = true,
        };

        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void ShowBalloon(string title, string message)
    {
        try
        {
            // The 3000 ms value is the requested display time and the tip uses the info icon.
            _notifyIcon.ShowBalloonTip(3000, title, message, ToolTipIcon.Info);
        }
        catch
        {
            // Some environments don't support balloon tips.
        }
    }

    public void Dispose()
    {
        // Hiding before disposing takes the icon off the tray straight away instead of leaving it
        // until the tray is redrawn.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
