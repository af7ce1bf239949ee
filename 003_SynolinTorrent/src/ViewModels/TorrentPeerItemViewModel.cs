/*
 * Immutable snapshot of one torrent peer for display, pairing raw values with text properties that
 * are formatted again on each read.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Torrent.Services;

namespace Synolin.Torrent.ViewModels;

public sealed record TorrentPeerItemViewModel(
    string Endpoint,
    string IpAddress,
    string ClientName,
    string Flags,
    double ProgressPercent,
    long DownloadSpeed,
    long UploadSpeed,
    bool IsSeeder)
{
    /// <summary>
    /// Rounded to one decimal place, so 42.36 shows as "42.4%".
    /// </summary>
    public string ProgressText => $"{ProgressPercent:0.0}%";

    public string DownloadSpeedText => TorrentFormatHelper.FormatSpeed(DownloadSpeed);

    public string UploadSpeedText => TorrentFormatHelper.FormatSpeed(UploadSpeed);
}
