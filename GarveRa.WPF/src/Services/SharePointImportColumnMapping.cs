/*
 * Decides, for each Graph list column, which field key to write under and whether the column can
 * be a mapping target. The two helpers share no state.
 */
using Telrenor.SharePointImport.Graph;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Maps Graph list column metadata to SharePoint field keys / mappable target rows
/// (lookup dataType uses <c>{Name}LookupId</c>).
/// </summary>
internal static class SharePointImportColumnMapping
{
    private const string LookupDataType = "microsoft.graph.lookupColumn";

    public static string GetGraphFieldKey(ColumnInfo column)
    {
        if (string.Equals(column.DataType, LookupDataType, StringComparison.OrdinalIgnoreCase))
            return column.Name + "LookupId";

        return column.Name;
    }

    public static bool IsMappableColumn(ColumnInfo column)
    {
        if (column.ReadOnly)
            return false;

        // This is a substring match, so any DataType containing "calculated" in any case is
        // excluded. A null DataType gives null, which is not true, so the column stays mappable.
        if (column.DataType?.Contains("calculated", StringComparison.OrdinalIgnoreCase) == true)
            return false;

        if (string.Equals(column.Name, "Attachments", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }
}
