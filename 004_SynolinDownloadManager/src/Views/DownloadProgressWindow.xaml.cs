/*
 * Shows a DownloadProgressViewModel and disposes it when the window closes.
 */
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
        // Every close path disposes the view model, so it must not be given to another window
        // afterwards.
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
