namespace GarveRa.WPF.Models.Duplicates;

public enum DuplicateResolutionAction
{
    KeepAll,
    KeepSelected,
    /// <summary>
    /// Ties on the timestamp are broken by item id ascending in resolution.
    /// </summary>
    KeepNewest,  // Keep the item with the most recent LastModifiedDateTime
    KeepOldest   // Keep the item with the oldest LastModifiedDateTime
}
