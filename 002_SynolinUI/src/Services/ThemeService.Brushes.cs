using System;
using System.Windows;
using System.Windows.Media;

namespace Synolin.UI.Services;

/// <summary>
/// WPF brush factories shared by the theme service's role writer and its
/// derived-brush recompute pass.
/// </summary>
public static partial class ThemeService
{
    /// <summary>
    /// Straight per-channel lerp: t in 0–1 keeps bytes in range. The result is always opaque, e.g.
    /// (200,0,0) mixed with (0,0,200) at 0.3 gives (140,0,60).
    /// </summary>
    private static Color Mix(Color a, Color b, double t)
        => Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));

    private static SolidColorBrush Solid(Color c)
    {
        var b = new SolidColorBrush(c);
        // Frozen brushes are immutable and can be shared across threads and resource lookups.
        b.Freeze();
        return b;
    }

    /// <summary>An accent color at a given alpha — the <c>accent-X/12</c> tint language.</summary>
    private static SolidColorBrush Tint(Color c, double alpha)
        => Solid(Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B));
}
