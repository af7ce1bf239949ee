/*
 * Dialog around an AddDownloadViewModel that probes a prefilled URL on load. It hands the built
 * jobs to JobsConfirmed subscribers before closing, with a flag for starting now or queueing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views;

public partial class AddDownloadDialog : Window
{
    public AddDownloadViewModel ViewModel { get; }

    public bool StartImmediately { get; private set; }

    /// <summary>
    /// Raised with the built jobs and whether they should start now, just before the dialog closes.
    /// </summary>
    public event Action<IReadOnlyList<DownloadJob>, bool>? JobsConfirmed;

    public AddDownloadDialog(AddDownloadViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        Loaded += async (_, _) =>
        {
            // Probes only a single prefilled URL with no known size yet, so a size that was
            // already probed is not fetched again.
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
        // Only typing with keyboard focus marks the name as user-edited, so text set through
        // binding does not.
        if (sender is TextBox tb && tb.IsKeyboardFocused)
        {
            ViewModel.MarkFileNameEdited();
        }
    }

    private void StartNow_Click(object sender, RoutedEventArgs e)
    {
        // StartImmediately is set before the event is raised so handlers can read it. Cancel
        // closes without raising the event.
        StartImmediately = true;
        JobsConfirmed?.Invoke(ViewModel.BuildJobs(startNow: true), true);
        Close();
    }

    private void QueueLater_Click(object sender, RoutedEventArgs e)
    {
        StartImmediately = false;
        JobsConfirmed?.Invoke(ViewModel.BuildJobs(startNow: false), false);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
