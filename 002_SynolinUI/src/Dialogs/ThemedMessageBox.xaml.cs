using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Synolin.UI.Dialogs;

/// <summary>
/// A themed replacement for <see cref="MessageBox"/>.
/// </summary>
public partial class ThemedMessageBox : Window
{
    /// <summary>
    /// Looks up a localized string resource; a missing, non-string or blank resource, or no running
    /// Application, yields the given fallback.
    /// </summary>
    private static string L(string key, string fallback)
    {
        var app = Application.Current;
        if (app == null) return fallback;
        if (app.TryFindResource(key) is string s && !string.IsNullOrWhiteSpace(s)) return s;
        return fallback;
    }

    /// <summary>
    /// Stays None when the window is closed other than through a button or Escape; Show maps that
    /// to OK for a lone OK button and to Cancel otherwise.
    /// </summary>
    private MessageBoxResult _result = MessageBoxResult.None;

    public ThemedMessageBox(
        string? title, string? message,
        MessageBoxButton buttons, MessageBoxImage icon,
        // Optional overrides
        string? glyphOverride = null,
        string? btn1Text = null,
        string? btn2Text = null,
        string? btn3Text = null,
        bool defaultNegative = false)
    {
        InitializeComponent();

        Title = title;
        TitleBlock.Text = title;
        MsgBlock.Text = message;
        // An explicit glyph override wins over the icon mapping; Information and None both map to
        // the info glyph.
        IconGlyph.Text = glyphOverride ?? icon switch
        {
            MessageBoxImage.Error => "⛔",
            MessageBoxImage.Warning => "⚠",
            MessageBoxImage.Question => "❓",
            _ => "ℹ"
        };

        // Drag anywhere to move
        MouseLeftButtonDown += (_, e) =>
        {
            // The check avoids calling DragMove when the button is no longer down, where it would
            // throw.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };

        // Show all three by default; hide unused ones
        Btn1.Visibility = Btn2.Visibility = Btn3.Visibility = Visibility.Visible;
        // Reset so that only the chosen button set below assigns Enter and Escape roles.
        Btn1.IsCancel = Btn2.IsCancel = Btn3.IsCancel = false;
        Btn1.IsDefault = Btn2.IsDefault = Btn3.IsDefault = false;

        // Btn3 is always the positive action (OK or Yes), Btn1 is Cancel and Btn2 is No; unused
        // slots are collapsed.
        switch (buttons)
        {
            case MessageBoxButton.OK:
                // Any other MessageBoxButton value matches no case and leaves all three buttons
                // visible with no handlers.
                Hide(Btn1); Hide(Btn2);
                Btn3.Content = btn3Text ?? L("Common_OK", "OK"); Btn3.IsDefault = true;
                Btn3.Click += (_, _) => CloseWith(MessageBoxResult.OK);
                break;

            case MessageBoxButton.OKCancel:
                Hide(Btn2);
                Btn1.Content = btn1Text ?? L("Common_Cancel", "Huỷ");
                Btn3.Content = btn3Text ?? L("Common_OK", "OK");
                Btn1.IsCancel = true; Btn3.IsDefault = true;
                Btn1.Click += (_, _) => CloseWith(MessageBoxResult.Cancel);
                Btn3.Click += (_, _) => CloseWith(MessageBoxResult.OK);
                break;

            case MessageBoxButton.YesNo:
                Hide(Btn1);
                Btn2.Content = btn2Text ?? L("Common_No", "Không");
                Btn3.Content = btn3Text ?? L("Common_Yes", "Có");
                Btn2.IsCancel = true; Btn3.IsDefault = true;
                Btn2.Click += (_, _) => CloseWith(MessageBoxResult.No);
                Btn3.Click += (_, _) => CloseWith(MessageBoxResult.Yes);
                break;

            case MessageBoxButton.YesNoCancel:
                Btn1.Content = btn1Text ?? L("Common_Cancel", "Huỷ");
                Btn2.Content = btn2Text ?? L("Common_No", "Không");
                Btn3.Content = btn3Text ?? L("Common_Yes", "Có");
                Btn1.IsCancel = true; Btn3.IsDefault = true;
                Btn1.Click += (_, _) => CloseWith(MessageBoxResult.Cancel);
                Btn2.Click += (_, _) => CloseWith(MessageBoxResult.No);
                Btn3.Click += (_, _) => CloseWith(MessageBoxResult.Yes);
                break;
        }

        // Optional: when defaultNegative is set, make the left-side (cancel) button
        // the visual default / keyboard default instead of the positive one.
        if (defaultNegative && buttons != MessageBoxButton.OK)
        {
            Btn3.IsDefault = false;

            // YesNo has no Cancel button, so No is the negative choice there; the other sets use
            // Cancel.
            var negative = buttons == MessageBoxButton.YesNo ? Btn2 : Btn1;
            negative.IsDefault = true;
            // Focus is deferred to ContentRendered because focusing before the window is shown
            // would not take effect.
            ContentRendered += (_, _) => negative.Focus();
        }

        // Escape = close with Cancel
        PreviewKeyDown += (_, e) =>
        {
            // Escape always reports Cancel, even for Yes/No, where Cancel is not one of the
            // buttons shown.
            if (e.Key == Key.Escape)
            {
                CloseWith(MessageBoxResult.Cancel);
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// The result is stored before Close so it can be read after ShowDialog returns.
    /// </summary>
    private void CloseWith(MessageBoxResult r)
    {
        _result = r;
        Close();
    }

    internal static void Hide(System.Windows.Controls.Button b)
        => b.Visibility = Visibility.Collapsed;

    // ── Static helpers ──────────────────────────────────────────────────

    /// <summary>
    /// Show a themed modal and return a <see cref="MessageBoxResult"/>.
    /// <paramref name="owner"/> is optional.
    /// </summary>
    public static MessageBoxResult Show(
        Window? owner, string? title, string? message,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.Information,
        // Optional overrides
        string? glyphOverride = null,
        string? btn1Text = null,
        string? btn2Text = null,
        string? btn3Text = null,
        bool defaultNegative = false)
    {
        var dlg = new ThemedMessageBox(title, message, buttons, icon,
            glyphOverride, btn1Text, btn2Text, btn3Text, defaultNegative)
        {
            Owner = owner,
            ShowInTaskbar = false
        };
        dlg.ShowDialog();
        // A window closed without a button (for example by the system close command) reports OK
        // when OK is the only button, and Cancel, as Escape does, when there is a choice.
        return dlg._result != MessageBoxResult.None ? dlg._result
            : buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
    }

    /// <summary>
    /// Task-returning wrapper; the dialog is shown modally and the task is already completed on return.
    /// </summary>
    public static Task<MessageBoxResult> ShowAsync(
        Window? owner, string? title, string? message,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.Information,
        string? glyphOverride = null,
        string? btn1Text = null,
        string? btn2Text = null,
        string? btn3Text = null,
        bool defaultNegative = false)
    {
        // Show is modal, so the dialog has already closed by the time the task is created.
        return Task.FromResult(Show(owner, title, message, buttons, icon, glyphOverride, btn1Text, btn2Text, btn3Text, defaultNegative));
    }

    /// <summary>
    /// Convenience: show a Yes/No themed dialog and return true if Yes was chosen.
    /// </summary>
    public static async Task<bool> YesNo(string? title, string? question, Window? owner = null, string? glyphOverride = null)
        => (await ShowAsync(owner, title, question, MessageBoxButton.YesNo,
            MessageBoxImage.Question, glyphOverride)) == MessageBoxResult.Yes;

    /// <summary>
    /// Convenience: show OK/Cancel themed dialog, return true if OK chosen.
    /// </summary>
    public static async Task<bool> OkCancel(string? title, string? question, Window? owner = null, string? glyphOverride = null)
        => (await ShowAsync(owner, title, question, MessageBoxButton.OKCancel,
            MessageBoxImage.Question, glyphOverride)) == MessageBoxResult.OK;

    /// <summary>
    /// Convenience: themed Yes/No/Cancel returning the MessageBoxResult directly.
    /// </summary>
    public static Task<MessageBoxResult> YesNoCancel(string? title, string? question, Window? owner = null, string? glyphOverride = null)
        => ShowAsync(owner, title, question, MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question, glyphOverride);

    /// <summary>
    /// Convenience: Retry / Cancel dialog. Returns true if retry chosen.
    /// </summary>
    public static async Task<bool> RetryCancel(string? title, string? question, Window? owner = null, string? glyphOverride = null)
        => (await ShowAsync(owner, title, question, MessageBoxButton.OKCancel,
            MessageBoxImage.Warning, glyphOverride, btn3Text: L("Common_Retry", "Thử lại"))) == MessageBoxResult.OK;

    /// <summary>
    /// Convenience: single OK button with optional glyph override.
    /// </summary>
    public static async Task Message(string? title, string? message, Window? owner = null, string? glyphOverride = null)
        => await ShowAsync(owner, title, message, MessageBoxButton.OK,
            MessageBoxImage.Information, glyphOverride);
}
