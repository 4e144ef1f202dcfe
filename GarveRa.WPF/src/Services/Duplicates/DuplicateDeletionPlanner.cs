/*
 * Works out which items of a duplicate group get deleted, based on the group's resolution action.
 * The action picks one keeper: the user's selection, or the newest or oldest item by modified time
 * and then created time. Every other item in the group is returned. KeepAll, unknown actions and a
 * missing keeper all return an empty list.
 */
using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Determines which non-keeper items should be deleted for a duplicate group.
/// </summary>
public static class DuplicateDeletionPlanner
{
    /// <summary>
    /// Items to delete for the group's current <see cref="DuplicateGroup.ResolutionAction"/>.
    /// </summary>
    public static List<DuplicateCandidateItem> GetItemsToDelete(DuplicateGroup group)
    {
        return group.ResolutionAction switch
        {
            DuplicateResolutionAction.KeepAll => [],
            DuplicateResolutionAction.KeepSelected => DeleteExceptKeeper(group, group.SelectedItemToKeep),
            DuplicateResolutionAction.KeepNewest => DeleteExceptKeeper(group, PickNewest(group.Items)),
            DuplicateResolutionAction.KeepOldest => DeleteExceptKeeper(group, PickOldest(group.Items)),
            _ => []
        };
    }

    /// <summary>
    /// Missing dates sort as DateTime.MinValue, so an undated item loses to any dated one. Created
    /// time only breaks ties on modified time.
    /// </summary>
    private static DuplicateCandidateItem? PickNewest(IEnumerable<DuplicateCandidateItem> items) =>
        items.OrderByDescending(x => x.ModifiedDateTime ?? DateTime.MinValue)
             .ThenByDescending(x => x.CreatedDateTime ?? DateTime.MinValue)
             .FirstOrDefault();

    /// <summary>
    /// Missing dates sort as DateTime.MaxValue here, so undated items are never chosen as the
    /// oldest over a dated one.
    /// </summary>
    private static DuplicateCandidateItem? PickOldest(IEnumerable<DuplicateCandidateItem> items) =>
        items.OrderBy(x => x.ModifiedDateTime ?? DateTime.MaxValue)
             .ThenBy(x => x.CreatedDateTime ?? DateTime.MaxValue)
             .FirstOrDefault();

    private static List<DuplicateCandidateItem> DeleteExceptKeeper(DuplicateGroup group, DuplicateCandidateItem? keeper)
    {
        // An empty group or no selection gives a null keeper, and that means delete nothing rather
        // than delete the whole group.
        if (keeper is null)
        {
            return [];
        }

        return group.Items.Where(i => !SameItem(i, keeper)).ToList();
    }

    /// <summary>
    /// Matches ignore case and leave out the site ID, so any item sharing the keeper's list ID and
    /// item ID is kept.
    /// </summary>
    private static bool SameItem(DuplicateCandidateItem a, DuplicateCandidateItem b) =>
        string.Equals(a.ListId, b.ListId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.ItemId, b.ItemId, StringComparison.OrdinalIgnoreCase);
}
