using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telrenor.SharePointImport.Graph;

/// <summary>
/// Generic Graph collection response wrapper with optional OData paging.
/// </summary>
public sealed class GraphODataListResponse<T>
{
    [JsonPropertyName("value")]
    public List<T>? Value { get; set; }

    /// <summary>
    /// Set when more pages follow; a caller must follow it to get every item.
    /// </summary>
    [JsonPropertyName("@odata.nextLink")]
    public string? ODataNextLink { get; set; }
}

/// <summary>
/// GET /sites/{id}/lists/{id}/columns payload; only <c>value</c> is mapped here (no paging link in this model).
/// </summary>
public sealed class GraphColumnListResponse
{
    [JsonPropertyName("value")]
    public List<GraphColumnDefinition>? Value { get; set; }
}
