/*
 * Parses trimmed enum text ignoring case; null text fails, as do numbers naming no defined member.
 */
using System;

namespace Synolin.UI.Services.Preferences;

/// <summary>Parsing for enum preference values.</summary>
public static class PreferenceValueParser
{
    public static bool TryParse<T>(string? value, out T parsed) where T : struct, Enum
        => Enum.TryParse(value?.Trim(), ignoreCase: true, out parsed) && Enum.IsDefined(parsed);
}
