using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.ViewModels;

/// <summary>
/// Torrent category with its display label, listed in the add-torrent dialog.
/// </summary>
public sealed record CategoryOption(TorrentCategory Value, string Label)
{
    public override string ToString() => Label;
}
