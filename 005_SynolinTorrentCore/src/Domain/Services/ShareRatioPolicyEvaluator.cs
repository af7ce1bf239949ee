namespace Synolin.Torrent.Core.Domain.Services;

public static class ShareRatioPolicyEvaluator
{
    /// <summary>
    /// Uploaded over downloaded bytes; before anything was downloaded (data already on disk) the
    /// torrent size is the base. 0 when there is no base.
    /// </summary>
    public static double CalculateRatio(long downloadedBytes, long uploadedBytes, long totalBytes)
    {
        long basis = downloadedBytes > 0 ? downloadedBytes : totalBytes;
        return basis > 0 ? Math.Max(0, uploadedBytes) / (double)basis : 0;
    }

    /// <summary>
    /// True while seeding once the ratio reaches <paramref name="stopAtRatio"/> or seeding has
    /// lasted <paramref name="stopAfterSeedMinutes"/>; a null or non-positive limit is off.
    /// </summary>
    public static bool ShouldAutoStopSeeding(bool isSeeding, double ratio, double? stopAtRatio, DateTime? seedingStartedAtUtc, int? stopAfterSeedMinutes, DateTime utcNow)
    {
        if (!isSeeding) return false;
        if (stopAtRatio is > 0 && ratio >= stopAtRatio.Value) return true;
        return stopAfterSeedMinutes is > 0 && seedingStartedAtUtc is { } started
            && utcNow - started >= TimeSpan.FromMinutes(stopAfterSeedMinutes.Value);
    }
}
