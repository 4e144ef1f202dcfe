using System;
using System.Collections.Generic;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Reports progress of a batch processing operation.
/// </summary>
public sealed class GraphBatchProgress
{
    /// <summary>Gets the current batch number being processed (1-based).</summary>
    public int BatchNumber { get; init; }
    /// <summary>Gets the total number of batches.</summary>
    public int TotalBatches { get; init; }
    /// <summary>Gets the total number of processed items so far (including successful and failed).</summary>
    public int ProcessedItems { get; init; }
    /// <summary>Gets the total number of items across all batches.</summary>
    public int TotalItems { get; init; }
    /// <summary>Gets the number of successfully processed items so far.</summary>
    public int SuccessfulItems { get; init; }
    /// <summary>Gets the number of failed items so far.</summary>
    public int FailedItems { get; init; }
    /// <summary>Gets a human-readable status message for this batch.</summary>
    public string StatusMessage { get; init; } = string.Empty;
    /// <summary>Gets any newly failed items in this batch.</summary>
    public IReadOnlyList<GraphBatchItemResult> NewlyFailedItems { get; init; } = Array.Empty<GraphBatchItemResult>();
}
