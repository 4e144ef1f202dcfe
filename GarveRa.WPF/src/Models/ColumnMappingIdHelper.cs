using System;

namespace GarveRa.WPF.Models;

/// <summary>
/// Builds and parses opaque composite identifiers for per-file column mapping storage keys.
/// </summary>
public static class ColumnMappingIdHelper
{
    /// <summary>US-1F separator between mapping key segments.</summary>
    public const char Separator = '\u001F';

    /// <summary>
    /// Creates the composite storage key: normalized path + separator + siteId + separator + listId.
    /// </summary>
    public static string BuildMappingId(string filePath, string siteId, string listId)
    {
        var normalizedPath = WizardData.NormalizeImportFilePath(filePath);
        // Example: "c:\data\a.xlsx", "s1", "l1" gives "c:\data\a.xlsx␟s1␟l1" with the unit
        // separator between parts, a character that rarely appears in paths or ids.
        return $"{normalizedPath}{Separator}{siteId}{Separator}{listId}";
    }

    /// <summary>
    /// Parses a composite key into normalized path, siteId, and listId.
    /// </summary>
    public static bool TryParseMappingId(string mappingId, out string normalizedPath, out string siteId, out string listId)
    {
        normalizedPath = string.Empty;
        siteId = string.Empty;
        listId = string.Empty;

        if (string.IsNullOrEmpty(mappingId))
        {
            return false;
        }

        var firstSeparator = mappingId.IndexOf(Separator, StringComparison.Ordinal);
        if (firstSeparator < 0)
        {
            return false;
        }

        // Everything after the second separator, including any further separators, becomes listId.
        var secondSeparator = mappingId.IndexOf(Separator, firstSeparator + 1);
        if (secondSeparator < 0)
        {
            return false;
        }

        normalizedPath = mappingId.Substring(0, firstSeparator).Trim();
        siteId = mappingId.Substring(firstSeparator + 1, secondSeparator - firstSeparator - 1).Trim();
        listId = mappingId.Substring(secondSeparator + 1).Trim();

        // Only an empty path fails; blank siteId or listId still parse as success.
        return !string.IsNullOrEmpty(normalizedPath);
    }
}
