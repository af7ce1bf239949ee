/*
 * Record pairing a category value with its label, compared by value.
 */
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.ViewModels;

public sealed record CategoryOption(DownloadCategory Value, string Label);
