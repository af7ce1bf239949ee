/*
 * Pairs a schedule day scope with its label, and ToString returns the label so a combo box shows
 * it.
 */
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.DownloadManager.ViewModels;

/// <summary>
/// Lựa chọn trong combo "Ngày": giá trị <see cref="ScheduleDayScope"/> kèm nhãn hiển thị.
/// </summary>
public sealed record ScheduleDayOption(ScheduleDayScope Value, string Label)
{
    public override string ToString() => Label;
}
