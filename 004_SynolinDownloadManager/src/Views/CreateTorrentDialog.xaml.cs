/*
 * Dialog that creates and saves a torrent through CreateTorrentViewModel. It closes with a true
 * result only when a saved path comes back.
 */
using Synolin.DownloadManager.ViewModels;
using Synolin.UI.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Synolin.DownloadManager.Views;

public partial class CreateTorrentDialog : Window
{
    public CreateTorrentViewModel ViewModel { get; }

    public CreateTorrentDialog(CreateTorrentViewModel viewModel)
    {
        InitializeComponent();
        MaximizedWindowInset.Attach(this, RootGrid);
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var outputPath = await ViewModel.CreateAndSaveAsync();
        // A null or blank path means nothing was saved, so the dialog stays open.
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            DialogResult = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Stops any running work before the window goes away.
        ViewModel.CancelOperation();
        Close();
    }
}
