using System.Text.Json.Serialization;

namespace Telrenor.SharePointImport.Graph;

/// <summary>
/// Minimal content type fields from <c>GET /sites/{id}/lists/{id}/contentTypes</c>.
/// </summary>
public sealed class GraphContentTypeItem
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
