/*
 * Implements the desktop dialog contract with WPF shell dialogs: a single-folder picker, a
 * multi-select media file picker and a clipboard writer. Each picker opens in the given folder
 * only when that folder exists. Cancelling gives null from the folder picker and an empty list
 * from the file picker.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Synolin.DownloadManager.Services;

public sealed class DesktopDialogService : IDesktopDialogService
{
    public string? PickFolder(string? currentFolder)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Chọn thư mục",
            Multiselect = false,
        };

        // A missing or blank folder is ignored, so the dialog opens at its own default location.
        if (!string.IsNullOrWhiteSpace(currentFolder) && Directory.Exists(currentFolder))
        {
            dialog.InitialDirectory = currentFolder;
        }

        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public IReadOnlyList<string> PickMediaFiles(string? initialDirectory)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Chọn tệp media",
            Filter = "Tệp media|*.ts;*.mp4;*.mkv;*.m4a;*.mp3;*.webm;*.mov;*.avi;*.flv|Tất cả tệp|*.*",
            Multiselect = true,
        };

        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // FileNames holds every selected file, and cancelling returns an empty array rather than
        // null.
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    public void SetClipboardText(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch
        {
            // The clipboard can be held open by another process.
        }
    }
}
