using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Service for retrieving SharePoint list column metadata
/// </summary>
public interface ISharePointColumnService
{
    /// <summary>
    /// Gets SharePoint list columns that match the provided Excel headers (case-insensitive).
    /// </summary>
    Task<List<ColumnInfo>> GetMatchingColumnsAsync(string accessToken, string siteId, string listId, List<string> excelHeaders);

    /// <summary>
    /// Gets all SharePoint list columns (no filtering by match). Used for all-column comparison mode.
    /// </summary>
    Task<List<ColumnInfo>> GetAllColumnsAsync(string accessToken, string siteId, string listId);

    /// <summary>
    /// Gets all SharePoint list columns for the list (all writable columns).
    /// </summary>
    Task<List<ColumnInfo>> GetListColumnsAsync(string accessToken, string siteId, string listId);

    /// <summary>
    /// Full Graph <see cref="Microsoft.Graph.Models.ColumnDefinition"/> JSON keyed by
    /// <see cref="Microsoft.Graph.Models.ColumnDefinition.Name"/> for type validation without per-column GETs.
    /// </summary>
    Task<IReadOnlyDictionary<string, SharePointColumnMetadata>> GetSharePointColumnMetadataByFieldKeyAsync(
        string accessToken,
        string siteId,
        string listId,
        CancellationToken cancellationToken = default);
}
