using System.Windows;
using System.Windows.Controls;
using Synolin.UI.Services;

namespace Synolin.UI.Helpers;

/// <summary>
/// The Fx attached-property change handler: attaching the ripple host
/// click handling to the button's top-level canvas host.
/// </summary>
public static partial class Fx
{
    private static void OnRippleHostChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a Canvas switched to true is wired; setting false afterwards detaches nothing.
        if (d is not Canvas host || e.NewValue is not true) return;

        // The attached host is the button's template canvas, so the button is its TemplatedParent.
        // The click is wired on the first Loaded only, as Loaded fires again after each unload.
        RoutedEventHandler? onLoaded = null;
        onLoaded = (_, _) =>
        {
            host.Loaded -= onLoaded;
            if (host.TemplatedParent is System.Windows.Controls.Primitives.ButtonBase button)
            {
                button.PreviewMouseLeftButtonDown += (_, args) => PlayRipple(host, args);
            }
        };
        host.Loaded += onLoaded;
    }
}
