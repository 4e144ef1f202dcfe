namespace GarveRa.WPF.Models.FuzzyFind;

/// <summary>Progress update emitted during an Advanced Fuzzy Find index build.</summary>
public sealed class FuzzyFindDownloadProgress
{
    /// <summary>Total number of selected lists.</summary>
    public int ListsTotal { get; set; }

    /// <summary>How many lists have been fully processed.</summary>
    public int ListsDone { get; set; }

    /// <summary>0-based index of the list currently being processed.</summary>
    public int ListIndex { get; set; }

    /// <summary>Display name of the list currently being processed.</summary>
    public string CurrentListName { get; set; } = string.Empty;

    /// <summary>Items downloaded so far for the current list.</summary>
    public int CurrentListItemsDone { get; set; }

    /// <summary>Estimated items in the current list, when known. Null until known.</summary>
    public int? CurrentListItemsTotal { get; set; }

    /// <summary>Items downloaded so far across all lists.</summary>
    public int ItemsDownloadedTotal { get; set; }

    /// <summary>Wall-clock time since the build started.</summary>
    public TimeSpan Elapsed { get; set; }

    /// <summary>True when the build has finished and was not cancelled.</summary>
    public bool IsComplete { get; set; }

    /// <summary>Optional human-readable status/error message for the latest update.</summary>
    public string? Message { get; set; }
}
