using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.Export;

/// <summary>
/// Exports SharePoint list items to Excel (XLSX) or CSV.
/// </summary>
public interface IExportService
{
    /// <summary>
    /// Gets the columns of a list that can be exported.
    /// </summary>
    Task<IReadOnlyList<ColumnInfo>> GetExportableColumnsAsync(
        string accessToken,
        string siteId,
        string listId,
        bool includeSystemColumns = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports the list items described by <paramref name="options"/> to a local file.
    /// </summary>
    Task<ExportResult> ExportListAsync(
        string accessToken,
        ExportOptions options,
        IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
