namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Represents the result of a single item operation in a batch.
/// </summary>
public sealed class GraphBatchItemResult
{
    /// <summary>Gets the index of the original request in the batch.</summary>
    public int Index { get; init; }
    /// <summary>Gets whether the operation was successful.</summary>
    public bool Success { get; init; }
    /// <summary>Gets the HTTP status code returned by Graph (if available).</summary>
    public int StatusCode { get; init; }
    /// <summary>Gets any error message if the operation failed.</summary>
    public string? ErrorMessage { get; init; }
    /// <summary>Gets the newly created item's ID if this was a create operation and it succeeded.</summary>
    public string? NewItemId { get; init; }
}
