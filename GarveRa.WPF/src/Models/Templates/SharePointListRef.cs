namespace GarveRa.WPF.Models.Templates;

/// <summary>Targets a list using ids instead of live picker selection.</summary>
public sealed class SharePointListRef
{
    /// <summary>
    /// Ids identify the list; the URL and display name serve for display.
    /// </summary>
    public string SiteId { get; set; } = string.Empty;

    public string SiteUrl { get; set; } = string.Empty;

    public string ListId { get; set; } = string.Empty;

    public string ListDisplayName { get; set; } = string.Empty;
}
