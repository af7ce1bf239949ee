/*
 * Hosts the add-torrent view model in a dialog. Input supplied at creation is inspected once the
 * window loads, and a committed record is raised through TorrentAdded before the dialog closes.
 */
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.ViewModels;
using System.Windows;
using Synolin.UI.Helpers;

namespace Synolin.Torrent.Views;

public partial class AddTorrentDialog : Window
{
    public AddTorrentDialog(AddTorrentViewModel viewModel)
    {
        InitializeComponent();
        MaximizedWindowInset.Attach(this, RootGrid);
        ViewModel = viewModel;
        DataContext = viewModel;

        Loaded += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(ViewModel.SourceInput))
            {
                await ViewModel.InspectCurrentInputAsync();
            }
        };

        Closing += (_, _) =>
        {
            // Closing by any route, Cancel included, stops a metadata fetch that is still running.
            ViewModel.CancelPendingMetadataFetch();
        };
    }

    public AddTorrentViewModel ViewModel { get; }

    public event Action<TorrentRecord>? TorrentAdded;

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var record = await ViewModel.CommitAsync();
        // A null record leaves the dialog open and raises no event.
        if (record is not null)
        {
            TorrentAdded?.Invoke(record);
            DialogResult = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
