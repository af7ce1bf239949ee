/*
 * Maps an update manifest's camelCase JSON keys onto properties through JsonPropertyName; the
 * installer and portable packages each have their own URL, SHA-256 string and byte size, alongside
 * the standalone url and sha256 keys.
 */
using System.Text.Json.Serialization;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed class AppUpdateManifest
{
    /// <summary>
    /// Starts as an empty string, so JSON without a version key leaves "" here rather than null.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("releasedAt")]
    public string? ReleasedAt { get; set; }

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("installerUrl")]
    public string? InstallerUrl { get; set; }

    [JsonPropertyName("installerSha256")]
    public string? InstallerSha256 { get; set; }

    /// <summary>
    /// A missing key leaves this at 0.
    /// </summary>
    [JsonPropertyName("installerBytes")]
    public long InstallerBytes { get; set; }

    [JsonPropertyName("portableUrl")]
    public string? PortableUrl { get; set; }

    [JsonPropertyName("portableSha256")]
    public string? PortableSha256 { get; set; }

    [JsonPropertyName("portableBytes")]
    public long PortableBytes { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}
