using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Synolin.UI.Services;

/// <summary>
/// Runtime theme switcher. Merges exactly one color dictionary
/// (Themes/Colors/Light.xaml or Themes/Colors/Dark.xaml) into
/// Application.Resources.MergedDictionaries.
/// </summary>
public static partial class ThemeService
{
    /// <summary>
    /// Both base URIs must stay under Themes/Colors/, because RemoveColorDicts finds merged base
    /// dictionaries by that path fragment.
    /// </summary>
    private static readonly Uri LightBase = new("pack://application:,,,/Synolin.UI;component/Themes/Colors/Light.xaml");
    private static readonly Uri DarkBase  = new("pack://application:,,,/Synolin.UI;component/Themes/Colors/Dark.xaml");
    /// <summary>
    /// EnsureFallback compares this path against Source.OriginalString exactly, so a Fallback
    /// merged under a differently spelled URI is not recognised and a second copy is inserted.
    /// </summary>
    private const string FallbackPath = "pack://application:,,,/Synolin.UI;component/Themes/Colors/Fallback.xaml";

    private static ResourceDictionary? _fallbackRD;
    /// <summary>
    /// The base dictionary ApplyKey last merged; it is cleared whenever RemoveColorDicts takes that
    /// instance out.
    /// </summary>
    private static ResourceDictionary? _activeBaseRD;

    /// <summary>The color scheme currently applied.</summary>
    public static ThemeKey Current { get; private set; } = ThemeKey.Light_Blue;

    /// <summary>The user's saved preference — a mode plus an accent slot (may follow Windows).</summary>
    public static ThemeChoice Choice { get; private set; } = ThemeChoice.Default;

    /// <summary>True while the resolved theme is dark.</summary>
    public static bool IsDark => ThemePolicy.IsDark(Current);

    /// <summary>
    /// The appId under which this process stores its appearance. Assigned once at startup.
    /// </summary>
    private static string _appId = "MainApp";

    /// <summary>
    /// Until Initialize runs, reads return nothing and saves are silently dropped.
    /// </summary>
    private static Synolin.UI.Contracts.IPreferenceStore _preferenceStore =
        Synolin.UI.Services.Preferences.NullPreferenceStore.Instance;

    /// <summary>Fires after the merged dictionary has been swapped and repainted — wire once at startup.</summary>
    public static event Action<ThemeKey>? ThemeChanged;

    /// <summary>
    /// Bind the desktop theme service to its appId and its preference store.
    /// Must run before the first <see cref="LoadOrDefault"/>/<see cref="SetChoice"/>.
    /// </summary>
    public static void Initialize(string appId, Synolin.UI.Contracts.IPreferenceStore preferenceStore)
    {
        // Null or whitespace appIds are rejected, so preferences are never stored under an empty
        // key.
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        ArgumentNullException.ThrowIfNull(preferenceStore);
        _appId = appId;
        _preferenceStore = preferenceStore;
    }

    /// <summary>Every palette the <see cref="ThemeKey"/> enum defines.</summary>
    public static IReadOnlyList<ThemeKey> All() => Enum.GetValues<ThemeKey>();

    /// <summary>
    /// Underscores become spaces, e.g. Light_Blue shows as "Light Blue".
    /// </summary>
    public static string GetDisplayName(ThemeKey key)
        => key.ToString().Replace('_', ' ');

    /// <summary>
    /// Apply a fixed palette without following Windows; the matching mode + accent choice is
    /// persisted unless <paramref name="save"/> is false.
    /// </summary>
    public static void Apply(ThemeKey key, bool save = true)
    {
        // An undefined value, such as a cast integer, falls back to Light_Blue instead of
        // throwing.
        if (!Enum.IsDefined(key)) key = ThemeKey.Light_Blue;

        // A fixed palette always maps to Light or Dark, never System, so the Windows hook is
        // released below.
        var choice = new ThemeChoice(ThemePolicy.IsDark(key) ? ColorMode.Dark : ColorMode.Light, ThemePolicy.AccentOf(key));
        Choice = choice;
        FollowSystem(false);
        ApplyKey(key);
        if (save) SavePreference(choice);
    }

    /// <summary>
    /// Apply an accent slot AND a mode together. Renders only the resolved base dictionary (light or dark) plus
    /// the accent — never the cross-product. Persists both unless <paramref name="save"/> is false.
    /// </summary>
    public static void SetChoice(ThemeChoice choice, bool save = true)
    {
        // An out-of-range mode or accent replaces the whole choice with Default, not just the bad
        // half.
        if (!Enum.IsDefined(choice.Mode) || !Enum.IsDefined(choice.Accent))
            choice = ThemeChoice.Default;

        // Choice is set before the hook is installed, because OnUserPreferenceChanged reads it.
        Choice = choice;
        FollowSystem(choice.Mode == ColorMode.System);
        ApplyKey(ThemePolicy.Resolve(choice, SystemTheme.UsesDark()));
        if (save) SavePreference(choice);
    }

    /// <summary>
    /// A standalone snapshot of the palette for <paramref name="key"/> (light/dark base + one accent), for live
    /// preview.
    /// </summary>
    public static ResourceDictionary CreatePreviewPalette(ThemeKey key)
    {
        // Unlike Apply, a preview rejects an undefined key instead of substituting one.
        if (!Enum.IsDefined(key)) throw new ArgumentOutOfRangeException(nameof(key));
        // A standalone dictionary that is never merged into Application.Resources, so previewing
        // leaves the live theme alone.
        var merged = new ResourceDictionary
        {
            MergedDictionaries = { new ResourceDictionary { Source = ThemePolicy.IsDark(key) ? DarkBase : LightBase } }
        };
        // Accent entries sit directly on the preview dictionary, so they override same-named keys
        // in its merged base.
        WriteAccent(merged, key);
        return merged;
    }

    /// <summary>
    /// Recompute the *Soft / *Outline background tints and the few tokens that used to fork per-theme
    /// (BgCardSoft, SoftUI.ShadowColor) so they track the active palette + accent. Call after any change to
    /// the active dictionaries or accent. Tint sources are read from the current Application resources.
    /// </summary>
    public static void UpdateDerivedBrushes()
    {
        var res = Application.Current?.Resources;
        // With no Application this is a no-op.
        if (res is null) return;

        bool dark = IsDark;
        // Alpha examples: 0.09 gives 23/255 in light mode and 0.16 gives 41/255 in dark mode.
        // Outline uses 61/255 (light) and 97/255 (dark).
        double softAlpha = dark ? 0.16 : 0.09;   // *Soft
        double outlineAlpha = dark ? 0.38 : 0.24;   // *Outline
        foreach (var role in new[] { "Primary", "Success", "Warning", "Danger", "Info" })
        {
            // Missing roles tint from mid grey instead of throwing.
            var c = ResolveColor(role, Color.FromRgb(0x80, 0x80, 0x80));
            res[role + "Soft"]    = Tint(c, softAlpha);
            res[role + "Outline"] = Tint(c, outlineAlpha);
            // The bare .Color is the same hue the brush is built from — giving both access shapes one color.
            if (role != "Primary") res[role + ".Color"] = c;
        }

        // BgCardSoft tracks Surface2.
        if (Application.Current?.TryFindResource("Surface2") is Brush elevated)
            res["BgCardSoft"] = elevated;

        // Scrims and overlays are built from the active base (dark base reads heavier), computed here so
        // they need no per-theme XAML siblings.
        double boost = dark ? 1.18 : 1.0;           // ~18% heavier in dark
        // Math.Min caps opacity at 1. Strong in dark is 0.75 × 1.18 = 0.885, or alpha 226.
        res["Scrim.Soft"]   = Tint(Colors.Black, Math.Min(1, 0.25 * boost));
        res["Scrim.Medium"] = Tint(Colors.Black, Math.Min(1, 0.48 * boost));
        res["Scrim.Strong"] = Tint(Colors.Black, Math.Min(1, 0.75 * boost));
        res["Overlay.Faint"] = Tint(Colors.White, 0.06);
        res["Overlay.Soft"]  = Tint(Colors.White, 0.27);

        // The soft-UI highlight is the base lifted toward white — derived, so it can't drift per theme.
        var baseColor = ResolveColor("BgApp", Colors.White);
        // The base is moved 40% of the way to white, e.g. channel 32 becomes 32 + 223 × 0.4 ≈ 121.
        res["SoftUI.Highlight"] = Solid(Mix(baseColor, Colors.White, 0.40));

        // Only a bare Color counts; a brush stored under ShadowColor falls through to the default
        // translucent black.
        var shadow = Application.Current?.TryFindResource("ShadowColor") is Color sc
            ? sc
            : Color.FromArgb(0x24, 0, 0, 0);
        res["SoftUI.ShadowColor"] = shadow;
        res["SoftUI.ShadowBrush"] = Solid(shadow);
    }

    // ---------------- internals ----------------

    /// <summary>True after <see cref="SystemEvents.UserPreferenceChanged"/> is hooked, so toggling is idempotent.</summary>
    private static bool _followingSystem;

    /// <summary>
    /// Hook Windows when following it, release the hook otherwise — so an application that never
    /// follows the system holds no SystemEvents registration at all.
    /// </summary>
    private static void FollowSystem(bool follow)
    {
        // Repeated calls with the same value do nothing, so the handler is never subscribed twice.
        if (follow == _followingSystem) return;
        _followingSystem = follow;
        if (follow) SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        else SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    /// <summary>Re-resolves when Windows flips light/dark; a change of theme only.</summary>
    private static void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category != UserPreferenceCategory.General) return;
        // Choice is re-checked because an event may already be in flight when the mode leaves
        // System.
        if (Choice.Mode != ColorMode.System) return;

        var key = ThemePolicy.Resolve(Choice, SystemTheme.UsesDark());
        // Skips the dictionary swap when the system flip doesn't change the resolved key.
        if (key == Current) return;

        // The event can arrive off the UI thread; BeginInvoke queues the apply without blocking
        // the sender. A fixed palette chosen before the queued apply runs is kept.
        Application.Current?.Dispatcher.BeginInvoke(() => { if (Choice.Mode == ColorMode.System) ApplyKey(key); });
    }

    /// <summary>
    /// Swap in the base dictionary for a key and repaint the accent-driven resources. Nothing is persisted here.
    /// </summary>
    private static void ApplyKey(ThemeKey key)
    {
        var app = Application.Current ?? throw new InvalidOperationException("No WPF Application found.");
        // Callers off the UI thread block until the dispatcher runs the apply at ApplicationIdle.
        if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.Invoke(() => ApplyKey(key), DispatcherPriority.ApplicationIdle); return; }

        // A fresh instance each time, so the removal pass never hits the dictionary just inserted.
        var baseDict = new ResourceDictionary { Source = ThemePolicy.IsDark(key) ? DarkBase : LightBase };

        // The fallback must be present first, so the base can be inserted right after it and
        // override it. Later merged dictionaries win lookups.
        EnsureFallback(app.Resources);
        RemoveColorDicts(app.Resources);
        int insertAt = _fallbackRD != null ? app.Resources.MergedDictionaries.IndexOf(_fallbackRD) + 1 : 0;
        app.Resources.MergedDictionaries.Insert(insertAt, baseDict);
        _activeBaseRD = baseDict;
        // Current must change before WriteAccent and UpdateDerivedBrushes, because IsDark reads
        // it.
        Current = key;

        // Accent first: UpdateDerivedBrushes tints from the Primary that this writes.
        WriteAccent(app.Resources, key);
        UpdateDerivedBrushes();
        EffectsService.Refresh();
        // Subscribers run only after every resource has been rewritten.
        ThemeChanged?.Invoke(key);
    }

    /// <summary>
    /// Write the accent-driven roles + their dependents for <paramref name="key"/>. Set directly on the target,
    /// they win over the merged base palettes.
    /// </summary>
    private static void WriteAccent(ResourceDictionary target, ThemeKey key)
    {
        bool dark = ThemePolicy.IsDark(key);

        var accentColor = ThemePolicy.AccentFor(key);
        var onAccentColor = ThemePolicy.OnAccentFor(key);

        // A lighter cyan on dark and a deeper one on light, blended 30% into the accent for
        // Accent2.
        var cyan = dark ? Color.FromRgb(0x4C, 0xC2, 0xF0) : Color.FromRgb(0x0B, 0x7F, 0xB0);
        var ink  = dark ? Color.FromRgb(0xE8, 0xEB, 0xF1) : Color.FromRgb(0x0E, 0x17, 0x26);   // hover/pressed mix toward neutral ink

        target["Primary"]             = Solid(accentColor);
        target["OnPrimary"]           = Solid(onAccentColor);
        target["Primary.Color"]       = accentColor;            // bare-hue access shape
        target["PrimaryHover"]        = Solid(Mix(accentColor, ink, 0.12));
        target["PrimaryPressed"]      = Solid(Mix(accentColor, ink, 0.24));          // pressed = hover-mix deepened ~one step
        target["Accent2"]             = Solid(Mix(accentColor, cyan, 0.3));
        target["Accent2.Color"]       = Mix(accentColor, cyan, 0.3);
        target["NavActiveBar"]        = Solid(accentColor);                           // active rail bar = the accent

        // Tokens driven off the same accent so they track theme+accent.
        target["TileIcon"]            = Solid(accentColor);
        target["NavItemFgSelected"]   = Solid(accentColor);
        target["NavItemSelectedBg"]   = Tint(accentColor, dark ? 0.18 : 0.12);
        target["SelectionBg"]         = Tint(accentColor, dark ? 0.24 : 0.14);
        target["SelectionBorder"]     = Tint(accentColor, 0.40);
        target["GridRowSelectedBg"]   = Tint(accentColor, dark ? 0.18 : 0.10);
        target["TileBgHover"]         = Tint(accentColor, dark ? 0.06 : 0.04);
        target["TileBorderHover"]     = Tint(accentColor, 0.40);
        target["TileBorderSelected"]  = Solid(accentColor);
        target["InputBorderFocused"]  = Solid(accentColor);
        target["FocusRing"]           = Solid(accentColor);
        target["Hyperlink"]           = Solid(accentColor);
        target["HyperlinkHover"]      = Solid(Mix(accentColor, ink, 0.12));
        target["ProgressValue"]       = Solid(accentColor);
        target["ProgressValueSecondary"] = Solid(Mix(accentColor, cyan, 0.3));

        // Windows system colors (used by the DataGrid and anything that reads SystemColors).
        target[SystemColors.HighlightBrushKey]     = Solid(accentColor);
        target[SystemColors.HighlightTextBrushKey] = Solid(onAccentColor);
    }

    /// <summary>Read a resource as a color, whether it is stored as a solid brush or a bare color.</summary>
    private static Color ResolveColor(string key, Color fallback)
    {
        // Searches merged dictionaries as well, and accepts either a SolidColorBrush or a bare
        // Color.
        var value = Application.Current?.TryFindResource(key);
        if (value is SolidColorBrush brush) return brush.Color;
        return value is Color color ? color : fallback;
    }
}
