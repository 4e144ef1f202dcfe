using System.Text.Json.Serialization;

namespace Telrenor.SharePointImport.Graph;

/// <summary>
/// Minimal site fields from Graph site search responses.
/// </summary>
public sealed class GraphSiteSearchItem
{
    /// <summary>
    /// The only field mapped; other site fields in the response are ignored.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
