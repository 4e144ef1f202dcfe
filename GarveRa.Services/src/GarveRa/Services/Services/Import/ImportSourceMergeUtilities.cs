/*
 * Merges sheet dictionaries from several workbook imports into one dictionary and maps merged keys
 * back to their source file. MergeSheetsInto builds each key from a three-digit file index, the
 * file name and the original sheet key. TryGetFileIndexZeroBasedFromMergedSheetKey parses that
 * index back out, and TryGetSourcePathFromMergedSheetKey uses it to index the ordered path list.
 * That list must be in the same order as the indices used when merging, and one usedKeys set is
 * shared across merge calls.
 */
using System.Globalization;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.Import;

/// <summary>
/// Utilities for merging imports from multiple workbook files into one export-style payload.
/// Sheet keys become <c>{N:000}_{fileNameWithExtension} — {originalSheetKey}</c>.
/// </summary>
public static class ImportSourceMergeUtilities
{
    public static string NormalizeImportPathForLookup(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // Any exception from resolving the path is caught, and the trimmed input is returned
            // instead.
            return Path.GetFullPath(path);
        }
        catch
        {
            return path.Trim();
        }
    }

    public static bool TryGetFileIndexZeroBasedFromMergedSheetKey(string? sheetKey, out int fileIndexZeroBased)
    {
        fileIndexZeroBased = -1;
        if (string.IsNullOrEmpty(sheetKey))
        {
            return false;
        }

        var head = sheetKey;
        // A key without the separator is parsed as a whole, so a bare "003_x" still yields 3.
        var sep = sheetKey.IndexOf(" — ", StringComparison.Ordinal);
        if (sep >= 0)
        {
            head = sheetKey.Substring(0, sep);
        }

        // Only the text before the first underscore is parsed, so underscores in the file name are
        // harmless; "005_my_book.xlsx — Sheet1" gives 5.
        var underscore = head.IndexOf('_');
        if (underscore < 0 || !int.TryParse(head.AsSpan(0, underscore), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        fileIndexZeroBased = parsed;
        return true;
    }

    public static bool TryGetSourcePathFromMergedSheetKey(
        string? sheetKey,
        IReadOnlyList<string> importSourcePathsOrdered,
        out string sourcePath)
    {
        sourcePath = string.Empty;
        if (importSourcePathsOrdered == null || importSourcePathsOrdered.Count == 0)
        {
            return false;
        }

        if (!TryGetFileIndexZeroBasedFromMergedSheetKey(sheetKey, out var index))
        {
            return false;
        }

        // Negative indices and indices past the end of the list return false.
        if (index < 0 || index >= importSourcePathsOrdered.Count)
        {
            return false;
        }

        sourcePath = importSourcePathsOrdered[index] ?? string.Empty;
        return !string.IsNullOrWhiteSpace(sourcePath);
    }

    /// <summary>
    /// Copies all sheet entries from <paramref name="source"/> into <paramref name="target"/> with merged keys.
    /// </summary>
    public static void MergeSheetsInto(
        Dictionary<string, ListColumnsAndItemsResult> target,
        Dictionary<string, ListColumnsAndItemsResult> source,
        int fileIndexZeroBased,
        string sourceFilePath,
        HashSet<string> usedKeys)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(usedKeys);

        var fileName = Path.GetFileName(sourceFilePath);
        if (string.IsNullOrEmpty(fileName))
        {
            fileName = "file";
        }

        // D3 pads the index to three digits, so 7 becomes "007"; 1234 stays "1234".
        var prefix = $"{fileIndexZeroBased:D3}_{fileName}";
        foreach (var kv in source)
        {
            var baseKey = prefix + " — " + kv.Key;
            var key = baseKey;
            var suffix = 2;
            // Clashing keys get " (2)", then " (3)", and so on until a key is free.
            while (usedKeys.Contains(key))
            {
                key = $"{baseKey} ({suffix})";
                suffix++;
            }

            usedKeys.Add(key);
            target[key] = kv.Value;
        }
    }
}
