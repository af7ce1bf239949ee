/*
 * Runs torrent creation from a dialog that closes with a true result only when CreateAndSaveAsync
 * returns a non-blank output.
 */
using Synolin.Torrent.ViewModels;
using Synolin.UI.Helpers;
using System.Windows;

namespace Synolin.Torrent.Views;

public partial class CreateTorrentDialog : Window
{
    public CreateTorrentDialog(CreateTorrentViewModel viewModel)
    {
        InitializeComponent();
        MaximizedWindowInset.Attach(this, RootGrid);
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public CreateTorrentViewModel ViewModel { get; }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var output = await ViewModel.CreateAndSaveAsync();
        if (!string.IsNullOrWhiteSpace(output))
        {
            DialogResult = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The running operation is cancelled before the dialog closes, so it does not go on after
        // the dialog is gone.
        ViewModel.CancelOperation();
        Close();
    }
}
