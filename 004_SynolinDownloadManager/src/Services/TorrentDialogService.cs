/*
 * Implements the torrent dialog contract with WPF file and folder dialogs and message boxes. It
 * also has error, info and clipboard helpers that the interface does not declare. Each picker
 * opens in the given folder only when that folder exists and returns null when cancelled. Confirm
 * reports true only for Yes.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;

namespace Synolin.DownloadManager.Services;

public sealed class TorrentDialogService : ITorrentDialogService
{
    public string? PickOpenFile(string title, string filter, string? initialDirectory = null)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
        };

        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // The chosen path is read only when ShowDialog returned true; any other outcome gives
        // null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickSaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null)
    {
        // The default name fills the file name box in advance, and the filter uses the dialog's
        // label|pattern pairs separated by pipes.
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = defaultFileName,
        };

        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickFolder(string? initialDirectory = null)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Chọn thư mục",
            Multiselect = false,
        };

        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// ShowError and ShowInfo differ only in their icon, and both block until the box is closed.
    /// </summary>
    public void ShowError(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public void ShowInfo(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public bool Confirm(string title, string message)
    {
        // Any result other than Yes returns false.
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public void SetClipboardText(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch
        {
            // Ignore clipboard lock issues.
        }
    }
}
