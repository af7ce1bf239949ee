namespace Synolin.DownloadManager.Services;

public static class ChecksumVerifier
{
    /// <summary>
    /// Compares two hex hashes ignoring case, surrounding spaces and inner spaces or dashes.
    /// </summary>
    public static bool Verify(string actual, string expected) =>
        string.Equals(Normalize(actual), Normalize(expected), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string value) =>
        new(value.Trim().Where(c => c != ' ' && c != '-').ToArray());
}
