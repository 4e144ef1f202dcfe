/*
 * Reads and writes SharePoint list data through Microsoft Graph: a site's visible lists, list
 * columns, column metadata, and list items, including single-item create, read, update and delete.
 * Column reads go through GetListColumnsAsync, which serves a per-site-and-list cache entry until
 * it expires and returns copies of it. The required and system column filters and the item
 * download all build on that method. The item download checks the requested column names against
 * the list's columns, fetches every item with optional progress, then trims each item's fields to
 * the requested set. The REST-based calls each create a named HttpClient, set a bearer header on
 * it and dispose it in a finally block; on a failed status they log the response body and then
 * throw through EnsureSuccessStatusCode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Telrenor.SharePointImport.Graph;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.Import
{
    public partial class ImportService : IImportService
    {
        /// <summary>
        /// Fetches lists for all sites at once. AllSucceeded is false when any site fetch recorded
        /// a failure in the shared tracker; a site that failed still has its own entry in
        /// SiteResults.
        /// </summary>
        public async Task<(bool AllSucceeded, List<(string SiteId, List<List> Lists)> SiteResults)> GetVisibleNonSystemListsFromSiteIdsWithSiteMappingAsync(
            string accessToken,
            IEnumerable<string> siteIds)
        {
            // One Graph client, built from the caller's token, is shared by every concurrent site
            // task.
            var graphClient = _authenticationService.CreateGraphClient(accessToken);
            // The set and its lock are handed together to every recursive call. HashSet is not
            // thread-safe, so the lock is what lets the concurrent site tasks share the set.
            var processedSites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var processedSitesLock = new object();
            // Ids that differ only in case collapse to one entry; for "abc" and "ABC", only the
            // first one seen is fetched.
            var distinctSiteIds = siteIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With no site ids, this returns success with an empty result and starts no tasks.
            if (distinctSiteIds.Count == 0)
            {
                return (true, new List<(string SiteId, List<List> Lists)>());
            }

            // A single tracker is shared by all tasks and is read only after Task.WhenAll has
            // completed, so the success flag covers every site.
            var failures = new FetchFailureTracker();
            // Task.WhenAll returns results in the order of distinctSiteIds. If any task throws
            // instead of recording a failure, the exception comes out of this await.
            var pairs = await Task.WhenAll(distinctSiteIds.Select(async siteId =>
            {
                var lists = await GetVisibleNonSystemListsRecursivelyAsync(graphClient, siteId, processedSites, processedSitesLock, failures);
                return (siteId, lists);
            })).ConfigureAwait(false);

            var siteResults = pairs.ToList();
            return (!failures.HasFailures, siteResults);
        }

        /// <summary>
        /// Serves columns from _listColumnsCache while the entry's ExpiresAt is still in the
        /// future. Otherwise it reads them from Graph and replaces the entry. Callers always
        /// receive a clone, so editing the returned ColumnInfo objects never changes the cached
        /// copy.
        /// </summary>
        public async Task<List<ColumnInfo>> GetListColumnsAsync(
            string accessToken,
            string siteId,
            string listId,
            bool assumeAccessTokenAlreadyValidated = false)
        {
            var cacheKey = BuildListColumnsCacheKey(siteId, listId);
            // An expired entry is not removed here; it stays until the next successful fetch
            // overwrites it.
            if (_listColumnsCache.TryGetValue(cacheKey, out var cached) && cached.ExpiresAt > DateTime.UtcNow)
            {
                return CloneColumnInfos(cached.Columns);
            }

            var graphClient = _authenticationService.CreateGraphClient(accessToken);
            var columns = new List<ColumnInfo>();

            // When the response or its Value is null, an empty column list is cached and returned
            // for the full TTL.
            var response = await graphClient.Sites[siteId].Lists[listId].Columns.GetAsync();
            
            if (response?.Value != null)
            {
                foreach (var column in response.Value)
                {
                    // Null Graph properties become empty strings or false. CanBeDeleted is false
                    // only when ReadOnly or Required is explicitly true; with ReadOnly null and
                    // Required false, it is true.
                    columns.Add(new ColumnInfo
                    {
                        Name = column.Name ?? string.Empty,
                        DisplayName = column.DisplayName ?? string.Empty,
                        Type = column.Type?.ToString() ?? string.Empty,
                        DataType = GetSharePointColumnType(column),
                        IsRequired = column.Required ?? false,
                        ReadOnly = column.ReadOnly ?? false,
                        Id = column.Id ?? string.Empty,
                        Description = column.Description ?? string.Empty,
                        DefaultValue = column.DefaultValue?.Value?.ToString() ?? string.Empty,
                        CanBeDeleted = column.ReadOnly != true && column.Required != true,
                        IsSystemColumn = IsSystemColumn(column)
                    });
                }
            }

            // The cache keeps its own snapshot and the caller gets a second clone of it. Storing
            // the working list directly would let the caller's changes leak into the cache.
            var columnsSnapshot = CloneColumnInfos(columns);
            _listColumnsCache[cacheKey] = (DateTime.UtcNow.AddSeconds(ListColumnsCacheTtlSeconds), columnsSnapshot);
            return CloneColumnInfos(columnsSnapshot);
        }

        /// <summary>
        /// Reads the columns of the list's <c>Item</c> content type
        /// (<c>/sites/{siteId}/lists/{listId}/contentTypes/{id}/columns</c>) and maps each named column
        /// to <see cref="SharePointColumnMetadata"/>; columns that fail to map are skipped.
        /// </summary>
        public async Task<IReadOnlyList<SharePointColumnMetadata>> GetSharePointColumnMetadataForItemContentTypeAsync(
            string accessToken,
            string siteId,
            string listId,
            CancellationToken cancellationToken = default)
        {
            // Blank ids are rejected before any HTTP client is created.
            if (string.IsNullOrWhiteSpace(siteId) || string.IsNullOrWhiteSpace(listId))
            {
                throw new ArgumentException("siteId and listId are required");
            }

            // A new client is used per call, so setting DefaultRequestHeaders affects only this
            // call. The finally block disposes it on both success and exception.
            var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
            try
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var contentTypesUrl = $"{MicrosoftGraphV1Base}/sites/{siteId}/lists/{listId}/contentTypes";
                var contentTypes = await GetAllODataRowsAsync<GraphContentTypeItem>(httpClient, contentTypesUrl, cancellationToken).ConfigureAwait(false);
                // The name match is ordinal and case-sensitive, so "item" does not match; the
                // first content type named exactly "Item" wins.
                var itemContentType = contentTypes.FirstOrDefault(c =>
                    string.Equals(c.Name, "Item", StringComparison.Ordinal));
                if (string.IsNullOrEmpty(itemContentType?.Id))
                {
                    throw new InvalidOperationException(
                        "No list content type with name 'Item' was found. The list may use a custom default content type.");
                }

                // The content type id is escaped because it is placed inside the URL path.
                var columnsUrl = $"{MicrosoftGraphV1Base}/sites/{siteId}/lists/{listId}/contentTypes/{Uri.EscapeDataString(itemContentType.Id)}/columns";
                var odataCols = await GetAllODataRowsAsync<GraphColumnDefinition>(httpClient, columnsUrl, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation(
                    "SharePoint column metadata (Item content type) site {SiteId} list {ListId} contentTypeId {ContentTypeId} columnCount {Count}",
                    siteId,
                    listId,
                    itemContentType.Id,
                    odataCols.Count);
                var list = new List<SharePointColumnMetadata>(odataCols.Count);
                foreach (var c in odataCols)
                {
                    // Columns without a name are dropped. A column whose mapping throws is logged
                    // and skipped, so one bad column does not fail the whole call.
                    if (string.IsNullOrEmpty(c.Name))
                    {
                        continue;
                    }
                    try
                    {
                        list.Add(SharePointColumnMapper.Map(c));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Skipping column that failed to map: id {Id} name {Name}", c.Id, c.Name);
                    }
                }

                return list;
            }
            finally
            {
                httpClient.Dispose();
            }
        }

        /// <summary>
        /// Follows OData paging by requesting each ODataNextLink until it is null or empty,
        /// collecting every page's Value in order. A non-success status throws, and rows already
        /// collected are discarded. new Uri(next) needs an absolute URL, which also applies to
        /// firstPageUrl.
        /// </summary>
        private static async Task<List<TRow>> GetAllODataRowsAsync<TRow>(
            HttpClient httpClient,
            string firstPageUrl,
            CancellationToken cancellationToken) where TRow : class
        {
            var all = new List<TRow>();
            var next = firstPageUrl;
            while (!string.IsNullOrEmpty(next))
            {
                var response = await httpClient.GetAsync(new Uri(next), cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var page = JsonSerializer.Deserialize<GraphODataListResponse<TRow>>(json, GraphODataJsonOptions);
                // Pages with a null or empty Value add nothing, but their next link is still
                // followed.
                if (page?.Value is { Count: > 0 })
                {
                    all.AddRange(page.Value);
                }

                // A body that deserializes to null leaves next null, which ends the loop.
                next = page?.ODataNextLink;
            }

            return all;
        }

        /// <summary>
        /// Filters the cached column list; each of these three helpers reuses GetListColumnsAsync
        /// and therefore its cache.
        /// </summary>
        public async Task<List<ColumnInfo>> GetRequiredColumnsAsync(string accessToken, string siteId, string listId)
        {
            var columns = await GetListColumnsAsync(accessToken, siteId, listId);
            return columns.Where(c => c.IsRequired).ToList();
        }

        public async Task<List<ColumnInfo>> GetSystemColumnsAsync(string accessToken, string siteId, string listId)
        {
            var columns = await GetListColumnsAsync(accessToken, siteId, listId);
            return columns.Where(c => c.IsSystemColumn).ToList();
        }

        public async Task<List<ColumnInfo>> GetRequiredAndSystemColumnsAsync(string accessToken, string siteId, string listId)
        {
            var columns = await GetListColumnsAsync(accessToken, siteId, listId);
            return columns.Where(c => c.IsRequired || c.IsSystemColumn).ToList();
        }

        public async Task<List<ItemInfo>> GetListItemsByColumnsAsync(
            string accessToken,
            string siteId,
            string listId,
            List<string>? columnNames = null,
            bool assumeAccessTokenAlreadyValidated = false,
            IProgress<SharePointItemsDownloadProgress>? downloadProgress = null,
            CancellationToken cancellationToken = default)
        {
            // Validation and the fallback to all columns both use this column set, so a stale
            // cache entry can affect which names are accepted.
            var allColumns = await GetListColumnsAsync(accessToken, siteId, listId, assumeAccessTokenAlreadyValidated: true);
            
            var allRequestedColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            if (columnNames != null && columnNames.Any())
            {
                // Each requested name is first resolved through GetColumnNameByDisplayName. Then
                // every occurrence of "LookupId" is removed; for example, "AuthorLookupId" becomes
                // "Author" before it is checked.
                var columnNamesToQuery = columnNames
                    .Select(c => GetColumnNameByDisplayName(allColumns, c))
                    .Select(c => c.Replace("LookupId", ""))
                    .ToList();

                var allColumnNames = allColumns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The check is case-insensitive against internal column names. Names that are
                // still unknown after resolution are collected so they can all be reported
                // together.
                var invalidColumns = columnNamesToQuery.Where(colName => !allColumnNames.Contains(colName)).ToList();

                if (invalidColumns.Any())
                {
                    var invalidColumnList = string.Join(", ", invalidColumns);
                    var availableColumnList = string.Join(", ", allColumnNames);
                    // Throws before any items are downloaded. The message lists both the bad names
                    // and every available internal name.
                    throw new ArgumentException(
                        $"The following columns do not exist in the SharePoint list: {invalidColumnList}. " +
                        $"Available columns: {availableColumnList}", 
                        nameof(columnNames));
                }

                foreach (var colName in columnNamesToQuery)
                {
                    allRequestedColumnNames.Add(colName);
                }
            }
            else
            {
                // A null or empty columnNames means every column of the list is kept.
                foreach (var column in allColumns)
                {
                    allRequestedColumnNames.Add(column.Name);
                }
            }

            // Adapts the item-count progress tuple to the public progress type. When no reporter
            // is given, none is created.
            IProgress<(int Completed, int? TotalHint)>? itemProgress = downloadProgress == null
                ? null
                : new DelegateProgress<(int Completed, int? TotalHint)>(t =>
                    downloadProgress.Report(new SharePointItemsDownloadProgress(t.Completed, t.TotalHint)));
            // Every item of the list is downloaded; narrowing to the requested columns happens
            // afterwards, in memory.
            var allItems = await GetAllListItemsWithProgressAsync(
                accessToken,
                siteId,
                listId,
                itemProgress,
                cancellationToken,
                assumeAccessTokenAlreadyValidated: true);
            var items = new List<ItemInfo>();
            foreach (var item in allItems)
            {
                var filteredItem = new ItemInfo
                {
                    Id = item.Id
                };
                
                // Only fields whose key is in the requested set, compared case-insensitively, are
                // copied, and the "{Name}LookupId" field of a requested lookup column. All other
                // fields of the item are dropped.
                foreach (var kvp in item.Fields)
                {
                    // The slice removes the 8-character suffix, so "EditorLookupId" is kept when
                    // "Editor" was requested.
                    if (allRequestedColumnNames.Contains(kvp.Key)
                        || (kvp.Key.EndsWith("LookupId", StringComparison.OrdinalIgnoreCase) && allRequestedColumnNames.Contains(kvp.Key[..^"LookupId".Length])))
                    {
                        filteredItem.Fields[kvp.Key] = kvp.Value;
                    }
                }

                // Title is copied whether or not it was among the requested columns.
                filteredItem.Title = item.Title;

                // The item's own Created value takes precedence. The fallback reads only the
                // filtered fields, so if "Created" was not requested, Created stays null.
                if (item.Created.HasValue)
                {
                    filteredItem.Created = item.Created;
                }
                else if (filteredItem.Fields.TryGetValue("Created", out var createdRaw))
                {
                    filteredItem.Created = TryParseSharePointDateField(createdRaw);
                }

                // Modified follows the same precedence and fallback as Created.
                if (item.Modified.HasValue)
                {
                    filteredItem.Modified = item.Modified;
                }
                else if (filteredItem.Fields.TryGetValue("Modified", out var modifiedRaw))
                {
                    filteredItem.Modified = TryParseSharePointDateField(modifiedRaw);
                }

                items.Add(filteredItem);
            }

            return items;
        }

        /// <summary>
        /// Returns a DateTime unchanged, keeping its Kind. Any other value is turned into text and
        /// parsed with the invariant culture; text without an offset is taken as UTC, and the
        /// result is adjusted to UTC. Null or unparseable input gives null.
        /// </summary>
        private static DateTime? TryParseSharePointDateField(object? value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is DateTime dt)
            {
                return dt;
            }

            if (DateTime.TryParse(
                    value.ToString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>DELETE /sites/{siteId}/lists/{listId}/items/{itemId} via Graph REST API.</summary>
        public async Task DeleteListItemAsync(
            string accessToken,
            string siteId,
            string listId,
            string itemId,
            CancellationToken cancellationToken = default)
        {
            // Blank arguments throw ArgumentException before any request is sent.
            ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
            ArgumentException.ThrowIfNullOrWhiteSpace(siteId);
            ArgumentException.ThrowIfNullOrWhiteSpace(listId);
            ArgumentException.ThrowIfNullOrWhiteSpace(itemId);

            var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
            try
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // The ids are inserted into the path without escaping.
                var url = $"{MicrosoftGraphV1Base}/sites/{siteId}/lists/{listId}/items/{itemId}";
                using var response = await httpClient.DeleteAsync(url, cancellationToken).ConfigureAwait(false);
                // The body is read only on failure, for the warning log. EnsureSuccessStatusCode
                // then throws HttpRequestException, so callers still see the failure.
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    _logger.LogWarning("Graph DELETE item failed {Status}: {Body}", response.StatusCode, body);
                    response.EnsureSuccessStatusCode();
                }
            }
            finally
            {
                httpClient.Dispose();
            }
        }

        /// <summary>POST /sites/{siteId}/lists/{listId}/items with a <c>fields</c> object (Graph v1.0).</summary>
        public async Task<string> CreateListItemAsync(
            string accessToken,
            string siteId,
            string listId,
            IReadOnlyDictionary<string, object> fields,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
            ArgumentException.ThrowIfNullOrWhiteSpace(siteId);
            ArgumentException.ThrowIfNullOrWhiteSpace(listId);
            // Only null is rejected here; an empty dictionary still posts an item with an empty
            // fields object.
            ArgumentNullException.ThrowIfNull(fields);

            var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
            try
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var url = $"{MicrosoftGraphV1Base}/sites/{siteId}/lists/{listId}/items";
                // The fields are copied into a new dictionary and nested under "fields", which is
                // the body shape shown in the summary.
                var wrapper = new Dictionary<string, object?>
                {
                    ["fields"] = new Dictionary<string, object>(fields),
                };
                var json = JsonSerializer.Serialize(wrapper, GraphODataJsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
                // The body is read whether or not the call succeeded, because it is needed both
                // for the failure log and for reading the new id.
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Graph POST item failed {Status}: {Body}", response.StatusCode, body);
                    response.EnsureSuccessStatusCode();
                }

                using var doc = JsonDocument.Parse(body);
                // A JSON null id gives an empty string, a non-string id makes GetString throw, and
                // a missing id throws InvalidOperationException.
                if (doc.RootElement.TryGetProperty("id", out var idEl))
                {
                    return idEl.GetString() ?? string.Empty;
                }

                throw new InvalidOperationException("Graph response missing item id.");
            }
            finally
            {
                httpClient.Dispose();
            }
        }

        /// <summary>GET /sites/{siteId}/lists/{listId}/items/{itemId}?$expand=fields (flat fields, Graph v1.0).</summary>
        public async Task<IReadOnlyDictionary<string, object?>> GetListItemFieldsAsync(
            string accessToken,
            string siteId,
            string listId,
            string itemId,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
            ArgumentException.ThrowIfNullOrWhiteSpace(siteId);
            ArgumentException.ThrowIfNullOrWhiteSpace(listId);
            ArgumentException.ThrowIfNullOrWhiteSpace(itemId);

            var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
            try
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var url = $"{MicrosoftGraphV1Base}/sites/{siteId}/lists/{listId}/items/{itemId}?$expand=fields";
                // $expand=fields is needed so the response contains the fields object read below.
                using var response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Graph GET item failed {Status}: {Body}", response.StatusCode, json);
                    response.EnsureSuccessStatusCode();
                }

                // Keys are case-insensitive. If the response has no fields object, or it is not a
                // JSON object, an empty dictionary is returned instead of an error.
                var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("fields", out var fieldsEl) || fieldsEl.ValueKind != JsonValueKind.Object)
                {
                    return dict;
                }

                foreach (var p in fieldsEl.EnumerateObject())
                {
                    // OData annotation properties such as "@odata.etag" are left out; the prefix
                    // test is case-sensitive.
                    if (p.Name.StartsWith("@odata", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // If two property names differ only in case, the later one overwrites the
                    // earlier one in this dictionary.
                    dict[p.Name] = JsonElementToClrValue(p.Value);
                }

                return dict;
            }
            finally
            {
                httpClient.Dispose();
            }
        }

        /// <summary>PATCH /sites/{siteId}/lists/{listId}/items/{itemId}/fields (Graph v1.0).</summary>
        public async Task UpdateListItemFieldsAsync(
            string accessToken,
            string siteId,
            string listId,
            string itemId,
            IReadOnlyDictionary<string, object> fields,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
            ArgumentException.ThrowIfNullOrWhiteSpace(siteId);
            ArgumentException.ThrowIfNullOrWhiteSpace(listId);
            ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
            ArgumentNullException.ThrowIfNull(fields);
            // An empty update returns without sending a request. A null dictionary has already
            // thrown above.
            if (fields.Count == 0)
            {
                return;
            }

            var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
            try
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var url = $"{MicrosoftGraphV1Base}/sites/{siteId}/lists/{listId}/items/{itemId}/fields";
                // Unlike create, the fields are serialized directly as the body with no "fields"
                // wrapper, because the PATCH targets the item's fields resource itself.
                var json = JsonSerializer.Serialize(fields, GraphODataJsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // HttpClient has no PATCH helper here, so an explicit request message carries the
                // method and the body.
                using var request = new HttpRequestMessage(HttpMethod.Patch, url) { Content = content };
                using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    _logger.LogWarning("Graph PATCH item fields failed {Status}: {Body}", response.StatusCode, body);
                    response.EnsureSuccessStatusCode();
                }
            }
            finally
            {
                httpClient.Dispose();
            }
        }

        /// <summary>
        /// Converts one JSON value into a plain CLR value. Numbers that fit a long become long (42
        /// gives 42L), other numbers become double (1.5 gives 1.5), and anything neither accepts
        /// falls back to raw text. Objects and arrays are returned as their raw JSON text rather
        /// than parsed.
        /// </summary>
        private static object? JsonElementToClrValue(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.String:
                    return el.GetString();
                case JsonValueKind.Number:
                    if (el.TryGetInt64(out var l))
                    {
                        return l;
                    }

                    if (el.TryGetDouble(out var d))
                    {
                        return d;
                    }

                    return el.GetRawText();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                // JSON null and an undefined element both map to a CLR null, so a field set to
                // null appears in the dictionary with a null value.
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    return el.GetRawText();
            }
        }
    }
}
