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

    /// <summary>
    /// Setting DialogResult closes the modal dialog and gives the caller true, which triggers the
    /// queue refresh.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SaveAll();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // False tells the caller nothing was saved.
        DialogResult = false;
    }
}
