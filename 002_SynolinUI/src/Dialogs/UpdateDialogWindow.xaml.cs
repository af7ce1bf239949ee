using System.Windows;

namespace Synolin.UI.Dialogs;

/// <summary>The update-available prompt behind <see cref="Dialogs.UpdatePrompt"/>.</summary>
public partial class UpdateDialogWindow : Window
{
    /// <summary>OK when the user chose to update; Cancel for "later", Escape or closing the window.</summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    public UpdateDialogWindow(string version, string? notes)
    {
        InitializeComponent();
        VersionBlock.Text = version;
        NotesBlock.Text = notes;
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.OK;
        Close();
    }
}
