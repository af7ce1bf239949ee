/*
 * Lists the columns torrents can be sorted by; AddedAt comes first, so it is the default value.
 */
namespace Synolin.Torrent.Core.Domain.Models;

public enum TorrentSortColumn
{
    AddedAt,
    Name,
    Size,
    Progress,
    Status,
    DownloadSpeed,
    UploadSpeed,
    Peers,
    Eta,
    Ratio
}
