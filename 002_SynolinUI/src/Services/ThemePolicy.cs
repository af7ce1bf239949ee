using System.Windows.Media;
using Synolin.UI.Services.Preferences;

namespace Synolin.UI.Services;

/// <summary>Pure theme rules: splitting and composing keys, accent colors and the stored form of a choice.</summary>
public static class ThemePolicy
{
    public static bool IsDark(ThemeKey key) => ((int)key & 1) == 1;

    public static AccentColor AccentOf(ThemeKey key) => (AccentColor)((int)key >> 1);

    public static ThemeKey Compose(bool dark, AccentColor accent) => (ThemeKey)((int)accent * 2 + (dark ? 1 : 0));

    /// <summary>System mode follows <paramref name="systemDark"/>; Light and Dark ignore it.</summary>
    public static ThemeKey Resolve(ThemeChoice choice, bool systemDark)
        => Compose(choice.Mode == ColorMode.Dark || (choice.Mode == ColorMode.System && systemDark), choice.Accent);

    /// <summary>Dark bases take the lighter shade of the accent.</summary>
    public static Color AccentFor(ThemeKey key) => (AccentOf(key), IsDark(key)) switch
    {
        (AccentColor.Blue, false) => Color.FromRgb(0x25, 0x63, 0xEB),
        (AccentColor.Blue, true) => Color.FromRgb(0x60, 0xA5, 0xFA),
        (AccentColor.Cyber, false) => Color.FromRgb(0x08, 0x91, 0xB2),
        (AccentColor.Cyber, true) => Color.FromRgb(0x22, 0xD3, 0xEE),
        (AccentColor.AbyssTech, false) => Color.FromRgb(0x6D, 0x28, 0xD9),
        (AccentColor.AbyssTech, true) => Color.FromRgb(0xA7, 0x8B, 0xFA),
        (_, false) => Color.FromRgb(0x4F, 0x46, 0xE5),
        _ => Color.FromRgb(0x81, 0x8C, 0xF8)
    };

    /// <summary>Text on the accent: white on the deep light-mode shades, dark ink on the light dark-mode ones.</summary>
    public static Color OnAccentFor(ThemeKey key) => IsDark(key) ? Color.FromRgb(0x0B, 0x12, 0x20) : Colors.White;

    /// <summary>Stored form "Mode,Accent", e.g. "Dark,Cyber".</summary>
    public static string Format(ThemeChoice choice) => $"{choice.Mode},{choice.Accent}";

    public static bool TryParse(string? value, out ThemeChoice choice)
    {
        choice = ThemeChoice.Default;
        var parts = value?.Split(',');
        if (parts is not { Length: 2 }
            || !PreferenceValueParser.TryParse(parts[0], out ColorMode mode)
            || !PreferenceValueParser.TryParse(parts[1], out AccentColor accent)) return false;
        choice = new(mode, accent);
        return true;
    }
}
