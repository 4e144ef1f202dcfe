namespace GarveRa.WPF.Models.Duplicates;

/// <summary>Item metadata captured before a resolve for rollback support.</summary>
public sealed class DuplicateRollbackSnapshot
{
    public string SnapshotId { get; set; } = string.Empty;

    public string UserUpn { get; set; } = string.Empty;

    public string SiteId { get; set; } = string.Empty;

    /// <summary>
    /// Stored as DateTime, unlike the DateTimeOffset used by the fuzzy-find cache, so the Utc
    /// meaning rests on the name and on whoever sets it.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }

    public List<DuplicateSnapshotItem> Items { get; set; } =
        new();
}
