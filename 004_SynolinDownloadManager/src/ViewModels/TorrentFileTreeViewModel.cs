/*
 * Turns a flat list of torrent file entries into an expandable folder tree and keeps a flat
 * VisibleNodes list that holds only the rows whose ancestors are all expanded. Load rebuilds the
 * tree through TorrentFileTreeBuilder, keeps the folders' open or closed state across the rebuild,
 * and indexes every file (leaf) by its relative path. UpdateLiveEntries uses that index to patch
 * live values in place, and rebuilds only when the set of paths changes. The expand, collapse and
 * select commands walk the tree from the roots. Selection changes reach the owner through two
 * optional callbacks: a summary notification and a batch of per-file priority changes.
 */
namespace Synolin.DownloadManager.ViewModels
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Synolin.Torrent.Core.Domain.Models;
    using Synolin.Torrent.Core.Domain.Services;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;

    /// <summary>
    /// ViewModel cho cây file torrent.
    /// </summary>
    public partial class TorrentFileTreeViewModel : ObservableObject
    {
        /// <summary>
        /// Top-level nodes only; folders hold their own Children, so every recursive walk here
        /// starts from this list.
        /// </summary>
        private readonly List<TorrentFileTreeNodeViewModel> _roots = new();
        /// <summary>
        /// Holds files only, never folders, keyed by their full relative path with case-sensitive
        /// matching. Its Count is the number of files, which HasItems and UpdateLiveEntries rely
        /// on.
        /// </summary>
        private readonly Dictionary<string, TorrentFileTreeNodeViewModel> _leafLookup = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Both callbacks may be null; each call site uses ?.Invoke, so the view model also works
        /// with no owner listening.
        /// </summary>
        private readonly System.Action<IReadOnlyDictionary<string, TorrentFilePriority>> _onBatchPriorityChanged;
        private readonly System.Action _onSelectionSummaryChanged;
        private readonly int _autoExpandMaxLeaves;
        private readonly bool _expandRootFolders;

        public ObservableCollection<TorrentFileTreeNodeViewModel> VisibleNodes { get; } = new();

        public bool HasItems => _leafLookup.Count > 0;

        /// <summary>
        /// VisibleNodes is checked as well as the roots, so a folder showing in the visible list
        /// also counts.
        /// </summary>
        public bool HasFolders => _roots.Any(r => r.IsFolder) || VisibleNodes.Any(n => n.IsFolder);

        /// <summary>
        /// Sums only the root nodes' SizeBytes, so a folder's size is taken to already cover its
        /// children.
        /// </summary>
        public long TotalBytes => _roots.Sum(r => r.SizeBytes);

        /// <summary>
        /// Only leaves whose IsChecked is exactly true count; false and null both add nothing.
        /// </summary>
        public long SelectedBytes =>
            _leafLookup.Values.Where(v => v.IsChecked == true).Sum(v => v.SizeBytes);

        /// <summary>
        /// Khởi tạo ViewModel tree file.
        /// </summary>
        /// <param name="onBatchPriorityChanged">Callback cho batch update priority.</param>
        /// <param name="onSelectionSummaryChanged">Callback khi summary thay đổi.</param>
        /// <param name="autoExpandMaxLeaves">Số file tối đa để tự động mở rộng.</param>
        /// <param name="expandRootFolders">Mặc định mở root folder.</param>
        public TorrentFileTreeViewModel(
            System.Action<IReadOnlyDictionary<string, TorrentFilePriority>>? onBatchPriorityChanged = null,
            System.Action? onSelectionSummaryChanged = null,
            int autoExpandMaxLeaves = 10,
            bool expandRootFolders = false)
        {
            _onBatchPriorityChanged = onBatchPriorityChanged;
            _onSelectionSummaryChanged = onSelectionSummaryChanged;
            _autoExpandMaxLeaves = autoExpandMaxLeaves;
            _expandRootFolders = expandRootFolders;
        }

        /// <summary>
        /// Nạp lại cây file từ danh sách entry.
        /// </summary>
        /// <param name="entries">Danh sách entry torrent file.</param>
        public void Load(IReadOnlyList<TorrentFileEntry> entries)
        {
            // Captured before _roots is cleared, because the capture reads the old tree; swapping
            // these lines would always restore nothing.
            Dictionary<string, bool> previousExpansion = CaptureExpansionState();

            _roots.Clear();
            _leafLookup.Clear();

            IReadOnlyList<TorrentFileTreeNode> roots = TorrentFileTreeBuilder.BuildTree(
                entries,
                _autoExpandMaxLeaves,
                _expandRootFolders);

            foreach (TorrentFileTreeNode modelNode in roots)
            {
                var node = new TorrentFileTreeNodeViewModel(modelNode, parent: null, this);
                // Restores each folder's saved state before RebuildVisibleNodes runs, so a folder
                // that was open before the reload is still open in the new visible list.
                ApplyExpansionState(node, previousExpansion);
                _roots.Add(node);
                // If two files share a relative path, the later one replaces the earlier one in
                // the lookup.
                RegisterLeaves(node);
            }

            RebuildVisibleNodes();
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(HasFolders));
            _onSelectionSummaryChanged?.Invoke();
        }

        /// <summary>
        /// Cập nhật dữ liệu realtime của các file; nạp lại cây khi danh sách thay đổi.
        /// </summary>
        /// <param name="incoming">Danh sách entry torrent file.</param>
        public void UpdateLiveEntries(IReadOnlyList<TorrentFileEntry> incoming)
        {
            // An empty list clears the tree only when files are currently shown, so repeated empty
            // updates do no work.
            if (incoming.Count == 0)
            {
                if (_leafLookup.Count > 0)
                {
                    Load(System.Array.Empty<TorrentFileEntry>());
                }

                return;
            }

            // Any difference in count or in paths forces a full reload. For example, three files
            // shown and three incoming, with one of them renamed, fail ContainsKey and rebuild the
            // tree instead of patching it.
            if (_leafLookup.Count != incoming.Count
                || incoming.Any(entry => !_leafLookup.ContainsKey(entry.RelativePath)))
            {
                Load(incoming);
                return;
            }

            foreach (TorrentFileEntry entry in incoming)
            {
                if (_leafLookup.TryGetValue(entry.RelativePath, out TorrentFileTreeNodeViewModel? viewModel))
                {
                    viewModel.UpdateFromLeaf(entry);
                }
            }

            // After the leaves change, each root folder recomputes its summary from its children
            // so the folder rows match the files.
            foreach (TorrentFileTreeNodeViewModel root in _roots)
            {
                if (root.IsFolder)
                {
                    root.SyncSummaryFromChildren();
                }
            }

            _onSelectionSummaryChanged?.Invoke();
        }

        /// <summary>
        /// Mở rộng tất cả folder trong cây.
        /// </summary>
        [RelayCommand]
        public void ExpandAll()
        {
            SetExpansionRecursive(_roots, true);
            RebuildVisibleNodes();
        }

        /// <summary>
        /// Đóng tất cả folder trong cây.
        /// </summary>
        [RelayCommand]
        public void CollapseAll()
        {
            SetExpansionRecursive(_roots, false);
            RebuildVisibleNodes();
        }

        /// <summary>
        /// Chọn tất cả file trong cây.
        /// </summary>
        [RelayCommand]
        public void SelectAll()
        {
            var updates = new Dictionary<string, TorrentFilePriority>(System.StringComparer.Ordinal);

            foreach (TorrentFileTreeNodeViewModel root in _roots)
            {
                // Each root fills the shared updates map as it applies the check state. The batch
                // callback then gets a single dictionary and not one call per file.
                root.ApplyCheckedToSubtree(true, updates);
            }

            NotifySelectionAndPriorityChanged(updates);
        }

        /// <summary>
        /// Bỏ chọn tất cả file trong cây.
        /// </summary>
        [RelayCommand]
        public void DeselectAll()
        {
            var updates = new Dictionary<string, TorrentFilePriority>(System.StringComparer.Ordinal);

            foreach (TorrentFileTreeNodeViewModel root in _roots)
            {
                root.ApplyCheckedToSubtree(false, updates);
            }

            NotifySelectionAndPriorityChanged(updates);
        }

        /// <summary>
        /// Xuất dictionary ánh xạ từ full path sang priority.
        /// </summary>
        /// <returns>Dictionary chứa độ ưu tiên các file.</returns>
        public Dictionary<string, TorrentFilePriority> ExportFilePriorities()
        {
            // Only files are exported, because folders are never put in _leafLookup. Each leaf's
            // selected index is turned back into a TorrentFilePriority.
            return _leafLookup.ToDictionary(
                kv => kv.Key,
                kv => TorrentFileTreeNodeViewModel.IndexToPriority(kv.Value.SelectedPriorityIndex),
                System.StringComparer.Ordinal);
        }

        /// <summary>
        /// Clearing and refilling the whole list is how every expand or collapse change reaches the
        /// view.
        /// </summary>
        internal void RebuildVisibleNodes()
        {
            VisibleNodes.Clear();
            AppendVisible(_roots);
        }

        internal void NotifySelectionAndPriorityChanged(IReadOnlyDictionary<string, TorrentFilePriority> updates)
        {
            _onSelectionSummaryChanged?.Invoke();

            // The summary callback always fires, but the priority callback is skipped when nothing
            // changed, for example after DeselectAll on a tree that is already fully unchecked.
            if (updates.Count > 0)
            {
                _onBatchPriorityChanged?.Invoke(updates);
            }
        }

        private void RegisterLeaves(TorrentFileTreeNodeViewModel node)
        {
            if (!node.IsFolder)
            {
                _leafLookup[node.FullRelativePath] = node;
                return;
            }

            foreach (TorrentFileTreeNodeViewModel child in node.Children)
            {
                RegisterLeaves(child);
            }
        }

        /// <summary>
        /// Depth-first, parent before children. With A expanded holding a1 and a2, and B collapsed
        /// holding b1, the order is A, a1, a2, B, and b1 is left out.
        /// </summary>
        private void AppendVisible(IEnumerable<TorrentFileTreeNodeViewModel> nodes)
        {
            foreach (TorrentFileTreeNodeViewModel node in nodes)
            {
                VisibleNodes.Add(node);

                if (node.IsFolder && node.IsExpanded && node.Children.Count > 0)
                {
                    AppendVisible(node.Children);
                }
            }
        }

        private Dictionary<string, bool> CaptureExpansionState()
        {
            // Case-insensitive, unlike _leafLookup, so folder paths that differ only in case share
            // one saved state.
            var map = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
            CollectExpansionRecursive(_roots, map);
            return map;
        }

        private static void CollectExpansionRecursive(
            IEnumerable<TorrentFileTreeNodeViewModel> nodes,
            Dictionary<string, bool> map)
        {
            foreach (TorrentFileTreeNodeViewModel node in nodes)
            {
                if (!node.IsFolder)
                {
                    continue;
                }

                // Folders are recorded whether open or closed, so a closed folder stays closed
                // after a reload even when the builder would have opened it.
                map[node.FullRelativePath] = node.IsExpanded;

                if (node.Children.Count > 0)
                {
                    CollectExpansionRecursive(node.Children, map);
                }
            }
        }

        private static void ApplyExpansionState(
            TorrentFileTreeNodeViewModel node,
            Dictionary<string, bool> previousExpansion)
        {
            if (!node.IsFolder)
            {
                return;
            }

            // Folders with no saved entry, such as ones new in this load, keep whatever expansion
            // the builder gave them.
            if (previousExpansion.TryGetValue(node.FullRelativePath, out bool expanded))
            {
                node.SetIsExpandedDirect(expanded);
            }

            foreach (TorrentFileTreeNodeViewModel child in node.Children)
            {
                ApplyExpansionState(child, previousExpansion);
            }
        }

        private static void SetExpansionRecursive(IEnumerable<TorrentFileTreeNodeViewModel> nodes, bool expanded)
        {
            foreach (TorrentFileTreeNodeViewModel node in nodes)
            {
                if (!node.IsFolder)
                {
                    continue;
                }

                // Recurses only into folders; files have nothing to expand.
                node.SetIsExpandedDirect(expanded);
                SetExpansionRecursive(node.Children, expanded);
            }
        }
    }
}
