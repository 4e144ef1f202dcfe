/*
 * Fetches the columns of one SharePoint list through the import service. The matching variant
 * keeps only columns whose internal name equals an Excel header once spaces are removed and case
 * is ignored. GetListColumnsAsync simply forwards to GetAllColumnsAsync, and the matching and full
 * fetches both log and rethrow on failure. The metadata lookup instead logs a warning and returns
 * an empty dictionary, so to callers an error there looks the same as a list with no metadata.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Graph;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;

namespace GarveRa.WPF.Services;

public class SharePointColumnService : ISharePointColumnService
{
    private readonly IImportService _importService;
    private readonly ILogger<SharePointColumnService> _logger;

    public SharePointColumnService(
        IImportService importService,
        ILogger<SharePointColumnService> logger)
    {
        _importService = importService;
        _logger = logger;
    }

    public async Task<List<ColumnInfo>> GetMatchingColumnsAsync(string accessToken, string siteId, string listId, List<string> excelHeaders)
    {
        try
        {
            _logger.LogInformation(
                "Getting matching columns for site {SiteId}, list {ListId}",
                siteId,
                listId);
            // The full column set is fetched once with the same false flag as GetAllColumnsAsync
            // and filtered in memory, keeping the service's order. Only column.Name is compared.
            // For example, a header "Due Date" matches a column named "DueDate" or "duedate".
            var allColumns = await _importService.GetListColumnsAsync(accessToken, siteId, listId, false);

            // Filtrer kolonner basert på matching med Excel headers
            var matchingColumns = allColumns
                .Where(column => excelHeaders.Any(excelHeader =>
                    excelHeader?.Replace(" ", "").ToLowerInvariant() ==
                    column?.Name.Replace(" ", "").ToLowerInvariant()))
                .ToList();

            // The counts show how many of the fetched columns survived the filter, against the
            // number of headers tried.
            _logger.LogDebug(
                "Matching SharePoint columns: {MatchCount}/{Total} for {HeaderCount} Excel header(s)",
                matchingColumns.Count,
                allColumns.Count,
                excelHeaders.Count);

            return matchingColumns;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error getting matching columns for site {SiteId}, list {ListId}",
                siteId,
                listId);
            // throw; keeps the original stack trace, while the log entry records the site and list
            // ids.
            throw;
        }
    }

    public async Task<List<ColumnInfo>> GetAllColumnsAsync(string accessToken, string siteId, string listId)
    {
        try
        {
            _logger.LogInformation(
                "Getting all columns for site {SiteId}, list {ListId}",
                siteId,
                listId);
            var columns = await _importService.GetListColumnsAsync(accessToken, siteId, listId, false);

            _logger.LogDebug(
                "SharePoint list columns loaded: {Count} for site {SiteId} list {ListId}",
                columns.Count,
                siteId,
                listId);
            return columns;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error getting all columns for site {SiteId}, list {ListId}",
                siteId,
                listId);
            throw;
        }
    }

    public async Task<List<ColumnInfo>> GetListColumnsAsync(string accessToken, string siteId, string listId)
    {
        return await GetAllColumnsAsync(accessToken, siteId, listId);
    }

    public async Task<IReadOnlyDictionary<string, SharePointColumnMetadata>> GetSharePointColumnMetadataByFieldKeyAsync(
        string accessToken,
        string siteId,
        string listId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // ConfigureAwait(false) means the rest of this method may run off the calling thread.
            // Nothing after the await touches UI state.
            var items = await _importService
                .GetSharePointColumnMetadataForItemContentTypeAsync(accessToken, siteId, listId, cancellationToken)
                .ConfigureAwait(false);

            var dict = SharePointColumnMetadataByFieldKey.ToDictionary(items);
            _logger.LogDebug(
                "SharePoint column metadata loaded: {Count} field(s) for site {SiteId} list {ListId}",
                dict.Count,
                siteId,
                listId);
            return dict;
        }
        catch (Exception ex)
        {
            // Every exception ends here, including cancellation through the token, so a cancelled
            // call returns an empty result instead of throwing.
            _logger.LogWarning(
                ex,
                "Could not load SharePoint column metadata (Item content type) for site {SiteId} list {ListId}",
                siteId,
                listId);
            // The fallback dictionary compares keys without regard to case.
            return new Dictionary<string, SharePointColumnMetadata>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
