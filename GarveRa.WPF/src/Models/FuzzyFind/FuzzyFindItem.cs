using System.Text.Json.Serialization;

namespace GarveRa.WPF.Models.FuzzyFind;

/// <summary>One SharePoint item in the fuzzy-find index, holding its matchable text fields.</summary>
public sealed class FuzzyFindItem
{
    public string SiteId { get; set; } = string.Empty;

    public string ListId { get; set; } = string.Empty;

    public string ListDisplayName { get; set; } = string.Empty;

    public string ListWebUrl { get; set; } = string.Empty;

    public string ItemId { get; set; } = string.Empty;

    /// <summary>Matchable field values keyed by field name.</summary>
    public Dictionary<string, string> Fields { get; set; } = new();

    /// <summary>Normalized copies of <see cref="Fields"/> used for scoring; rebuilt, never persisted.</summary>
    [JsonIgnore]
    public Dictionary<string, string> NormalizedFields { get; set; } = new();
}
