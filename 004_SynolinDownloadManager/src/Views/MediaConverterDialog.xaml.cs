/*
 * Hosts the media converter for a MediaConverterViewModel. It adds files dropped onto the window,
 * and it can start conversion once the window has loaded. Auto-start runs only when autoStart was
 * requested and the view model reports it can start. The dialog owns the view model and disposes
 * it when closing.
 */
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

        // Checked on Loaded, so any initial files given to the view model are already in place
        // when conversion starts.
        Loaded += async (_, _) =>
        {
            if (_autoStart && ViewModel.CanStartConversion)
            {
                await ViewModel.StartConversionCommand.ExecuteAsync(null);
            }
        };

        // Disposes the view model on every Closing, including a close triggered by the Close
        // button.
        Closing += (_, _) =>
        {
            ViewModel.Dispose();
        };
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Accepts file drops only. Any other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // The "as" cast yields null for data that isn't a string array, and that case is
            // ignored.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files is not null)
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
