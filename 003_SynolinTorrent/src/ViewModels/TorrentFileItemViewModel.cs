namespace Synolin.Torrent.ViewModels
{
    using System.Collections.Generic;
    using Synolin.Torrent.Core.Domain.Models;
    using Synolin.Torrent.Services;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;

    /// <summary>
    /// Tùy chọn ưu tiên hiển thị trong danh sách.
    /// </summary>
    public sealed class PriorityChoice
    {
        /// <summary>
        /// Khởi tạo lựa chọn ưu tiên torrent file.
        /// </summary>
        /// <param name="value">Giá trị ưu tiên.</param>
        /// <param name="label">Nhãn hiển thị.</param>
        public PriorityChoice(TorrentFilePriority value, string label)
        {
            Value = value;
            Label = label;
        }

        /// <summary>
        /// Gets giá trị ưu tiên lưu trữ trong hệ thống cốt lõi.
        /// </summary>
        public TorrentFilePriority Value { get; }

        /// <summary>
        /// Gets nhãn hiển thị trong ComboBox.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Gets text hiển thị cho item.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Lớp ViewModel phục vụ hiển thị thông tin file torrent.
    /// </summary>
    public partial class TorrentFileItemViewModel : ObservableObject
    {
        /// <summary>
        /// This is called on every user or checkbox driven priority change, but not for changes
        /// pushed from the engine in UpdateFrom.
        /// </summary>
        private readonly System.Action<TorrentFileItemViewModel, TorrentFilePriority> _onPriorityChanged;
        /// <summary>
        /// This is set while code changes IsChecked itself, so OnIsCheckedChanged does not turn
        /// that change back into a second priority write and callback.
        /// </summary>
        private bool _suppressNotification;

        /// <summary>
        /// Khởi tạo đối tượng ViewModel file torrent.
        /// </summary>
        /// <param name="entry">Entry dữ liệu từ tầng Core.</param>
        /// <param name="onPriorityChanged">Callback kích hoạt khi độ ưu tiên thay đổi.</param>
        public TorrentFileItemViewModel(TorrentFileEntry entry, System.Action<TorrentFileItemViewModel, TorrentFilePriority> onPriorityChanged)
        {
            Index = entry.Index;
            RelativePath = entry.RelativePath;
            FullPath = entry.FullPath;
            SizeBytes = entry.SizeBytes;
            _downloadedBytes = entry.DownloadedBytes;
            _progressPercent = entry.ProgressPercent;
            _priority = entry.Priority;
            // A file is checked exactly when its priority is not Skip; the setters and handlers
            // below keep that rule.
            _isChecked = entry.Priority != TorrentFilePriority.DoNotDownload;
            _onPriorityChanged = onPriorityChanged;
        }

        /// <summary>
        /// Gets chỉ số tệp trong torrent.
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// Gets đường dẫn tương đối trong torrent.
        /// </summary>
        public string RelativePath { get; }

        /// <summary>
        /// Gets đường dẫn tuyệt đối trên đĩa.
        /// </summary>
        public string FullPath { get; }

        /// <summary>
        /// Gets kích thước tệp hiển thị.
        /// </summary>
        public string SizeText => TorrentFormatHelper.FormatBytes(SizeBytes);

        /// <summary>
        /// Gets tỷ lệ phần trăm tiến độ hiển thị.
        /// </summary>
        public string ProgressText => $"{ProgressPercent:0.0}%";

        /// <summary>
        /// Gets trạng thái thứ tự ưu tiên văn bản.
        /// </summary>
        public string PriorityText => TorrentFormatHelper.FormatPriority(Priority);

        /// <summary>
        /// Gets a value indicating whether tệp có thể xem trước dạng media.
        /// </summary>
        public bool CanPreview => TorrentMediaPreviewService.IsPlayableMedia(FullPath);

        /// <summary>
        /// Danh sách ưu tiên tải xuống.
        /// </summary>
        public IReadOnlyList<PriorityChoice> PriorityOptions { get; } =
        [
            new PriorityChoice(TorrentFilePriority.DoNotDownload, "Bỏ qua"),
            new PriorityChoice(TorrentFilePriority.Low, "Thấp"),
            new PriorityChoice(TorrentFilePriority.Normal, "Bình thường"),
            new PriorityChoice(TorrentFilePriority.High, "Cao"),
            new PriorityChoice(TorrentFilePriority.Highest, "Tối đa"),
        ];

        /// <summary>
        /// Gets or sets lựa chọn ưu tiên đang chọn trong ComboBox.
        /// </summary>
        public int SelectedPriorityIndex
        {
            // Any priority outside the four listed values, Normal included, shows as index 2.
            get => Priority switch
            {
                TorrentFilePriority.DoNotDownload => 0,
                TorrentFilePriority.Low => 1,
                TorrentFilePriority.High => 3,
                TorrentFilePriority.Highest => 4,
                _ => 2,
            };
            set
            {
                // An index outside 0 to 4, such as -1 from a cleared ComboBox, maps to Normal and
                // is not rejected.
                TorrentFilePriority newPriority = value switch
                {
                    0 => TorrentFilePriority.DoNotDownload,
                    1 => TorrentFilePriority.Low,
                    3 => TorrentFilePriority.High,
                    4 => TorrentFilePriority.Highest,
                    _ => TorrentFilePriority.Normal,
                };

                // Picking the priority the file already has does nothing, so the callback is not
                // sent again.
                if (newPriority != Priority)
                {
                    Priority = newPriority;
                    // The check state follows the new priority without running the checkbox
                    // handler, which would reset Priority and invoke the callback a second time.
                    _suppressNotification = true;
                    IsChecked = newPriority != TorrentFilePriority.DoNotDownload;
                    _suppressNotification = false;
                    OnPropertyChanged(nameof(SelectedPriorityIndex));
                    OnPropertyChanged(nameof(PriorityText));
                    _onPriorityChanged(this, newPriority);
                }
            }
        }

        /// <summary>
        /// Cập nhật giá trị realtime từ engine.
        /// </summary>
        public void UpdateFrom(TorrentFileEntry entry)
        {
            DownloadedBytes = entry.DownloadedBytes;
            ProgressPercent = entry.ProgressPercent;
            OnPropertyChanged(nameof(ProgressText));

            // Engine values are applied quietly: _onPriorityChanged is never invoked here, so a
            // live refresh does not echo the engine's own priority back to it.
            if (Priority != entry.Priority)
            {
                _suppressNotification = true;
                Priority = entry.Priority;
                IsChecked = entry.Priority != TorrentFilePriority.DoNotDownload;
                _suppressNotification = false;
                OnPropertyChanged(nameof(SelectedPriorityIndex));
                OnPropertyChanged(nameof(PriorityText));
            }
        }

        /// <summary>
        /// Gets or sets số byte đã tải.
        /// </summary>
        [ObservableProperty]
        private long _downloadedBytes;

        /// <summary>
        /// Gets or sets phần trăm hoàn thành.
        /// </summary>
        [ObservableProperty]
        private double _progressPercent;

        /// <summary>
        /// Gets or sets trạng thái được chọn tải xuống.
        /// </summary>
        [ObservableProperty]
        private bool _isChecked;

        /// <summary>
        /// Gets or sets độ ưu tiên hiện tại.
        /// </summary>
        [ObservableProperty]
        private TorrentFilePriority _priority;

        /// <summary>
        /// Gets kích thước tệp gốc (bytes).
        /// </summary>
        public long SizeBytes { get; }

        /// <summary>
        /// Xử lý khi trạng thái chọn hoặc bỏ chọn file thay đổi.
        /// </summary>
        partial void OnIsCheckedChanged(bool value)
        {
            // Changes made under suppression already set Priority themselves.
            if (_suppressNotification)
            {
                return;
            }

            // Checking a skipped file restores Normal, and checking a file that is already
            // non-Skip keeps its priority. Unchecking always sets Skip. For example, High stays
            // High when checked, but becomes Skip and then Normal after unchecking and checking
            // again.
            TorrentFilePriority newPriority = value
                ? (Priority == TorrentFilePriority.DoNotDownload ? TorrentFilePriority.Normal : Priority)
                : TorrentFilePriority.DoNotDownload;

            Priority = newPriority;
            OnPropertyChanged(nameof(SelectedPriorityIndex));
            OnPropertyChanged(nameof(PriorityText));
            _onPriorityChanged(this, newPriority);
        }
    }
}
