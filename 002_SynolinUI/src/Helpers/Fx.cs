/*
 * Provides button effects through two bool attached properties. Setting RippleHost to true on a
 * canvas runs the partial class's change handler, which wires the templated button's left press to
 * PlayRipple. PlayRipple keeps one ellipse as the canvas's first child, sizes it from the press
 * point, clips the canvas and animates scale and opacity, but only when EffectsService.IsHigh is
 * true. Sheen is registered with no change callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Synolin.UI.Services;

namespace Synolin.UI.Helpers;

/// <summary>Programmatic effects: the ripple animation and the attached properties that enable effects.</summary>
public static partial class Fx
{
    public static readonly DependencyProperty SheenProperty =
        DependencyProperty.RegisterAttached(
            "Sheen",
            typeof(bool),
            typeof(Fx),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty RippleHostProperty =
        DependencyProperty.RegisterAttached(
            "RippleHost",
            typeof(bool),
            typeof(Fx),
            new PropertyMetadata(false, OnRippleHostChanged));

    public static bool GetSheen(DependencyObject element)
        => (bool)element.GetValue(SheenProperty);

    public static void SetSheen(DependencyObject element, bool value)
        => element.SetValue(SheenProperty, value);

    public static bool GetRippleHost(DependencyObject element)
        => (bool)element.GetValue(RippleHostProperty);

    public static void SetRippleHost(DependencyObject element, bool value)
        => element.SetValue(RippleHostProperty, value);

    /// <summary>
    /// Plays a Material-style ink ripple from the press point on a button's top-level canvas host,
    /// clipped to the button. Ripple cost is paid only per click, never at rest.
    /// </summary>
    private static void PlayRipple(Canvas host, System.Windows.Input.MouseButtonEventArgs args)
    {
        // Ripple is an animation: it plays only when effects are High.
        if (!EffectsService.IsHigh) return;
        // Before layout the canvas has no size, so there would be nothing to draw or clip.
        if (host.ActualWidth <= 0 || host.ActualHeight <= 0) return;

        Ellipse ellipse;
        // The ellipse made by the first click is reused, so repeated presses add no elements.
        if (host.Children.Count > 0 && host.Children[0] is Ellipse existing)
        {
            ellipse = existing;
        }
        else
        {
            // Any other children are discarded, so the host canvas holds only the ripple.
            host.Children.Clear();
            ellipse = new Ellipse
            {
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(0, 0)
            };
            host.Children.Add(ellipse);
        }

        var p = args.GetPosition(host);
        double w = host.ActualWidth, h = host.ActualHeight;

        // This is the distance to the farthest corner. On a 100×40 host pressed at (30,10) it is
        // sqrt(70²+30²) ≈ 76.2, so a circle of diameter ≈152.3 centred on the press fully covers
        // the button.
        double maxDist = Math.Sqrt(Math.Pow(Math.Max(p.X, w - p.X), 2) + Math.Pow(Math.Max(p.Y, h - p.Y), 2));
        ellipse.Width = ellipse.Height = maxDist * 2;
        // The ripple takes the button's foreground brush, or white when the templated parent is
        // not a Control.
        ellipse.Fill = (host.TemplatedParent as Control)?.Foreground ?? Brushes.White;
        Canvas.SetLeft(ellipse, p.X - maxDist);
        Canvas.SetTop(ellipse, p.Y - maxDist);

        // The clip is rebuilt on every press so it matches the current size, with 8-pixel rounded
        // corners.
        host.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 8, 8);

        var duration = new Duration(TimeSpan.FromMilliseconds(380));
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var scaleT = (ScaleTransform)ellipse.RenderTransform;
        // Starting a new animation replaces any one already running, so a quick second press
        // restarts the ripple from scale 0.1.
        scaleT.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.1, 1.0, duration) { EasingFunction = ease });
        scaleT.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.1, 1.0, duration) { EasingFunction = ease });
        // With the default HoldEnd fill, opacity stays at 0 after 380 ms and the ellipse remains
        // invisible until the next press.
        ellipse.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.16, 0.0, duration));
    }
}
