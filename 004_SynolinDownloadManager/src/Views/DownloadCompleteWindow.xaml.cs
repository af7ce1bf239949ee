/*
 * Completion window for one finished job, bound to its DownloadJobViewModel. Each action button
 * runs the matching job command and then closes, and the job's own commands do the work.
 */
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
        // The job is also the binding source, so the window shows its properties directly.
        DataContext = job;
    }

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

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
