using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telrenor.SharePointImport.Graph;

/// <summary>
/// The <c>validation</c> object of a column definition.
/// </summary>
public sealed class GraphColumnValidation
{
    [JsonPropertyName("formula")]
    public string? Formula { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Localized validation messages; the first is used when <see cref="Message"/> is empty.
    /// </summary>
    [JsonPropertyName("descriptions")]
    public List<GraphColumnValidationDescription>? Descriptions { get; set; }

    [JsonPropertyName("defaultLanguage")]
    public string? DefaultLanguage { get; set; }
}

/// <summary>
/// One localized validation message (Graph <c>displayNameLocalization</c>).
/// </summary>
public sealed class GraphColumnValidationDescription
{
    [JsonPropertyName("displayName")]
    public string? Description { get; set; }
}
