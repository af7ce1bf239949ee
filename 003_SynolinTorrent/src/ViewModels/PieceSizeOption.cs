/*
 * Pairs a piece size in bytes with its label, which ToString returns.
 */
namespace Synolin.Torrent.ViewModels;

public sealed record PieceSizeOption(int Bytes, string Label)
{
    public override string ToString() => Label;
}
