using Synolin.UI.Contracts;

namespace Synolin.UI.Services.Preferences;

/// <summary>The shared null-object store: reads return nothing and writes are ignored.</summary>
internal sealed class NullPreferenceStore : IPreferenceStore
{
    /// <summary>
    /// The private constructor makes Instance the only object of this type.
    /// </summary>
    private NullPreferenceStore() { }

    public string? Read(string kind, string appId) => null;

    public void Write(string kind, string appId, string value) { }

    public static NullPreferenceStore Instance { get; } = new();
}
