/*
 * Pairs a schedule day scope value with a display label.
 */
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.ViewModels;

public sealed record ScheduleDayOption(ScheduleDayScope Value, string Label)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print both properties.
    /// </summary>
    public override string ToString() => Label;
}
