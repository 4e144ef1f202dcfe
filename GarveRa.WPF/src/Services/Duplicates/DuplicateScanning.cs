using System.Collections.Generic;

using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Snapshot of scan progress reported during a Lists Fetch pass. Drives status bar text and
/// the determinate progress bar.
/// </summary>
public sealed record DuplicateScanProgress(
    string Phase,
    int CompletedLists,
    int TotalLists,
    string? CurrentListName,
    int ItemsLoadedTotal);

/// <summary>
/// Snapshot of duplicate-resolution progress reported during a Resolve Duplicates pass.
/// Counters refer to <i>groups</i>.
/// </summary>
public sealed record DuplicateResolutionProgress(
    string Phase,
    int GroupsProcessed,
    int TotalGroups,
    string? CurrentGroupKey,
    int ItemsProcessedInBatch,
    int SuccessCount,
    int FailureCount,
    string? StatusMessage = "",
    IReadOnlyList<DuplicateResolutionResult>? NewFailures = null);
