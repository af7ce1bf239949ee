/*
 * Shows the media grabber and returns the jobs built from the user's selection to the opener
 * through StreamsConfirmed. If the view model starts with a page or playlist URL, analysis runs
 * automatically on Loaded.
 */
using System.Windows;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views
{
    public partial class MediaGrabberDialog : Window
    {
        public MediaGrabberViewModel ViewModel { get; }
        /// <summary>
        /// Raised only with a non-empty job list, and the dialog closes right after.
        /// </summary>
        public event Action<IReadOnlyList<Core.Domain.Models.DownloadJob>>? StreamsConfirmed;

        public MediaGrabberDialog(MediaGrabberViewModel viewModel)
        {
            InitializeComponent();
            Synolin.UI.Helpers.MaximizedWindowInset.Attach(this, RootGrid);
            ViewModel = viewModel;
            DataContext = viewModel;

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
            // An empty selection does nothing and leaves the dialog open.
            if (jobs.Count > 0)
            {
                StreamsConfirmed?.Invoke(jobs);
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
