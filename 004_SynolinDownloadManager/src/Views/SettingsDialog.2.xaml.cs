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
        // Changes go into the shared settings object before returning true, which the caller then
        // reads.
        ViewModel.ApplyToSettings();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // False leaves the shared settings untouched and skips reapplying them.
        DialogResult = false;
    }
}
