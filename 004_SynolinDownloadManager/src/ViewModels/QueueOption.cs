namespace Synolin.DownloadManager.ViewModels;

/// <summary>
/// Pairs a queue id with the name shown for it.
/// </summary>
public sealed record QueueOption(string Id, string Name);
