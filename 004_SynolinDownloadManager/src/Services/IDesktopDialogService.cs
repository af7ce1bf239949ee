namespace Synolin.DownloadManager.Services;

public interface IDesktopDialogService
{
    /// <summary>
    /// Returns null when the user cancels.
    /// </summary>
    string? PickFolder(string? currentFolder);
    IReadOnlyList<string> PickMediaFiles(string? initialDirectory);
    void SetClipboardText(string text);
}
