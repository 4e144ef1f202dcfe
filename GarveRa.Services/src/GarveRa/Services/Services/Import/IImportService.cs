/*
 * Defines the contract for moving list data between SharePoint lists reached through Microsoft
 * Graph and local Excel or CSV files. Reads return sites, lists, columns and items. File imports
 * return a string-keyed dictionary of ListColumnsAndItemsResult, the same shape that the mapping,
 * cloning, row-limit, validation, lookup-resolution and analysis methods take.
 * AnalyzeBusinessKeysAsync yields the BusinessKeyAnalysisResult that
 * ProcessBusinessKeyAnalysisAsync consumes, so analysis comes before that write step. Single-item
 * calls take a token string, while batch calls take an IAccessTokenProvider. Several reads accept
 * preloaded columns or items and a flag saying the token was already validated.
 */
using Microsoft.Graph.Models;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.Import
{
    public interface IImportService
    {
        /// <summary>
        /// Returns raw site IDs for pipeline and other callers.
        /// </summary>
        Task<List<string>> GetSiteIdsRawAsync(string accessToken);

        /// <summary>
        /// Each result pairs an input site ID with that site's lists, so a caller can tell which
        /// site a list came from; AllSucceeded comes back beside the results, so callers check it
        /// separately from reading SiteResults.
        /// </summary>
        Task<(bool AllSucceeded, List<(string SiteId, List<List> Lists)> SiteResults)> GetVisibleNonSystemListsFromSiteIdsWithSiteMappingAsync(string accessToken, IEnumerable<string> siteIds);

        /// <summary>
        /// assumeAccessTokenAlreadyValidated defaults to false; callers that have already validated
        /// accessToken can pass true, as several other methods here also allow.
        /// </summary>
        Task<List<ColumnInfo>> GetListColumnsAsync(string accessToken, string siteId, string listId, bool assumeAccessTokenAlreadyValidated = false);

        /// <summary>
        /// Takes the same site and list ID pair as GetListColumnsAsync; it is synchronous and
        /// returns nothing, so callers can invoke it right after changing that list's columns.
        /// </summary>
        void InvalidateListColumnsCache(string siteId, string listId);

        /// <summary>
        /// Column metadata from Microsoft Graph for the list's effective Item content type (Name .. FSObjType), in content type column order.
        /// </summary>
        Task<IReadOnlyList<SharePointColumnMetadata>> GetSharePointColumnMetadataForItemContentTypeAsync(string accessToken, string siteId, string listId, CancellationToken cancellationToken = default);

        /// <summary>
        /// The required, system and combined column queries share one site and list key and return
        /// ColumnInfo lists, the same element type GetListColumnsAsync returns.
        /// </summary>
        Task<List<ColumnInfo>> GetRequiredColumnsAsync(string accessToken, string siteId, string listId);

        Task<List<ColumnInfo>> GetSystemColumnsAsync(string accessToken, string siteId, string listId);

        Task<List<ColumnInfo>> GetRequiredAndSystemColumnsAsync(string accessToken, string siteId, string listId);

        /// <summary>
        /// columnNames is optional and defaults to null; download progress goes through IProgress
        /// of SharePointItemsDownloadProgress, and the token can cancel the read.
        /// </summary>
        Task<List<ItemInfo>> GetListItemsByColumnsAsync(string accessToken, string siteId, string listId, List<string>? columnNames = null, bool assumeAccessTokenAlreadyValidated = false, IProgress<SharePointItemsDownloadProgress>? downloadProgress = null, CancellationToken cancellationToken = default);

        Task DeleteListItemAsync(string accessToken, string siteId, string listId, string itemId, CancellationToken cancellationToken = default);

        /// <summary>
        /// fields maps string keys to values that may be null; GetListItemFieldsAsync returns and
        /// UpdateListItemFieldsAsync accepts the same IReadOnlyDictionary type.
        /// </summary>
        Task<string> CreateListItemAsync(string accessToken, string siteId, string listId, IReadOnlyDictionary<string, object?> fields, CancellationToken cancellationToken = default);

        Task<IReadOnlyDictionary<string, object?>> GetListItemFieldsAsync(string accessToken, string siteId, string listId, string itemId, CancellationToken cancellationToken = default);

        Task UpdateListItemFieldsAsync(string accessToken, string siteId, string listId, string itemId, IReadOnlyDictionary<string, object?> fields, CancellationToken cancellationToken = default);

        /// <summary>
        /// Batch writes take an IAccessTokenProvider instead of a token string and group requests
        /// by batchSize, 20 by default; progress is reported through a GraphBatchProgress callback.
        /// </summary>
        Task<IReadOnlyList<GraphBatchItemResult>> BatchDeleteListItemsAsync(IAccessTokenProvider tokenProvider, IReadOnlyList<GraphItemDeleteRequest> requests, int batchSize = 20, Action<GraphBatchProgress>? progress = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends list-item <c>$batch</c> POSTs. When <paramref name="leaveUnattemptedAsNull"/> is true, parts not sent after cancellation stay null so callers never see synthetic skipped + success-style messaging.
        /// </summary>
        Task<IReadOnlyList<GraphBatchItemResult>> BatchCreateListItemsAsync(IAccessTokenProvider tokenProvider, IReadOnlyList<GraphItemCreateRequest> requests, int batchSize = 20, Action<GraphBatchProgress>? progress = null, CancellationToken cancellationToken = default, bool suppressGraphBatchHttpCancellation = false, bool leaveUnattemptedAsNull = false);

        Task<List<ItemInfo>> GetListItemsAsync(string accessToken, string siteId, string listId, bool assumeAccessTokenAlreadyValidated = false);

        Task<List<ItemInfo>> GetAllListItems(string accessToken, string siteId, string listId, bool assumeAccessTokenAlreadyValidated = false);

        /// <summary>
        /// Progress reports a Completed count with a TotalHint that may be null, so a caller cannot
        /// always show a percentage; the cancellation token has no default here, unlike every other
        /// cancellable method in this interface.
        /// </summary>
        Task<List<ItemInfo>> GetAllListItemsWithProgressAsync(string accessToken, string siteId, string listId, IProgress<(int Completed, int? TotalHint)>? progress, CancellationToken cancellationToken, bool assumeAccessTokenAlreadyValidated = false);

        /// <summary>
        /// Both file readers return the string-keyed ListColumnsAndItemsResult dictionary that the
        /// reshaping and validation methods below take.
        /// </summary>
        Task<Dictionary<string, ListColumnsAndItemsResult>> ImportExcelFileAsync(string excelFilePath);

        Task<Dictionary<string, ListColumnsAndItemsResult>> ImportCSVFileAsync(string csvFilePath);

        /// <summary>
        /// The outer key of columnMappingsByImportFilePath is an import file path, matching entries
        /// in paths, and each inner map has the same string-to-string shape that
        /// ApplyExcelColumnMappings takes; fileProgress is optional.
        /// </summary>
        Task<Dictionary<string, ListColumnsAndItemsResult>>
            ImportMergeMappedSourceFilesAsync(
                IReadOnlyList<string> paths,
                IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> columnMappingsByImportFilePath,
                Action<ImportFileReadProgress>? fileProgress = null);

        /// <summary>
        /// Mutates excelData in place, renaming headers found in the map to their list field keys;
        /// headers that the map leaves out are dropped with their values.
        /// </summary>
        void ApplyExcelColumnMappings(Dictionary<string, ListColumnsAndItemsResult> excelData, IReadOnlyDictionary<string, string> excelHeaderToSharePointFieldKey);

        /// <summary>
        /// The row range is read from BusinessImportOptions, and the result comes back as a
        /// returned dictionary, unlike ApplyExcelColumnMappings, which returns nothing and edits
        /// its argument.
        /// </summary>
        Dictionary<string, ListColumnsAndItemsResult> CloneAndApplyImportRowRange(Dictionary<string, ListColumnsAndItemsResult> source, BusinessImportOptions options);

        Dictionary<string, ListColumnsAndItemsResult> CloneImportWorkbook(Dictionary<string, ListColumnsAndItemsResult> source);

        /// <summary>
        /// Both maxTotalRows and the result are nullable, so callers must handle a null dictionary;
        /// the int? type matches what ILicenseService.GetLimit returns, for example for
        /// LicenseLimit.MaxImportRows.
        /// </summary>
        Dictionary<string, ListColumnsAndItemsResult>? ApplyMaxTotalImportRows(Dictionary<string, ListColumnsAndItemsResult> source, int? maxTotalRows);

        /// <summary>
        /// itemData maps keys to ItemInfo lists rather than to the ListColumnsAndItemsResult shape;
        /// sheetName is optional, and isUpdate defaults to false.
        /// </summary>
        Task<ImportResult> ImportExcelDataToSharePointListBatchAsync(
            Dictionary<string, List<ItemInfo>> itemData,
            IAccessTokenProvider tokenProvider,
            string siteId,
            string listId,
            string? sheetName = null,
            int batchSize = 20,
            bool isUpdate = false,
            Action<ImportProgressInfo>? progressCallback = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the BusinessKeyAnalysisResult from AnalyzeBusinessKeysAsync, so analysis must run
        /// first; importOptions is optional here although AnalyzeBusinessKeysAsync requires it.
        /// </summary>
        Task<ImportResult> ProcessBusinessKeyAnalysisAsync(
            BusinessKeyAnalysisResult businessKeyAnalysis,
            IAccessTokenProvider tokenProvider,
            int batchSize = 20,
            BusinessImportOptions? importOptions = null,
            Action<ImportProgressInfo>? progressCallback = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Preloaded list items and columns are optional, letting a caller reuse data already
        /// fetched; analysisProgressCallback takes two ints, the same callback type
        /// RunPreImportValidationAsync accepts.
        /// </summary>
        Task<BusinessKeyAnalysisResult> AnalyzeBusinessKeysAsync(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            string accessToken,
            string siteId,
            string listId,
            List<string> businessKeyColumns,
            BusinessImportOptions importOptions,
            IReadOnlyList<ItemInfo>? preloadedSharePointListItems = null,
            IReadOnlyList<ColumnInfo>? preloadedListColumns = null,
            bool assumeAccessTokenAlreadyValidated = false,
            Action<int, int>? analysisProgressCallback = null);

        /// <summary>
        /// Synchronous, unlike the import calls: it takes a finished ImportResult and the source
        /// file path and returns a string.
        /// </summary>
        string ExportFailedItemsToCsv(ImportResult importResult, string originalExcelPath);

        /// <summary>
        /// Its ColumnValidationResult can be passed to RunPreImportValidationAsync as
        /// columnValidationOverride.
        /// </summary>
        Task<ColumnValidationResult> ValidateRequiredColumnsAsync(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            string accessToken,
            string siteId,
            string listId,
            bool assumeAccessTokenAlreadyValidated = false,
            IReadOnlyList<ColumnInfo>? preloadedListColumns = null);

        /// <summary>
        /// lookupResolvedExcelDataOverride has the type UpdateLookupStringValuesToLookupIdsAsync
        /// returns, so a caller can pass in data it already resolved together with an earlier
        /// column validation result.
        /// </summary>
        Task<ImportValidationReport> RunPreImportValidationAsync(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            string accessToken,
            string siteId,
            string listId,
            List<string> businessKeyColumns,
            BusinessImportOptions importOptions,
            CancellationToken cancellationToken = default,
            ColumnValidationResult? columnValidationOverride = null,
            Dictionary<string, ListColumnsAndItemsResult>? lookupResolvedExcelDataOverride = null,
            IReadOnlyList<ItemInfo>? preloadedSharePointListItems = null,
            IReadOnlyList<ColumnInfo>? preloadedListColumns = null,
            bool assumeAccessTokenAlreadyValidated = false,
            Action<int, int>? analysisProgressCallback = null);

        /// <summary>Groups identical import lines (same business key in <see cref="ListColumnsAndItemsResult.ImportSourcePath"/>).</summary>
        Task<IReadOnlyList<InFileDuplicateGroup>> DetectInFileDuplicateGroupsAsync(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            BusinessImportOptions importOptions,
            IReadOnlyList<ColumnInfo> allColumns,
            IReadOnlyList<string> sharepointKeyInternals,
            IReadOnlyList<string> importSourcePathsOrdered,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a dictionary of the same shape as excelData; lookupProgress reports through
        /// LookupResolutionProgress, and preloaded columns can be reused from earlier calls.
        /// </summary>
        Task<Dictionary<string, ListColumnsAndItemsResult>> UpdateLookupStringValuesToLookupIdsAsync(Dictionary<string, ListColumnsAndItemsResult> excelData, string accessToken, string siteId, string listId, bool assumeAccessTokenAlreadyValidated = false, IReadOnlyList<ColumnInfo>? preloadedListColumns = null, Action<LookupResolutionProgress>? lookupProgress = null);
    }
}
