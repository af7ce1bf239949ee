/*
 * Remux progress report; every field is nullable, so any may be unknown.
 */
using System;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed record MediaRemuxProgress(
    double? Percent,
    TimeSpan? ProcessedDuration,
    TimeSpan? TotalDuration,
    string? StatusText);
