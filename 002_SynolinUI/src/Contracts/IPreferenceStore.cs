namespace Synolin.UI.Contracts;

/// <summary>A per-app key/value store for UI preferences, e.g. kind "theme" under the app's id.</summary>
public interface IPreferenceStore
{
    /// <summary>The stored value, or null when nothing is stored.</summary>
    string? Read(string kind, string appId);

    void Write(string kind, string appId, string value);
}
