/*
 * Declares the dialogs and clipboard access that view models call: open, folder and save pickers
 * with nullable results, error and info messages, a yes/no confirmation, and setting clipboard
 * text.
 */
namespace Synolin.Torrent.Services;

public interface ITorrentDialogService
{
    string? PickOpenFile(string title, string filter, string? initialDirectory = null);
    string? PickFolder(string? currentFolder = null);
    string? PickSaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null);
    void ShowError(string title, string message);
    void ShowInfo(string title, string message);
    bool Confirm(string title, string message);
    void SetClipboardText(string text);
}
