using System.Windows;
using System.Windows.Controls;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views;

public partial class AddDownloadDialog : Window
{
    /// <summary>
    /// Raised with the built jobs and whether they should start now, just before the dialog closes.
    /// </summary>
    public event Action<IReadOnlyList<DownloadJob>, bool>? JobsConfirmed;

    public AddDownloadViewModel ViewModel { get; }

    public bool StartImmediately { get; private set; }

    public AddDownloadDialog(AddDownloadViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;

        // A prefilled single URL with no known size is probed once on load; batch mode and already
        // probed sizes skip it.
        Loaded += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(ViewModel.UrlInput)
                && !ViewModel.IsBatchMode
                && ViewModel.ProbedSizeBytes <= 0)
            {
                await ViewModel.ProbeUrlCommand.ExecuteAsync(null);
            }
        };
    }

    private void FileNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only typing by the user marks the name as edited, so programmatic updates from probing
        // do not lock the name.
        if (sender is TextBox { IsKeyboardFocused: true })
        {
            ViewModel.MarkFileNameEdited();
        }
    }

    private void StartNow_Click(object sender, RoutedEventArgs e)
    {
        StartImmediately = true;
        JobsConfirmed?.Invoke(ViewModel.BuildJobs(true), true);
        Close();
    }

    private void QueueLater_Click(object sender, RoutedEventArgs e)
    {
        StartImmediately = false;
        JobsConfirmed?.Invoke(ViewModel.BuildJobs(false), false);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
