/*
 * Keeps the Fallback dictionary merged in the application resources and strips the base color
 * dictionaries, so a new base can be inserted right after Fallback.
 */
using System;
using System.Linq;
using System.Windows;

namespace Synolin.UI.Services;

/// <summary>
/// Merged-dictionary bookkeeping: inserting the Fallback baseline at index
/// 0 and removing whichever color base dictionary is currently merged.
/// </summary>
public static partial class ThemeService
{
    private static void EnsureFallback(ResourceDictionary root)
    {
        // Matching on the exact source string lets an already merged Fallback be reused instead of
        // being added again.
        _fallbackRD = root.MergedDictionaries
            .FirstOrDefault(d => d.Source?.OriginalString == FallbackPath);

        if (_fallbackRD != null) return;

        _fallbackRD = new ResourceDictionary { Source = new Uri(FallbackPath) };
        root.MergedDictionaries.Insert(0, _fallbackRD);
    }

    private static void RemoveColorDicts(ResourceDictionary root)
    {
        // Iterating in reverse keeps RemoveAt from shifting entries that have not been checked
        // yet.
        for (int i = root.MergedDictionaries.Count - 1; i >= 0; i--)
        {
            var src = root.MergedDictionaries[i].Source?.OriginalString ?? "";
            // Every Themes/Colors/ dictionary except Fallback counts as a base, and the tracked
            // active base is cleared when it is removed.
            if (src.Contains("Themes/Colors/") && !src.Contains("Fallback.xaml"))
            {
                if (ReferenceEquals(root.MergedDictionaries[i], _activeBaseRD)) _activeBaseRD = null;
                root.MergedDictionaries.RemoveAt(i);
            }
        }
    }
}
