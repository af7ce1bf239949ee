using Synolin.UI.Contracts;
using System.Windows;

namespace Synolin.UI.Language;

/// <summary>
/// Process-wide language store: the shared static instance and key lookup in the
/// application's resources.
/// </summary>
public class LanguageManager
{
    public static LanguageManager Instance { get; } = new();

    public string GetString(string key, string? fallback = null)
    {
        // The lookup runs on the UI thread. Without an Application the result is null and the
        // fallback, or else the key, comes back.
        var result = Application.Current?.Dispatcher.Invoke(() => Application.Current.TryFindResource(key));
        // Non-string resources come back as their ToString text.
        if (result != null) return result.ToString()!;
        return fallback ?? key;
    }
}
