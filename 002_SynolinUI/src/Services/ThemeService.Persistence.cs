using System;
using System.IO;

namespace Synolin.UI.Services;

/// <summary>
/// Persistence of the user's accent + mode choice: the best-effort
/// save and the saved-value read with its precedence rules.
/// </summary>
public static partial class ThemeService
{
    /// <summary>Persist an accent + mode choice under the owning appId; best-effort.</summary>
    private static void SavePreference(ThemeChoice choice)
    {
        // Only IO and access failures are swallowed; any other exception from the store
        // propagates.
        try { _preferenceStore.Write("theme", _appId, ThemePolicy.Format(choice)); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Load the saved accent + mode and apply it as a tuple (no cross-product dictionary). <paramref name="fallback"/>
    /// is honored only when nothing usable is saved.
    /// </summary>
    public static void LoadOrDefault(ThemeKey? fallback = null)
    {
        // Precedence: saved choice, then a defined fallback key split into mode and accent, then
        // Default.
        var choice = TryLoadPreference(out var saved) ? saved : fallback is { } f && Enum.IsDefined(f) ? new(ThemePolicy.IsDark(f) ? ColorMode.Dark : ColorMode.Light, ThemePolicy.AccentOf(f)) : ThemeChoice.Default;
        // save: false keeps a load from rewriting the store.
        SetChoice(choice, save: false);
    }

    /// <summary>Read the accent + mode pair; false when none is stored or the store cannot be read.</summary>
    private static bool TryLoadPreference(out ThemeChoice choice)
    {
        // Set first so the out value is Default on every failure path.
        choice = ThemeChoice.Default;
        try { return ThemePolicy.TryParse(_preferenceStore.Read("theme", _appId), out choice); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
