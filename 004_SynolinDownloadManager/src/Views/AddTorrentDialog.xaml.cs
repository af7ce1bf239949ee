/*
 * Dialog that inspects a prefilled torrent source on load and commits through the view model on
 * confirm. It raises TorrentAdded with the resulting record before closing.
 */
using Synolin.DownloadManager.ViewModels;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.UI.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Synolin.DownloadManager.Views;

public partial class AddTorrentDialog : Window
{
    public AddTorrentViewModel ViewModel { get; }

    public event Action<TorrentRecord>? TorrentAdded;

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
        // Runs on every close, including after a successful confirm, so no metadata fetch outlives
        // the dialog.
        Closing += (_, _) => ViewModel.CancelPendingMetadataFetch();
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var added = await ViewModel.CommitAsync();
        // A null result from CommitAsync keeps the dialog open.
        if (added is not null)
        {
            TorrentAdded?.Invoke(added);
            DialogResult = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
