/*
 * Pairs one download category with an editable folder path for binding. The generated Browse
 * command asks the dialog service for a folder, starting from the current path, and keeps the
 * answer.
 */
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synolin.DownloadManager.ViewModels;

public partial class CategoryFolderSettingViewModel : ObservableObject
{
    private readonly IDesktopDialogService _dialogService;

    [ObservableProperty]
    private string _folderPath;

    public DownloadCategory Category { get; }

    public string CategoryName => FormatHelper.FormatCategory(Category);

    public CategoryFolderSettingViewModel(
        DownloadCategory category,
        string folderPath,
        IDesktopDialogService dialogService)
    {
        Category = category;
        _folderPath = folderPath;
        _dialogService = dialogService;
    }

    [RelayCommand]
    private void Browse()
    {
        var selectedPath = _dialogService.PickFolder(FolderPath);

        // A null, empty or whitespace result leaves the existing path untouched.
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            // Assigning through the generated property, not the field, raises the change
            // notification.
            FolderPath = selectedPath;
        }
    }
}
