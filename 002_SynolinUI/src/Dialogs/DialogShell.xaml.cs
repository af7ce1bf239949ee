/*
 * Acts as a reusable dialog frame whose layout comes from its XAML. Six dependency properties
 * carry a title and a subtitle as strings, plus four object slots for main, toolbar, status and
 * footer-right content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Synolin.UI.Dialogs;

public partial class DialogShell : UserControl
{
    public DialogShell()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Registered with no metadata, so each of these properties defaults to null and has no change
    /// callback or coercion.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(DialogShell));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(DialogShell));

    /// <summary>
    /// The four content properties are typed object, so they accept any element or data object; how
    /// each slot is shown is left to the XAML.
    /// </summary>
    public static readonly DependencyProperty MainContentProperty =
        DependencyProperty.Register(nameof(MainContent), typeof(object), typeof(DialogShell));

    public static readonly DependencyProperty ToolbarContentProperty =
        DependencyProperty.Register(nameof(ToolbarContent), typeof(object), typeof(DialogShell));

    public static readonly DependencyProperty StatusContentProperty =
        DependencyProperty.Register(nameof(StatusContent), typeof(object), typeof(DialogShell));

    public static readonly DependencyProperty FooterRightContentProperty =
        DependencyProperty.Register(nameof(FooterRightContent), typeof(object), typeof(DialogShell));

    public string? Title
    {
        // The wrappers only call GetValue and SetValue because bindings, styles and XAML set the
        // dependency property directly and skip these accessors, so logic added here would not run
        // for them.
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => (string?)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public object? MainContent
    {
        get => GetValue(MainContentProperty);
        set => SetValue(MainContentProperty, value);
    }

    public object? ToolbarContent
    {
        get => GetValue(ToolbarContentProperty);
        set => SetValue(ToolbarContentProperty, value);
    }

    public object? StatusContent
    {
        get => GetValue(StatusContentProperty);
        set => SetValue(StatusContentProperty, value);
    }

    public object? FooterRightContent
    {
        get => GetValue(FooterRightContentProperty);
        set => SetValue(FooterRightContentProperty, value);
    }
}
