using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Synolin.UI.Helpers;

/// <summary>
/// The "selected sub-tab" treatment for a strip of flat tab buttons: recolour the button carrying
/// the selected tab and reset every other one.
/// </summary>
public static class PageTabs
{
    /// <param name="strip">The panel holding the tab buttons, each carrying one tab name in <c>Tag</c>.</param>
    /// <param name="selectedTab">The active tab's <c>Tag</c>.</param>
    public static void Highlight(Panel strip, string selectedTab)
    {
        // Only direct Button children are visited; nested buttons are left untouched.
        foreach (var button in strip.Children.OfType<Button>())
        {
            // Object equality: a Tag that is not a string never matches.
            if (Equals(button.Tag, selectedTab))
            {
                // A resource reference, not a copied brush, so the tab follows later accent and
                // theme swaps.
                button.SetResourceReference(Control.ForegroundProperty, "Primary");
                button.SetResourceReference(Control.BorderBrushProperty, "Primary");
                button.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                // Clearing, rather than setting fixed values, hands the properties back to the
                // style.
                button.ClearValue(Control.ForegroundProperty);
                button.ClearValue(Control.BorderBrushProperty);
                button.ClearValue(Control.FontWeightProperty);
            }
        }
    }
}
