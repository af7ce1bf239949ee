/*
 * Provides a modal queue editor. Save writes every change through the view model and returns true;
 * Cancel returns false without saving.
 */
using System.Windows;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views;

public partial class QueueSchedulerDialog : Window
{
    public QueueSchedulerViewModel ViewModel { get; }

    public QueueSchedulerDialog(QueueSchedulerViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SaveAll();
        // Setting DialogResult closes the modal dialog and becomes the value ShowDialog returns.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
