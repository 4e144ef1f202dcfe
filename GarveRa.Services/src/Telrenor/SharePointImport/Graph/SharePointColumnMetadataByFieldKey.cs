/*
 * Builds a lookup from field key to column metadata. Keys match case-insensitively unless another
 * comparer is passed. Columns with no internal name are skipped, and a later column with the same
 * key replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using Telrenor.SharePointImport.Models;

namespace Telrenor.SharePointImport.Graph;

public static class SharePointColumnMetadataByFieldKey
{
    public static Dictionary<string, SharePointColumnMetadata> ToDictionary(
        IEnumerable<SharePointColumnMetadata> columns,
        IEqualityComparer<string>? keyComparer = null)
    {
        var dict = new Dictionary<string, SharePointColumnMetadata>(keyComparer ?? StringComparer.OrdinalIgnoreCase);

        foreach (var column in columns)
        {
            if (string.IsNullOrEmpty(column.InternalName)) continue;

            if (column.ColumnType == SharePointColumnType.Lookup)
            {
                // Lookup columns are keyed by their internal name plus "LookupId", so "Customer"
                // is found under "CustomerLookupId" and not under "Customer".
                var lookupKey = column.InternalName + "LookupId";
                dict[lookupKey] = column;
            }
            else
            {
                dict[column.InternalName] = column;
            }
        }

        return dict;
    }
}
