using System.Windows;
using Synolin.DownloadManager.ViewModels;
using Synolin.UI.Helpers;

namespace Synolin.DownloadManager.Views;

public partial class DownloadProgressWindow : Window
{
    private readonly DownloadProgressViewModel _viewModel;

    public DownloadProgressWindow(DownloadProgressViewModel viewModel)
    {
        InitializeComponent();
        MaximizedWindowInset.Attach(this, RootGrid);

        _viewModel = viewModel;
        DataContext = viewModel;
        // The view model is disposed when the window closes, so a closed window must not be shown
        // again.
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
