using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Static helpers for trimming / merging persisted rollback snapshots so that a rollback
/// snapshot only exists while it has at least one item to restore. Centralised here so the
/// add/replace/clear rules are enforced in one place.
/// </summary>
internal static class DuplicateRollbackSnapshotHelper
{
  /// <summary>
  /// Composite key encoding <c>siteId|listId|itemId</c> using an unambiguous separator that
  /// cannot appear inside SharePoint GUIDs.
  /// </summary>
  private static string ComposeKey(string siteId, string listId, string itemId)
    => $"{siteId.Trim()}\u001F{listId.Trim()}\u001F{itemId.Trim()}";

  /// <summary>
  /// Keeps only the items in the snapshot whose <paramref name="successfullyDeletedKeys"/> entry is
  /// present, re-saves the trimmed snapshot under a fresh filename, deletes the old file, and
  /// returns the new filename. Returns <c>null</c> when nothing usable remains.
  /// </summary>
  internal static async Task<string?> TrimAndResaveSnapshotAsync(
      IDuplicateRollbackCache cache,
      string? existingSnapshotPath,
      IReadOnlyCollection<(string SiteId, string ListId, string ItemId)> successfullyDeletedKeys,
      CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(cache);
    cancellationToken.ThrowIfCancellationRequested();

    // With no deletions there is nothing to undo, so any existing snapshot file is removed rather
    // than kept empty.
    if (successfullyDeletedKeys.Count == 0)
    {
      if (!string.IsNullOrWhiteSpace(existingSnapshotPath))
      {
        cache.Delete(existingSnapshotPath);
      }
      return null;
    }

    if (string.IsNullOrWhiteSpace(existingSnapshotPath))
    {
      return null;
    }

    var snapshot = await cache.LoadAsync(existingSnapshotPath, cancellationToken).ConfigureAwait(false);
    if (snapshot is null)
    {
      // File vanished or parsed to nothing — clean up.
      cache.Delete(existingSnapshotPath);
      return null;
    }

    // Keys are compared ignoring case, so ids differing only in letter case count as the same
    // item.
    var keepSet = new HashSet<string>(OrdinalIgnoreComparer);
    foreach (var key in successfullyDeletedKeys)
    {
      keepSet.Add(ComposeKey(key.SiteId, key.ListId, key.ItemId));
    }

    // Keeps only items whose site, list and item ids match a deleted key after trimming, ignoring
    // case; snapshot items with no matching key are dropped.
    var trimmedItems = snapshot.Items
                              .Where(i => keepSet.Contains(ComposeKey(i.SiteId, i.ListId, i.ItemId)))
                              .ToList();

    // The old file is deleted only after the new one has been written.
    cancellationToken.ThrowIfCancellationRequested();

    // If the trimmed list is empty, the old file is removed, no file remains and null is
    // returned.
    snapshot.Items = trimmedItems;
    snapshot.CreatedAtUtc = DateTime.UtcNow;

    // A snapshot that trims to zero items is never re-saved, so an empty rollback record never
    // exists on disk.
    if (trimmedItems.Count == 0)
    {
      cache.Delete(existingSnapshotPath);
      return null;
    }

    var trimmedPath = await cache.SaveSnapshotAsync(snapshot, cancellationToken).ConfigureAwait(false);
    cache.Delete(existingSnapshotPath);
    return trimmedPath;
  }

  /// <summary>
  /// Merges <paramref name="newSnapshot"/> into the snapshot already persisted at
  /// <paramref name="existingSnapshotPath"/> (if any), de-dup'ing case-insensitively by
  /// <c>SiteId|ListId|ItemId</c>, re-saves under a new filename, and deletes the old file.
  /// Returns the new filename, or <c>null</c> when the merged snapshot has no items left.
  /// </summary>
  internal static async Task<string?> MergeAndSaveSnapshotAsync(
      IDuplicateRollbackCache cache,
      string? existingSnapshotPath,
      DuplicateRollbackSnapshot newSnapshot,
      CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(cache);
    ArgumentNullException.ThrowIfNull(newSnapshot);
    cancellationToken.ThrowIfCancellationRequested();

    DuplicateRollbackSnapshot? existing = null;
    if (!string.IsNullOrWhiteSpace(existingSnapshotPath))
    {
      existing = await cache.LoadAsync(existingSnapshotPath, cancellationToken).ConfigureAwait(false);
    }

    // A missing path, a vanished file or one that loads as null all fall back to saving the new
    // snapshot alone; an empty new snapshot saves nothing.
    if (existing is null)
    {
      // No usable prior snapshot — save the new snapshot on its own.
      if (newSnapshot.Items.Count == 0)
      {
        return null;
      }
      return await cache.SaveSnapshotAsync(newSnapshot, cancellationToken).ConfigureAwait(false);
    }

    var seenKeys = new HashSet<string>(OrdinalIgnoreComparer);
    foreach (var item in existing.Items)
    {
      seenKeys.Add(ComposeKey(item.SiteId, item.ListId, item.ItemId));
    }

    foreach (var newItem in newSnapshot.Items)
    {
      var key = ComposeKey(newItem.SiteId, newItem.ListId, newItem.ItemId);
      // HashSet.Add returns false for a key already present, so an item already in the existing
      // snapshot or repeated in the new one is added only once.
      if (seenKeys.Add(key))
      {
        existing.Items.Add(newItem);
      }
    }

    // The merged snapshot gets a fresh timestamp, so it reads as newer than either source.
    existing.CreatedAtUtc = DateTime.UtcNow;

    // The old file is deleted only after the new one has been written.
    cancellationToken.ThrowIfCancellationRequested();

    // Saving is skipped when both snapshots were empty, and the old file is deleted.
    if (existing.Items.Count == 0)
    {
      if (!string.IsNullOrWhiteSpace(existingSnapshotPath))
      {
        cache.Delete(existingSnapshotPath);
      }
      return null;
    }

    var mergedPath = await cache.SaveSnapshotAsync(existing, cancellationToken).ConfigureAwait(false);
    if (!string.IsNullOrWhiteSpace(existingSnapshotPath))
    {
      cache.Delete(existingSnapshotPath);
    }
    return mergedPath;
  }

  private static readonly StringComparer OrdinalIgnoreComparer = StringComparer.OrdinalIgnoreCase;
}
