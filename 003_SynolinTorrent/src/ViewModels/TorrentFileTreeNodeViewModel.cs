/*
 * Represents one row of a torrent's file tree as a WPF view model. A row is either a leaf file or
 * a folder whose size, progress, checkbox and priority are summed up from its children. A change
 * to a checkbox or priority flows down to every leaf below, collecting path-to-priority updates
 * for the owner. It then flows back up through each ancestor's SyncSummaryFromChildren. The
 * _suppressCallbacks flag is shared by these paths so that internal writes don't re-enter the
 * change handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Synolin.Torrent.ViewModels;

/// <summary>
/// Node hiển thị trong tree: file leaf hoặc folder tổng hợp.
/// </summary>
public sealed partial class TorrentFileTreeNodeViewModel : ObservableObject
{
    /// <summary>
    /// Shared tree view model that receives visible-row rebuild requests and the batched priority
    /// updates.
    /// </summary>
    private readonly TorrentFileTreeViewModel _owner;
    /// <summary>
    /// While true, OnIsCheckedChanged and OnSelectedPriorityIndexChanged return at once, so
    /// internal writes don't cascade again.
    /// </summary>
    private bool _suppressCallbacks;
    /// <summary>
    /// While true, expand changes skip the owner's visible-row rebuild.
    /// </summary>
    private bool _suppressExpandRebuild;

    public TorrentFileTreeNodeViewModel(TorrentFileTreeNode model, TorrentFileTreeNodeViewModel? parent, TorrentFileTreeViewModel owner)
    {
        Parent = parent;
        _owner = owner;

        Name = model.Name;
        FullRelativePath = model.FullRelativePath;
        IsFolder = model.IsFolder;
        Depth = model.Depth;
        // Indent grows 18 units per level, so depth 2 gets a left margin of 36.
        IndentMargin = new Thickness(model.Depth * 18, 0, 0, 0);
        LeafFileCount = model.LeafFileCount;
        // Writing backing fields directly here raises no change notifications and runs no change
        // handlers.
        _isExpanded = model.DefaultExpanded;

        _sizeBytes = model.SizeBytes;
        _downloadedBytes = model.DownloadedBytes;
        _progressPercent = model.ProgressPercent;

        if (model.IsFolder)
        {
            foreach (var child in model.Children)
            {
                // Children are built depth-first, so every descendant exists before this folder
                // summarizes them.
                Children.Add(new TorrentFileTreeNodeViewModel(child, this, owner));
            }

            // A folder's checkbox, priority, size and progress come from its children, not from
            // the model.
            SyncSummaryFromChildren();
        }
        else
        {
            _suppressCallbacks = true;
            // Only a leaf's own priority decides its checkbox: DoNotDownload means unchecked.
            _isChecked = model.Priority != TorrentFilePriority.DoNotDownload;
            _selectedPriorityIndex = PriorityToIndex(model.Priority);
            _suppressCallbacks = false;
        }
    }

    public TorrentFileTreeNodeViewModel? Parent { get; }
    /// <summary>
    /// Stays empty for leaves; folders fill it once in the constructor.
    /// </summary>
    public List<TorrentFileTreeNodeViewModel> Children { get; } = [];
    public string Name { get; }
    public string FullRelativePath { get; }
    public bool IsFolder { get; }
    public bool IsLeaf => !IsFolder;
    public int Depth { get; }
    public Thickness IndentMargin { get; }
    public int LeafFileCount { get; private set; }

    /// <summary>
    /// Positions match PriorityToIndex and IndexToPriority, from DoNotDownload at 0 to Highest at
    /// 4.
    /// </summary>
    public IReadOnlyList<string> PriorityOptions { get; } =
    [
        "Bỏ qua",
        "Thấp",
        "Bình thường",
        "Cao",
        "Tối đa"
    ];

    #region Observable state

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private long _sizeBytes;

    [ObservableProperty]
    private long _downloadedBytes;

    [ObservableProperty]
    private double _progressPercent;

    /// <summary>
    /// null = indeterminate trên folder (tri‑state).
    /// </summary>
    [ObservableProperty]
    private bool? _isChecked;

    /// <summary>
    /// Index into PriorityOptions. Folders use -1 when their children have different priorities.
    /// </summary>
    [ObservableProperty]
    private int _selectedPriorityIndex;

    #endregion

    #region Computed display

    public string SizeText => TorrentFormatHelper.FormatBytes(SizeBytes);

    public string DownloadedText => TorrentFormatHelper.FormatBytes(DownloadedBytes);

    /// <summary>
    /// Clamped at zero, so a downloaded count above the size shows nothing remaining.
    /// </summary>
    public long RemainingBytes => Math.Max(0, SizeBytes - DownloadedBytes);

    public string RemainingText => TorrentFormatHelper.FormatBytes(RemainingBytes);

    /// <summary>
    /// One decimal place, so 25 shows as "25.0%".
    /// </summary>
    public string ProgressText => $"{ProgressPercent:0.0}%";

    public TorrentNodeTransferStage TransferStage =>
        TorrentFileTreeBuilder.EvaluateTransferStage(IsChecked == false, SizeBytes, DownloadedBytes, ProgressPercent);

    public string TransferStageText => TorrentFormatHelper.FormatNodeTransferStage(TransferStage);

    public string ExpanderGlyph => IsExpanded ? "▾" : "▸";

    public string LeafCountBadge => IsFolder ? $"({LeafFileCount} tệp)" : string.Empty;

    public bool CanPreview => IsLeaf && TorrentMediaPreviewService.IsPlayableMedia(FullRelativePath);

    #endregion

    #region Recalculated summary

    /// <summary>
    /// The generated setters don't announce these derived properties, so this must run after sizes
    /// or progress change.
    /// </summary>
    private void NotifyCalculatedPropertiesChanged()
    {
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(DownloadedText));
        OnPropertyChanged(nameof(RemainingBytes));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(TransferStage));
        OnPropertyChanged(nameof(TransferStageText));
    }

    #endregion

    #region Expand

    /// <summary>
    /// The toolkit generates a ToggleExpandCommand from this method for binding. Leaves ignore it.
    /// </summary>
    [RelayCommand]
    private void ToggleExpand()
    {
        if (!IsFolder)
        {
            return;
        }

        IsExpanded = !IsExpanded;
    }

    /// <summary>Khôi phục trạng thái mở rộng (cache) không gọi lại RebuildVisibleNodes từng node.</summary>
    internal void SetIsExpandedDirect(bool expanded)
    {
        if (IsExpanded == expanded)
        {
            return;
        }

        _suppressExpandRebuild = true;
        IsExpanded = expanded;
        _suppressExpandRebuild = false;
        OnPropertyChanged(nameof(ExpanderGlyph));
    }

    #endregion

    #region Priority / selection

    /// <summary>
    /// Every user-driven expand or collapse rebuilds the owner's visible-row list right away.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(ExpanderGlyph));
        if (!_suppressExpandRebuild)
        {
            _owner.RebuildVisibleNodes();
        }
    }

    partial void OnIsCheckedChanged(bool? value)
    {
        if (_suppressCallbacks)
        {
            return;
        }

        // A null value, which a tri-state checkbox can cycle to, is treated as checking the node.
        var selected = value ?? true;
        if (value == null)
        {
            // Forces the box back to checked. An index of 0 becomes Normal (2). Any other index,
            // including a folder's mixed -1, is kept.
            SetSilently(true, SelectedPriorityIndex == 0 ? 2 : SelectedPriorityIndex);
        }

        var updates = new Dictionary<string, TorrentFilePriority>(StringComparer.Ordinal);
        // Pushes the state down first, then re-summarizes ancestors, then hands all leaf changes
        // to the owner in one batch.
        ApplyCheckedToSubtree(selected, updates);
        BubbleUpStateChanges();
        _owner.NotifySelectionAndPriorityChanged(updates);
    }

    internal void ApplyCheckedToSubtree(bool isChecked, Dictionary<string, TorrentFilePriority> updates)
    {
        if (IsFolder)
        {
            foreach (var child in Children)
            {
                child.ApplyCheckedToSubtree(isChecked, updates);
            }

            SyncSummaryFromChildren();
            return;
        }

        // A leaf keeps its chosen priority when checked, unless that priority is DoNotDownload.
        // For example, index 3 stays High, while index 0 becomes Normal. Unchecking always gives
        // DoNotDownload, at index 0.
        var priority = IndexToPriority(SelectedPriorityIndex);
        var effective = isChecked
            ? (priority == TorrentFilePriority.DoNotDownload ? TorrentFilePriority.Normal : priority)
            : TorrentFilePriority.DoNotDownload;

        SetSilently(isChecked, PriorityToIndex(effective));
        // Keyed by ordinal path, so a repeated path keeps only its last priority.
        updates[FullRelativePath] = effective;
    }

    partial void OnSelectedPriorityIndexChanged(int value)
    {
        if (_suppressCallbacks)
        {
            return;
        }

        var priority = IndexToPriority(value);
        // Picking index 0 unchecks this node, and any other index checks it. SetSilently keeps
        // that write from re-entering this handler.
        SetSilently(priority != TorrentFilePriority.DoNotDownload, value);
        var updates = new Dictionary<string, TorrentFilePriority>(StringComparer.Ordinal);
        // A folder pushes one priority to every leaf below it. For example, choosing High on a
        // folder sets all of its files to High.
        ApplyPriorityToSubtree(priority, updates);
        BubbleUpStateChanges();
        _owner.NotifySelectionAndPriorityChanged(updates);
    }

    internal void ApplyPriorityToSubtree(TorrentFilePriority priority, Dictionary<string, TorrentFilePriority> updates)
    {
        if (IsFolder)
        {
            foreach (var child in Children)
            {
                child.ApplyPriorityToSubtree(priority, updates);
            }

            SyncSummaryFromChildren();
            return;
        }

        SetSilently(priority != TorrentFilePriority.DoNotDownload, PriorityToIndex(priority));
        updates[FullRelativePath] = priority;
    }

    /// <summary>Đồng bộ ưu tiên từ danh sách file engine (hộp thoại mở, switch engine, peer change).</summary>
    internal void UpdateFromLeaf(TorrentFileEntry entry)
    {
        SizeBytes = entry.SizeBytes;
        DownloadedBytes = entry.DownloadedBytes;
        ProgressPercent = entry.ProgressPercent;

        var idx = PriorityToIndex(entry.Priority);
        var checkedState = entry.Priority != TorrentFilePriority.DoNotDownload;
        // The silent write is skipped when nothing differs, which avoids needless notifications.
        if (IsChecked != checkedState || SelectedPriorityIndex != idx)
        {
            SetSilently(checkedState, idx);
        }

        NotifyCalculatedPropertiesChanged();
    }

    /// <summary>
    /// Tổng hợp số liệu + checkbox/ưu tiên của folder từ các con trực tiếp.
    /// Gọi đệ quy từ node lá; mỗi con trực tiếp đã được tổng hợp trước khi aggregate folder cha.
    /// </summary>
    internal void SyncSummaryFromChildren()
    {
        // A folder with no children keeps the values it already has.
        if (!IsFolder || Children.Count == 0)
        {
            return;
        }

        long totalSize = 0;
        long downloaded = 0;
        int checkedCount = 0;
        int uncheckedCount = 0;
        bool hasIndeterminate = false;
        int? commonPriority = null;
        var samePriority = true;

        foreach (var child in Children)
        {
            if (child.IsFolder)
            {
                // Recursion re-summarizes the whole subtree, not just the direct children.
                child.SyncSummaryFromChildren();
            }

            totalSize += child.SizeBytes;
            downloaded += child.DownloadedBytes;

            if (child.IsChecked == null)
            {
                hasIndeterminate = true;
            }
            else if (child.IsChecked == true)
            {
                checkedCount++;
            }
            else
            {
                uncheckedCount++;
            }

            var priorityIdx = child.SelectedPriorityIndex;
            if (priorityIdx < 0)
            {
                samePriority = false;
            }
            else if (commonPriority == null)
            {
                commonPriority = priorityIdx;
            }
            else if (commonPriority.Value != priorityIdx)
            {
                samePriority = false;
            }
        }

        SizeBytes = totalSize;
        DownloadedBytes = downloaded;
        // For example, 512 of 2048 bytes gives 25%. A total of zero gives 0, so there is no
        // division by zero.
        ProgressPercent = totalSize <= 0
            ? 0
            : Math.Clamp(downloaded / (double)totalSize * 100.0, 0, 100);

        // Any indeterminate child, or a mix of checked and unchecked children, gives null.
        // Otherwise the result is true when all are checked and false when none are.
        bool? checkedState = hasIndeterminate
            ? null
            : checkedCount > 0 && uncheckedCount > 0
                ? null
                : checkedCount > 0;

        // Children at indices 2, 2, 2 give 2. Children at 2, 2, 3, or any child at -1, give -1,
        // the mixed state.
        var priorityIdxOut = samePriority && commonPriority != null ? commonPriority.Value : -1;
        // set internal without cascading to children (already consistent), but avoids infinite loops:
        SetSilently(checkedState, priorityIdxOut);

        NotifyCalculatedPropertiesChanged();
    }

    /// <summary>
    /// Walks from the parent up to the root, re-summarizing each ancestor after a change in this
    /// subtree.
    /// </summary>
    private void BubbleUpStateChanges()
    {
        TorrentFileTreeNodeViewModel? p = Parent;
        while (p != null)
        {
            p.SyncSummaryFromChildren();
            p = p.Parent;
        }
    }

    /// <summary>
    /// Still raises PropertyChanged for both values. TransferStage is announced because it depends
    /// on IsChecked.
    /// </summary>
    private void SetSilently(bool? isChecked, int priorityIndex)
    {
        _suppressCallbacks = true;
        IsChecked = isChecked;
        SelectedPriorityIndex = priorityIndex;
        _suppressCallbacks = false;
        OnPropertyChanged(nameof(TransferStage));
        OnPropertyChanged(nameof(TransferStageText));
    }

    #endregion

    #region Priority mapping

    /// <summary>
    /// Unknown enum values fall back to Normal's index, 2.
    /// </summary>
    internal static int PriorityToIndex(TorrentFilePriority priority) => priority switch
    {
        TorrentFilePriority.DoNotDownload => 0,
        TorrentFilePriority.Low => 1,
        TorrentFilePriority.Normal => 2,
        TorrentFilePriority.High => 3,
        TorrentFilePriority.Highest => 4,
        _ => 2
    };

    /// <summary>
    /// Out-of-range indices, including a folder's -1, map to Normal.
    /// </summary>
    internal static TorrentFilePriority IndexToPriority(int index) => index switch
    {
        0 => TorrentFilePriority.DoNotDownload,
        1 => TorrentFilePriority.Low,
        2 => TorrentFilePriority.Normal,
        3 => TorrentFilePriority.High,
        4 => TorrentFilePriority.Highest,
        _ => TorrentFilePriority.Normal
    };

    #endregion
}
