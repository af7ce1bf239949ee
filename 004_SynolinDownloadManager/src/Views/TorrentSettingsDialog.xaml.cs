/*
 * Modal torrent settings editor. Save returns true so the caller applies the view model's rebuilt
 * settings to the engine; Cancel returns false.
 */
using System.Windows;
using Synolin.DownloadManager.ViewModels;
using Synolin.UI.Helpers;

namespace Synolin.DownloadManager.Views;

public partial class TorrentSettingsDialog : Window
{
    public TorrentSettingsViewModel ViewModel { get; }

    public TorrentSettingsDialog(TorrentSettingsViewModel viewModel)
    {
        InitializeComponent();
        MaximizedWindowInset.Attach(this, RootGrid);
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
