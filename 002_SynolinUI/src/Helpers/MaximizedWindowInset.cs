using System.Windows;

namespace Synolin.UI.Helpers;

/// <summary>
/// A borderless window stretches past the monitor edge by the resize-border thickness when
/// maximised; matching-coloured chrome hides it, but a dark window on a light screen exposes the
/// overhang as a black fringe. The root margin keeps the chrome on-screen without distorting it.
/// </summary>
public static class MaximizedWindowInset
{
    /// <summary>Hook the window's state changes and apply the current state immediately.</summary>
    public static void Attach(Window window, FrameworkElement root)
    {
        // Runs now, again once the native window exists, and on every state change.
        window.StateChanged += (_, _) => Apply(window, root);
        window.SourceInitialized += (_, _) => Apply(window, root);
        Apply(window, root);
    }

    /// <summary>
    /// When maximized, the root is inset by exactly the resize-border overhang; otherwise the
    /// margin returns to zero.
    /// </summary>
    private static void Apply(Window window, FrameworkElement root)
        => root.Margin = window.WindowState == WindowState.Maximized
            ? SystemParameters.WindowResizeBorderThickness
            : new Thickness(0);
}
