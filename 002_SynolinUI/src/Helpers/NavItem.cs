/*
 * Stores one string glyph per navigation item as an attached property that templates can read.
 */
using System.Windows;

namespace Synolin.UI.Helpers;

/// <summary>Attached properties for navigation rail items.</summary>
public static class NavItem
{
    /// <summary>
    /// It defaults to an empty string, and it has no change callback or layout flags.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached(
            "Glyph",
            typeof(string),
            typeof(NavItem),
            new FrameworkPropertyMetadata(string.Empty));

    public static string GetGlyph(DependencyObject element)
        => (string)element.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject element, string value)
        => element.SetValue(GlyphProperty, value);
}
