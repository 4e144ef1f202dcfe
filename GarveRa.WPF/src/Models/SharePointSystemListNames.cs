namespace GarveRa.WPF.Models;

/// <summary>
/// Internal names of the lists and libraries SharePoint creates for its own use on every site.
/// </summary>
public static class SharePointSystemListNames
{
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "appdata",
        "appfiles",
        "Composed Looks",
        "Converted Forms",
        "Form Templates",
        "List Template Gallery",
        "Master Page Gallery",
        "Solution Gallery",
        "Style Library",
        "TaxonomyHiddenList",
        "Theme Gallery",
        "User Information List",
        "Web Part Gallery",
        "Workflow History",
        "Workflow Tasks",
        "Sharing Links",
        "Access Requests",
    };

    /// <summary>True when <paramref name="listName"/> is one of the known system list names (ignoring case).</summary>
    public static bool IsKnownSystem(string? listName) =>
        !string.IsNullOrWhiteSpace(listName) && Names.Contains(listName.Trim());
}
