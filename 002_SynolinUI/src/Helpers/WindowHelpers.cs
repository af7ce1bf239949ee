namespace Synolin.UI.Helpers;

/// <summary>Hooks an application sets to dim its main window while a modal dialog is up.</summary>
public static class WindowHelpers
{
    public static Action? ShowOverlayAction { get; set; }

    public static Action? HideOverlayAction { get; set; }
}
