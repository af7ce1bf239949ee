/*
 * Provides a modal settings editor. Save copies the edited values into the settings object and
 * returns true so the caller re-applies them; Cancel returns false.
 */
using System.Windows;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views;

public partial class SettingsDialog : Window
{
    public SettingsViewModel ViewModel { get; }

    public SettingsDialog(SettingsViewModel viewModel)
    {
        InitializeComponent();
        Synolin.UI.Helpers.MaximizedWindowInset.Attach(this, RootGrid);
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Values are written before DialogResult is set, because the caller reads Settings right
        // after ShowDialog returns true.
        ViewModel.ApplyToSettings();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
