using System.Text.Json.Serialization;

namespace Telrenor.SharePointImport.Graph;

/// <summary>
/// The <c>sourceContentType</c> reference of a column definition.
/// </summary>
public sealed class SourceContentTypeInfo
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
