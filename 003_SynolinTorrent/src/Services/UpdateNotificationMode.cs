namespace Synolin.Torrent.Services;

/// <summary>
/// The states UpdateNotificationDialog can show.
/// </summary>
public enum UpdateNotificationMode
{
    UpdateAvailable,
    UpdateCompleted,
    UpToDate,
    Error
}
