using System.ComponentModel;
using System.Windows;
using Synolin.UI.Services;

namespace Synolin.UI.Options;

/// <summary>
/// A choice whose <see cref="Name"/> is resolved live from a string resource —
/// so a binding to it re-renders the instant <see cref="RefreshName"/> fires.
/// </summary>
public sealed class LocalizedOption<T> : INotifyPropertyChanged
{
    private readonly string _resourceKey;

    public LocalizedOption(T key, string resourceKey)
    {
        _resourceKey = resourceKey;
        Key = key;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public T Key { get; }

    /// <summary>
    /// A missing resource shows the key itself, which keeps gaps visible.
    /// </summary>
    public string Name => Application.Current?.TryFindResource(_resourceKey) as string ?? _resourceKey;

    public void RefreshName() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));

    /// <summary>
    /// Lets lists without a display path show the localized name.
    /// </summary>
    public override string ToString() => Name;
}
