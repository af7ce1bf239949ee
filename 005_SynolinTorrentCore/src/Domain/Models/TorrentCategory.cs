/*
 * Lists torrent content categories; All comes first, so it has value zero and is the default.
 */
namespace Synolin.Torrent.Core.Domain.Models;

public enum TorrentCategory
{
    All,
    Video,
    Software,
    Music,
    Documents,
    Other,
    Unknown
}
