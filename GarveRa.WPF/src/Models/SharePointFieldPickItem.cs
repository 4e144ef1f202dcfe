namespace GarveRa.WPF.Models;

/// <summary>
/// SharePoint column pick entry: stable <see cref="FieldKey"/> for mapping,
/// <see cref="DisplayLabel"/> for UI (display name first, technical id parenthetical).
/// </summary>
public sealed class SharePointFieldPickItem
{
    /// <summary>
    /// Stored as the mapping value; DisplayLabel is for display only and is not used to match
    /// fields.
    /// </summary>
    public required string FieldKey { get; init; }

    public required string DisplayLabel { get; init; }
}
