/*
 * Holds the update manifest as System.Text.Json reads it, each property bound to a fixed JSON key;
 * keys a manifest omits keep their defaults, so Version stays empty and the rest stay null.
 */
using System.Text.Json.Serialization;

namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// The update manifest the update server publishes; same JSON form as the download manager's.
/// </summary>
public sealed class AppUpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("installerUrl")]
    public string? InstallerUrl { get; set; }

    [JsonPropertyName("installerSha256")]
    public string? InstallerSha256 { get; set; }

    [JsonPropertyName("portableUrl")]
    public string? PortableUrl { get; set; }

    [JsonPropertyName("portableSha256")]
    public string? PortableSha256 { get; set; }

    /// <summary>
    /// The generic package, used only when the edition's own url is blank; its kind is then judged
    /// by a .exe ending.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}
