namespace Synolin.UI.Services;

/// <summary>An accent slot; each has a light and a dark shade (see <see cref="ThemePolicy.AccentFor"/>).</summary>
public enum AccentColor { Default, Blue, Cyber, AbyssTech }

public enum ColorMode { System, Light, Dark }

/// <summary>Effect level; animations such as the ripple play only at High.</summary>
public enum EffectsMode { Off, Low, High }

/// <summary>
/// A palette: light/dark base plus accent, valued accent * 2 + (dark ? 1 : 0) so that
/// <see cref="ThemePolicy"/> can split and compose it.
/// </summary>
public enum ThemeKey
{
    Light = 0, Dark = 1,
    Light_Blue = 2, Dark_Blue = 3,
    Light_Cyber = 4, Cyber = 5,
    Light_AbyssTech = 6, AbyssTechDark = 7
}

/// <summary>The user's appearance preference: a mode (may follow Windows) and an accent slot.</summary>
public readonly record struct ThemeChoice(ColorMode Mode, AccentColor Accent)
{
    public static ThemeChoice Default { get; } = new(ColorMode.Light, AccentColor.Blue);
}
