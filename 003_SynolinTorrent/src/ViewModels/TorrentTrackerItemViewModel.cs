namespace Synolin.Torrent.ViewModels;

/// <summary>
/// Mô hình khung nhìn cho tracker torrent phục vụ hiển thị.
/// </summary>
/// <param name="Url">Địa chỉ tracker URL.</param>
/// <param name="Tier">Cấp độ tracker.</param>
/// <param name="Status">Trạng thái tracker hiện tại.</param>
/// <param name="Message">Thông báo phản hồi từ tracker.</param>
/// <param name="UpdateIntervalSeconds">Khoảng thời gian cập nhật (giây).</param>
public sealed record TorrentTrackerItemViewModel(
    string Url,
    int Tier,
    string Status,
    string Message,
    int UpdateIntervalSeconds);
