using System.Windows;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views;

public partial class DownloadCompleteWindow : Window
{
    public DownloadJobViewModel Job { get; }

    public DownloadCompleteWindow(DownloadJobViewModel job)
    {
        InitializeComponent();
        Job = job;
        DataContext = job;
    }

    /// <summary>
    /// Each action runs its command on the job view model and then closes this window.
    /// </summary>
    private void ConvertToMp4_Click(object sender, RoutedEventArgs e)
    {
        Job.ConvertToMp4Command.Execute(null);
        Close();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        Job.OpenFolderCommand.Execute(null);
        Close();
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        Job.OpenFileCommand.Execute(null);
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
