using System.Windows;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views;

public partial class MediaGrabberDialog : Window
{
    public MediaGrabberViewModel ViewModel { get; }

    public event Action<IReadOnlyList<DownloadJob>>? StreamsConfirmed;

    public MediaGrabberDialog(MediaGrabberViewModel viewModel)
    {
        InitializeComponent();
        Synolin.UI.Helpers.MaximizedWindowInset.Attach(this, RootGrid);
        ViewModel = viewModel;
        DataContext = viewModel;

        // A URL passed in at construction is analyzed as soon as the window loads; an empty one
        // waits for user input.
        Loaded += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(ViewModel.PageOrPlaylistUrl))
            {
                await ViewModel.AnalyzeUrlCommand.ExecuteAsync(null);
            }
        };
    }

    private void DownloadSelected_Click(object sender, RoutedEventArgs e)
    {
        var jobs = ViewModel.BuildJobsForSelection();
        // With nothing selected the dialog stays open and no event is raised.
        if (jobs.Count > 0)
        {
            StreamsConfirmed?.Invoke(jobs);
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
