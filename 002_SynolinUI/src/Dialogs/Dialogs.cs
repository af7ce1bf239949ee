/*
 * Routes application message dialogs through one private modal, ShowCore, which raises an overlay,
 * opens a ThemedMessageBox, lowers the overlay and turns any exception into a declining fallback
 * answer. ShowCoreAsync picks a dispatcher from the owner, the main window or the application, and
 * runs ShowCore directly when already on that thread; otherwise it queues the call there. The
 * public overloads reorder arguments or fix a button set or Kind, and the confirmation helpers
 * reduce the result to a bool. UpdatePrompt follows the same overlay and fallback pattern with a
 * separate update window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Synolin.UI.Helpers;

namespace Synolin.UI.Dialogs;

/// <summary>
/// Central entry point for application message dialogs.
/// Prefer this over <see cref="MessageBox.Show(Window, string)"/> for consistent themed styling.
/// </summary>
public static class Dialogs
{
    public enum Kind
    {
        Info,
        /// <summary>
        /// Success has no image of its own: ToImage maps it to Information, so without a glyph
        /// override it looks the same as Info.
        /// </summary>
        Success,
        Warning,
        Error,
        Question
    }

    /// <summary>
    /// Maps each Kind to the standard image that ThemedMessageBox turns into a default glyph; the
    /// discard arm only catches values cast from out-of-range integers.
    /// </summary>
    private static MessageBoxImage ToImage(Kind k) => k switch
    {
        Kind.Info => MessageBoxImage.Information,
        Kind.Success => MessageBoxImage.Information,
        Kind.Warning => MessageBoxImage.Warning,
        Kind.Error => MessageBoxImage.Error,
        Kind.Question => MessageBoxImage.Question,
        _ => MessageBoxImage.None
    };

    /// <summary>
    /// Trims and lower-cases the keyword and matches a few aliases; null, blank or unknown text all
    /// yield Info, so " Warn " becomes Warning while "fatal" becomes Info.
    /// </summary>
    private static Kind ParseKind(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Kind.Info;
        return s.Trim().ToLowerInvariant() switch
        {
            "success" or "ok" => Kind.Success,
            "info" => Kind.Info,
            "warning" or "warn" => Kind.Warning,
            "error" or "danger" => Kind.Error,
            "question" or "ask" => Kind.Question,
            _ => Kind.Info
        };
    }

    /// <summary>
    /// Prefers the owner's dispatcher, then the main window's, then the application's; it is null
    /// when there is no owner and no running Application, and the callers then show the dialog on
    /// the current thread.
    /// </summary>
    private static Dispatcher? GetDispatcher(Window? owner) =>
        (owner ?? Application.Current?.MainWindow)?.Dispatcher ?? Application.Current?.Dispatcher;

    /// <summary>
    /// Chooses the declining answer for each button set, so a dialog that failed to open reads as a
    /// refusal: YesNo yields No and the YesNo helper returns false, while a lone OK button yields
    /// OK.
    /// </summary>
    private static MessageBoxResult FallbackResult(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
        MessageBoxButton.YesNo => MessageBoxResult.No,
        MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
        _ => MessageBoxResult.OK
    };

    /// <summary>
    /// Core modal. Never bubbles exceptions to the caller.
    /// </summary>
    private static MessageBoxResult ShowCore(
        Window? owner,
        string? title,
        string? message,
        MessageBoxButton buttons,
        Kind kind,
        string? glyphOverride)
    {
        // The bare catch swallows every exception, including one from the overlay callbacks, so
        // callers always receive a MessageBoxResult.
        try
        {
            // The overlay is raised before the modal and lowered after it returns;
            // ThemedMessageBox.Show blocks here until its window closes.
            WindowHelpers.ShowOverlayAction?.Invoke();
            MessageBoxResult result = ThemedMessageBox.Show(owner, title, message, buttons, ToImage(kind), glyphOverride);
            WindowHelpers.HideOverlayAction?.Invoke();
            return result;
        }
        catch
        {
            // The overlay is lowered again on failure so an exception during Show does not leave
            // it up; this also runs if raising the overlay itself threw.
            WindowHelpers.HideOverlayAction?.Invoke();
            return FallbackResult(buttons);
        }
    }

    private static Task<MessageBoxResult> ShowCoreAsync(
        Window? owner,
        string? title,
        string? message,
        MessageBoxButton buttons,
        Kind kind,
        string? glyphOverride)
    {
        Dispatcher? dispatcher = GetDispatcher(owner);
        // With no dispatcher, or when already on its thread, the modal runs synchronously and the
        // returned task is already complete when the caller gets it.
        if (dispatcher == null || dispatcher.CheckAccess())
            return Task.FromResult(ShowCore(owner, title, message, buttons, kind, glyphOverride));

        // From another thread the call is queued on the UI thread and the calling thread is not
        // blocked; the task completes when the dialog closes, carrying ShowCore's fallback if it
        // failed.
        return dispatcher.InvokeAsync(() => ShowCore(owner, title, message, buttons, kind, glyphOverride)).Task;
    }

    // ── String-based overloads (defensive: never crash) ──────────────────

    public static MessageBoxResult Show(string? title, string? message, MessageBoxButton buttons = MessageBoxButton.OK, Kind kind = Kind.Info, Window? owner = null, string? glyphOverride = null) =>
        ShowCore(owner, title, message, buttons, kind, glyphOverride);

    /// <summary>
    /// Takes the same arguments as Show but goes through the dispatcher check, so it can be awaited
    /// from a background thread.
    /// </summary>
    public static Task<MessageBoxResult> ShowAsync(string? title, string? message, MessageBoxButton buttons = MessageBoxButton.OK, Kind kind = Kind.Info, Window? owner = null, string? glyphOverride = null) =>
        ShowCoreAsync(owner, title, message, buttons, kind, glyphOverride);

    // ── Owner-style Show overloads (replacement for MessageBox.Show(owner,...)) ─

    public static MessageBoxResult Show(Window? owner, string? title, string? message) =>
        ShowCore(owner, title, message, MessageBoxButton.OK, Kind.Info, null);

    /// <summary>
    /// An OK-only dialog with a chosen Kind; the glyph defaults from that Kind's image.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string? title, string? message, Kind kind) =>
        ShowCore(owner, title, message, MessageBoxButton.OK, kind, null);

    /// <summary>Legacy convenience: parses the 4th argument as a Kind keyword (info/success/warning/error/question).</summary>
    public static MessageBoxResult Show(Window? owner, string? title, string? message, string? glyphOrKind) =>
        ShowCore(owner, title, message, MessageBoxButton.OK, ParseKind(glyphOrKind), glyphOrKind);

    public static MessageBoxResult Show(Window? owner, string? title, string? message, MessageBoxButton buttons) =>
        ShowCore(owner, title, message, buttons, Kind.Info, null);

    public static MessageBoxResult Show(Window? owner, string? title, string? message, MessageBoxButton buttons, Kind kind, string? glyphOverride = null) =>
        ShowCore(owner, title, message, buttons, kind, glyphOverride);

    public static Task<MessageBoxResult> ShowAsync(Window? owner, string? title, string? message, MessageBoxButton buttons = MessageBoxButton.OK, Kind kind = Kind.Info, string? glyphOverride = null) =>
        ShowCoreAsync(owner, title, message, buttons, kind, glyphOverride);

    // ── Info variants ─

    public static Task<MessageBoxResult> Info(string? title, string? message, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, MessageBoxButton.OK, Kind.Info, glyph);

    /// <summary>
    /// Like Info, each OK-only helper fixes the Kind and goes through ShowCoreAsync, so it can be
    /// awaited from a background thread.
    /// </summary>
    public static Task<MessageBoxResult> Success(string? title, string? message, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, MessageBoxButton.OK, Kind.Success, glyph);

    public static Task<MessageBoxResult> Warn(string? title, string? message, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, MessageBoxButton.OK, Kind.Warning, glyph);

    public static Task<MessageBoxResult> Error(string? title, string? message, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, MessageBoxButton.OK, Kind.Error, glyph);

    /// <summary>
    /// Question keeps a single OK button and only changes the icon; the helpers that return an
    /// answer are YesNo, OkCancel and YesNoCancel.
    /// </summary>
    public static Task<MessageBoxResult> Question(string? title, string? message, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, MessageBoxButton.OK, Kind.Question, glyph);

    /// <summary>
    /// These overloads take the button set explicitly, and they return the raw MessageBoxResult
    /// rather than a bool.
    /// </summary>
    public static Task<MessageBoxResult> Info(string? title, string? message, MessageBoxButton buttons, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, buttons, Kind.Info, glyph);

    public static Task<MessageBoxResult> Success(string? title, string? message, MessageBoxButton buttons, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, buttons, Kind.Success, glyph);

    public static Task<MessageBoxResult> Warn(string? title, string? message, MessageBoxButton buttons, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, buttons, Kind.Warning, glyph);

    public static Task<MessageBoxResult> Error(string? title, string? message, MessageBoxButton buttons, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, buttons, Kind.Error, glyph);

    public static Task<MessageBoxResult> Question(string? title, string? message, MessageBoxButton buttons, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, message, buttons, Kind.Question, glyph);

    // ── Owner-first aliases (matches MessageBox.Show(owner, ...) call sites) ─

    public static Task<MessageBoxResult> Info(Window? owner, string? title, string? message, string? glyph = null) => Info(title, message, owner, glyph);
    /// <summary>
    /// The owner-first aliases only move the owner to the front and forward to the title-first
    /// versions, matching the call shape of MessageBox.Show(owner, ...).
    /// </summary>
    public static Task<MessageBoxResult> Success(Window? owner, string? title, string? message, string? glyph = null) => Success(title, message, owner, glyph);
    public static Task<MessageBoxResult> Warn(Window? owner, string? title, string? message, string? glyph = null) => Warn(title, message, owner, glyph);
    public static Task<MessageBoxResult> Error(Window? owner, string? title, string? message, string? glyph = null) => Error(title, message, owner, glyph);
    public static Task<MessageBoxResult> Question(Window? owner, string? title, string? message, string? glyph = null) => Question(title, message, owner, glyph);

    /// <summary>
    /// The same forwarding applies to the overloads with an explicit button set.
    /// </summary>
    public static Task<MessageBoxResult> Info(Window? owner, string? title, string? message, MessageBoxButton buttons, string? glyph = null) => Info(title, message, buttons, owner, glyph);
    public static Task<MessageBoxResult> Success(Window? owner, string? title, string? message, MessageBoxButton buttons, string? glyph = null) => Success(title, message, buttons, owner, glyph);
    public static Task<MessageBoxResult> Warn(Window? owner, string? title, string? message, MessageBoxButton buttons, string? glyph = null) => Warn(title, message, buttons, owner, glyph);
    public static Task<MessageBoxResult> Error(Window? owner, string? title, string? message, MessageBoxButton buttons, string? glyph = null) => Error(title, message, buttons, owner, glyph);
    public static Task<MessageBoxResult> Question(Window? owner, string? title, string? message, MessageBoxButton buttons, string? glyph = null) => Question(title, message, buttons, owner, glyph);

    // ── Confirmation helpers ─

    public static async Task<bool> YesNo(string? title, string? question, Kind kind = Kind.Question, Window? owner = null, string? glyph = null) =>
        (await ShowCoreAsync(owner, title, question, MessageBoxButton.YesNo, kind, glyph)) == MessageBoxResult.Yes;

    /// <summary>
    /// Returns true only for OK; Cancel, the fallback Cancel from a failed dialog and a window
    /// closed without a button all give false.
    /// </summary>
    public static async Task<bool> OkCancel(string? title, string? question, Kind kind = Kind.Question, Window? owner = null, string? glyph = null) =>
        (await ShowCoreAsync(owner, title, question, MessageBoxButton.OKCancel, kind, glyph)) == MessageBoxResult.OK;

    /// <summary>
    /// Returns Yes, No or Cancel as a <see cref="MessageBoxResult"/>.
    /// For a simpler boolean yes/no use <see cref="YesNo"/>.
    /// </summary>
    public static Task<MessageBoxResult> YesNoCancel(string? title, string? question, Kind kind = Kind.Question, Window? owner = null, string? glyph = null) =>
        ShowCoreAsync(owner, title, question, MessageBoxButton.YesNoCancel, kind, glyph);

    /// <summary>
    /// Uses the plain OK/Cancel buttons and defaults to Warning, returning true only when OK comes
    /// back.
    /// </summary>
    public static async Task<bool> RetryCancel(string? title, string? question, Kind kind = Kind.Warning, Window? owner = null, string? glyph = null) =>
        (await ShowCoreAsync(owner, title, question, MessageBoxButton.OKCancel, kind, glyph)) == MessageBoxResult.OK;

    /// <summary>
    /// Confirm is a plain alias of YesNo, so it returns true only for Yes and false for No, Escape
    /// or a failed dialog.
    /// </summary>
    public static Task<bool> Confirm(string? title, string? question, Kind kind = Kind.Question, Window? owner = null, string? glyph = null) =>
        YesNo(title, question, kind, owner, glyph);

    public static Task<bool> Confirm(Window? owner, string? title, string? question, Kind kind = Kind.Question, string? glyph = null) =>
        YesNo(title, question, kind, owner, glyph);

    /// <summary>
    /// Awaits an OK-only dialog and drops its result, so callers only learn that it has closed.
    /// </summary>
    public static async Task Message(string? title, string? message, Kind kind = Kind.Info, Window? owner = null, string? glyph = null) =>
        await ShowCoreAsync(owner, title, message, MessageBoxButton.OK, kind, glyph);

    /// <summary>
    /// Themed update-available prompt.
    /// Uses <see cref="UpdateDialogWindow"/>, not <see cref="ThemedMessageBox"/>.
    /// </summary>
    public static Task<MessageBoxResult> UpdatePrompt(string? title, string version, string? notes, Window? owner = null)
    {
        Dispatcher? dispatcher = GetDispatcher(owner);
        // On the UI thread, or with no dispatcher, the update window opens directly and the
        // returned task is already complete.
        if (dispatcher == null || dispatcher.CheckAccess())
            return ShowUpdateCore(version, notes, owner);

        // From another thread, Invoke runs ShowUpdateCore synchronously on the UI thread, so the
        // calling thread blocks until the update window closes.
        return dispatcher.Invoke(() => ShowUpdateCore(version, notes, owner));
    }

    private static Task<MessageBoxResult> ShowUpdateCore(string version, string? notes, Window? owner)
    {
        try
        {
            // With no owner, the window is owned by the main window; if there is no Application at
            // all, reading MainWindow throws and the catch returns Cancel.
            var win = new UpdateDialogWindow(version, notes)
            {
                Owner = owner ?? Application.Current!.MainWindow!
            };
            WindowHelpers.ShowOverlayAction?.Invoke();
            // ShowDialog blocks until the window closes; win.Result is read afterwards and wrapped
            // in an already completed task.
            win.ShowDialog();
            WindowHelpers.HideOverlayAction?.Invoke();
            return Task.FromResult(win.Result);
        }
        catch
        {
            // Any failure, including one in the constructor before the overlay was raised, lowers
            // the overlay and reports Cancel.
            WindowHelpers.HideOverlayAction?.Invoke();
            return Task.FromResult(MessageBoxResult.Cancel);
        }
    }
}
