using System.Windows;
using Synolin.DownloadManager.ViewModels;

namespace Synolin.DownloadManager.Views;

public partial class MediaConverterDialog : Window
{
    /// <summary>
    /// When set, conversion starts once the window loads, if the view model allows it.
    /// </summary>
    private readonly bool _autoStart;

    public MediaConverterViewModel ViewModel { get; }

    public MediaConverterDialog(MediaConverterViewModel viewModel, bool autoStart = false)
    {
        InitializeComponent();
        Synolin.UI.Helpers.MaximizedWindowInset.Attach(this, RootGrid);
        ViewModel = viewModel;
        _autoStart = autoStart;
        DataContext = viewModel;

        Loaded += async (_, _) =>
        {
            if (_autoStart && ViewModel.CanStartConversion)
            {
                await ViewModel.StartConversionCommand.ExecuteAsync(null);
            }
        };

        // The view model is disposed on Closing, so the dialog must not be reopened with the same
        // instance.
        Closing += (_, _) => ViewModel.Dispose();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // A FileDrop payload that is not a string array is ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                ViewModel.AddFilePaths(files);
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
