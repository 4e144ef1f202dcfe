namespace GarveRa.WPF.Models.Duplicates;

/// <summary>One deleted item kept in a rollback snapshot, with its fields as JSON for restore.</summary>
public sealed class DuplicateSnapshotItem
{
    public string SiteId { get; set; } = string.Empty;

    public string ListId { get; set; } = string.Empty;

    public string ListName { get; set; } = string.Empty;

    public string ItemId { get; set; } = string.Empty;

    public DateTime? Created { get; set; }

    public DateTime? Modified { get; set; }

    /// <summary>The item's fields as a JSON object (see DuplicateRestoreFieldMapper).</summary>
    public string FieldsJson { get; set; } = string.Empty;
}
