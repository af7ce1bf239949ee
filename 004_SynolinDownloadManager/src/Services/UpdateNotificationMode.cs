/*
 * Lists the four kinds of update notification the app can show.
 */
namespace Synolin.DownloadManager;

public enum UpdateNotificationMode
{
    UpdateAvailable,
    UpdateCompleted,
    UpToDate,
    Error
}
