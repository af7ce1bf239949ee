using System.Windows;

namespace Synolin.UI.Services;

/// <summary>The process-wide effect level.</summary>
public static class EffectsService
{
    private static EffectsMode _mode = EffectsMode.High;

    public static EffectsMode Mode
    {
        get => _mode;
        set { _mode = value; Refresh(); }
    }

    public static bool IsHigh => _mode == EffectsMode.High;

    /// <summary>Republishes the level as the "Fx.IsHigh" resource (also after a theme swap); no-op without an Application.</summary>
    public static void Refresh()
    {
        if (Application.Current?.Resources is { } res) res["Fx.IsHigh"] = IsHigh;
    }
}
