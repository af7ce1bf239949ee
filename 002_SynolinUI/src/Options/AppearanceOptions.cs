using System;
using System.Collections.Generic;
using System.Linq;
using Synolin.UI.Services;

namespace Synolin.UI.Options;

/// <summary>
/// The one source of choice lists for the appearance settings — the mode, accent and effects
/// pickers all draw here.
/// </summary>
public static class AppearanceOptions
{
    /// <summary>
    /// Each call builds new option objects in enum declaration order; each resource key is the
    /// value's name, e.g. Settings_Mode_{k}.
    /// </summary>
    public static IReadOnlyList<LocalizedOption<ColorMode>> Modes()
        => Enum.GetValues<ColorMode>()
            .Select(k => new LocalizedOption<ColorMode>(k, $"Settings_Mode_{k}"))
            .ToArray();

    public static IReadOnlyList<AccentOption> Accents()
        => Enum.GetValues<AccentColor>().Select(k => new AccentOption(k)).ToArray();

    public static IReadOnlyList<LocalizedOption<EffectsMode>> Effects()
        => Enum.GetValues<EffectsMode>()
            .Select(k => new LocalizedOption<EffectsMode>(k, $"Settings_Effects_{k}"))
            .ToArray();
}
