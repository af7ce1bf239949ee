using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Synolin.UI.Services;

namespace Synolin.UI.Options;

/// <summary>
/// One row in a palette list: a <see cref="AccentColor"/> slot with its display name and a live
/// swatch. A swatch reflects whichever light/dark base is current.
/// </summary>
public sealed class AccentOption : INotifyPropertyChanged
{
    public AccentOption(AccentColor key) => Key = key;

    public event PropertyChangedEventHandler? PropertyChanged;

    public AccentColor Key { get; }

    /// <summary>
    /// A missing resource shows the raw enum name.
    /// </summary>
    public string Name => Application.Current?.TryFindResource($"Settings_Accent_{Key}") as string
        ?? Key.ToString();

    public Brush Swatch
    {
        get
        {
            // A new brush on every read, built from the current light/dark base; RefreshSwatch
            // makes bindings read it again after a theme change.
            var brush = new SolidColorBrush(
                ThemePolicy.AccentFor(ThemePolicy.Compose(ThemeService.IsDark, Key)));
            brush.Freeze();
            return brush;
        }
    }

    public void RefreshName() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));

    public void RefreshSwatch() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Swatch)));
}
