namespace Synolin.DownloadManager.ViewModels;

/// <summary>
/// Piece size in bytes with its display label; 0 lets the creator size pieces itself.
/// </summary>
public sealed record PieceSizeOption(int Bytes, string Label)
{
    public override string ToString() => Label;
}
