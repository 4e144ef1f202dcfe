namespace GarveRa.WPF.Models.Duplicates;

/// <summary>Outcome of resolving one planned duplicate item (one delete).</summary>
public sealed class DuplicateResolutionResult
{
    public string GroupId { get; set; } = string.Empty;

    public string SiteId { get; set; } = string.Empty;

    public string ListId { get; set; } = string.Empty;

    public string ListName { get; set; } = string.Empty;

    public string ItemId { get; set; } = string.Empty;

    /// <summary>The group's resolution action that planned this item.</summary>
    public DuplicateResolutionAction Action { get; set; }

    public bool Success { get; set; }

    /// <summary>Empty on success.</summary>
    public string ErrorMessage { get; set; } = string.Empty;
}
