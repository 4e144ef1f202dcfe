namespace GarveRa.WPF.Models.Duplicates;

/// <summary>
/// One SharePoint item found by a duplicate scan, with the business key it was grouped under and
/// the user column values it was read with.
/// </summary>
public sealed class DuplicateCandidateItem
{
    public string SiteId { get; set; } = string.Empty;

    public string ListId { get; set; } = string.Empty;

    public string ListName { get; set; } = string.Empty;

    public string ItemId { get; set; } = string.Empty;

    /// <summary>Business key as shown to the user.</summary>
    public string BusinessKeyDisplay { get; set; } = string.Empty;

    /// <summary>Business key as compared when grouping.</summary>
    public string BusinessKeyNormalized { get; set; } = string.Empty;

    /// <summary>Column values keyed by internal name, ignoring case.</summary>
    public Dictionary<string, object?> FieldValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public DateTime? CreatedDateTime { get; set; }

    public DateTime? ModifiedDateTime { get; set; }
}
