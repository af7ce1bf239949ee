/*
 * Shows settings in a dialog that reports only through DialogResult. Save sets it to true, which
 * MainWindow needs before it builds and applies the updated settings; Cancel closes without
 * setting it.
 */
using Synolin.Torrent.ViewModels;
using System.Windows;
using Synolin.UI.Helpers;

namespace Synolin.Torrent.Views;

public partial class SettingsDialog : Window
{
    public SettingsDialog(SettingsViewModel viewModel)
    {
        InitializeComponent();
        MaximizedWindowInset.Attach(this, RootGrid);
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public SettingsViewModel ViewModel { get; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
