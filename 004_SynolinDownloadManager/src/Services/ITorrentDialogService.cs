namespace Synolin.DownloadManager.Services;

public interface ITorrentDialogService
{
    /// <summary>
    /// Returns null or blank when the user cancels.
    /// </summary>
    string? PickOpenFile(string title, string filter, string? initialDirectory = null);
    string? PickFolder(string? currentFolder);
    bool Confirm(string title, string message);
}
