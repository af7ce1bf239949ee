/*
 * Declares the open-file, save-file, folder and yes/no prompts the torrent code calls, with
 * nullable string results for the pickers.
 */
namespace Synolin.DownloadManager.Services;

public interface ITorrentDialogService
{
    string? PickOpenFile(string title, string filter, string? initialDirectory = null);
    string? PickFolder(string? currentFolder);
    string? PickSaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null);
    bool Confirm(string title, string message);
}
