/*
 * Compares (siteId, listId, itemId) keys ordinally and ignoring case, so hash sets and
 * dictionaries built with Instance treat keys that differ only in letter case as the same item.
 */
using System.Collections.Generic;

namespace GarveRa.WPF.ViewModels.Dashboard;

internal sealed class SiteListItemKeyComparer : IEqualityComparer<(string siteId, string listId, string itemId)>
{
    public static SiteListItemKeyComparer Instance { get; } = new();

    public bool Equals((string siteId, string listId, string itemId) x, (string siteId, string listId, string itemId) y)
    {
        return string.Equals(x.siteId, y.siteId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.listId, y.listId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.itemId, y.itemId, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode((string siteId, string listId, string itemId) obj)
    {
        // Each part is hashed with the same OrdinalIgnoreCase comparer Equals uses, so keys that
        // Equals matches always hash alike.
        return HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.siteId),
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.listId),
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.itemId));
    }
}
