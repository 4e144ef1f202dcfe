using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Rollback snapshot is written before deletions so a failed run can still be reconstructed; one
/// failing item does not stop the others.
/// </summary>
public interface IDuplicateResolutionService
{
    /// <summary>
    /// Applies one resolution action per group. Each group's
    /// <see cref="DuplicateGroup.ChosenAction"/> drives what happens:
    /// <list type="bullet">
    /// <item><description>
    /// <see cref="DuplicateResolutionAction.KeepAll"/> → skipped cleanly (group recorded as
    /// <see cref="DuplicateOperationStatus.Skipped"/>).
    /// </description></item>
    /// <item><description>
    /// <see cref="DuplicateResolutionAction.KeepSelected"/> → hard-delete every item the user
    /// did NOT mark keep. Soft-delete (recycle-bin only) is not used.
    /// </description></item>
    /// <item><description>
    /// <see cref="DuplicateResolutionAction.KeepNewest"/> / <see cref="DuplicateResolutionAction.KeepOldest"/>
    /// → hard-delete every item except the newest or oldest respectively; ties broken by
    /// <see cref="DuplicateItem.ItemId"/> ascending.
    /// </description></item>
    /// </list>
    /// Every run writes a JSON rollback snapshot capturing the FULL pre-operation field state
    /// of each deleted item, so any deletion can be reconstructed later. Per-item failures
    /// are logged and do not abort the batch.
    ///
    /// <para>
    /// Runtime safety:
    /// <list type="bullet">
    /// <item><description>
    /// <paramref name="maxDeletesInThisRun"/>: when set and reached, remaining groups are
    /// skipped with a recorded reason rather than attempting deletion.
    /// </description></item>
    /// <item><description>
    /// <paramref name="skipItemKeys"/>: a set of (siteId, listId, itemId) triples that should
    /// never be deleted. Members of a partially-resolved group that are only partially skipped
    /// are still deleted as long as at least one non-skip item remains (otherwise the group is
    /// skipped entirely so it cannot be "fully resolved" by deleting those protected items).
    /// </description></item>
    /// </list>
    /// </para>
    /// </summary>
    Task<IReadOnlyList<DuplicateResolutionResult>> ResolveAsync(
        IReadOnlyList<DuplicateGroup> groups,
        IProgress<DuplicateResolutionProgress>? progress,
        CancellationToken cancellationToken,
        int? maxDeletesInThisRun = null,
        IReadOnlySet<(string SiteId, string ListId, string ItemId)>? skipItemKeys = null);
}
