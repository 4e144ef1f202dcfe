/*
 * Checks that the wizard has valid import files, business keys and selected columns, then merges
 * every source file through the import service using each path's column mappings. The merged data,
 * the options snapshot and the business keys translated to SharePoint internal names are packed
 * into one context. The result holds either a context or a user-facing message; the first failed
 * check decides the message.
 */
using System.IO;
using System.Linq;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.ViewModels.Wizard;

/// <summary>
/// Loads all import sources for <see cref="InFileDuplicateAnalyzer"/> using the same column mappings and pipeline as full import.
/// </summary>
public static class InFileDuplicateDetectionContextBuilder
{
    public static async Task<(InFileDuplicateDetectionContext? Context, string? ErrorMessage)> BuildAsync(
        WizardData wizard,
        IImportService importService,
        BusinessImportOptions fieldOptionsSnapshot)
    {
        ArgumentNullException.ThrowIfNull(wizard);
        ArgumentNullException.ThrowIfNull(importService);
        ArgumentNullException.ThrowIfNull(fieldOptionsSnapshot);

        var paths = wizard.GetEffectiveImportFilePaths().ToList();
        // A single blank or missing path rejects the whole set.
        if (paths.Count == 0 || paths.Any(p => string.IsNullOrWhiteSpace(p) || !File.Exists(p)))
            return (null, "Select one or more Excel or CSV files with valid paths.");

        if (fieldOptionsSnapshot.BusinessKeyColumns == null || fieldOptionsSnapshot.BusinessKeyColumns.Count == 0)
            return (null, "Configure at least one business key column.");

        // ToList copies the selection, so later wizard edits do not change the context.
        var allColumns = wizard.SelectedColumns?.ToList() ?? new List<ColumnInfo>();
        if (allColumns.Count == 0)
            return (null, "Select columns in the Business Key step.");

        var mappedColumnsByPath = wizard.GetColumnMappingsByPathForImportService();
        // ConfigureAwait(false) lets the rest run off the UI thread, so code after this await must
        // not touch UI objects.
        var mergedData = await importService.ImportMergeMappedSourceFilesAsync(paths, mappedColumnsByPath, null).ConfigureAwait(false);

        var sharePointKeyInternals = ResolveSharePointInternalsForBusinessKeys(wizard, fieldOptionsSnapshot.BusinessKeyColumns);
        var orderedImportPaths = paths.Select(WizardData.NormalizeImportFilePath).ToList();

        var ctx = new InFileDuplicateDetectionContext
        {
            MergedData = mergedData,
            FieldOptions = fieldOptionsSnapshot,
            AllColumns = allColumns,
            SharePointKeyInternals = sharePointKeyInternals,
            OrderedImportPaths = orderedImportPaths
        };
        return (ctx, null);
    }

    private static List<string> ResolveSharePointInternalsForBusinessKeys(
        WizardData wizard,
        IReadOnlyList<string> businessKeyColumns)
    {
        var sel = wizard.SelectedColumns ?? new List<ColumnInfo>();
        var map = new List<string>();
        // One entry per key, in key order: a key matching a selected column's display name,
        // ignoring case, becomes that column's Name, so "order id" with Name "OrderId" gives
        // "OrderId"; an unmatched key or blank Name keeps the display name.
        foreach (var displayName in businessKeyColumns)
        {
            var col = sel.FirstOrDefault(c => string.Equals(c.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
            map.Add(string.IsNullOrWhiteSpace(col?.Name) ? displayName : col.Name);
        }

        return map;
    }
}
