/*
 * Resolves the lookup columns of a SharePoint list before an Excel import and logs what it found.
 * LoadListColumnsAndItemsAsync takes the list's columns, either preloaded or fetched, and
 * LoadLookupColumnTargetsAsync then marks the lookup ones and fills in their target list and
 * column from Graph. A column with a target list id gets a display name and a value-to-id map read
 * from that list. A column without one takes its target list name from the Excel sheet metadata.
 * The ColumnInfo objects are changed in place, timings and credits go to the shared cost tracker,
 * and the Excel data is returned as it was passed in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Sites.Item.Lists.Item.Columns;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.Import
{
    public partial class ImportService
    {
        /// <summary>
        /// Must run after the Excel sheets are loaded, because their metadata names the lookup
        /// targets for columns that Graph gave no list id. Returns the same excelData dictionary it
        /// was given; the results of the work are the changes to the ColumnInfo objects and the
        /// console log.
        /// </summary>
        public async Task<Dictionary<string, ListColumnsAndItemsResult>?> LoadListColumnsAndItemsAsync(
            string siteId,
            string listId,
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            string accessToken,
            IReadOnlyList<ColumnInfo>? preloadedListColumns = null,
            Action<LookupResolutionProgress>? lookupProgress = null)
        {
            var perfTotal = Stopwatch.StartNew();
            var perfColumns = Stopwatch.StartNew();
            // ToList copies only the list, so the ColumnInfo objects stay shared with the caller
            // and the lookup fields set below also show up on the caller's preloaded columns.
            var listColumns = preloadedListColumns?.ToList() ?? await GetListColumnsAsync(accessToken, siteId, listId);
            perfColumns.Stop();

            var graphClient = _authenticationService.CreateGraphClient(accessToken);
            // Neither path carries lookup targets (GetListColumnsAsync maps no lookup facet), so
            // each lookup column's definition is read from Graph first.
            await LoadLookupColumnTargetsAsync(graphClient, siteId, listId, listColumns).ConfigureAwait(false);
            // Keyed by column internal name, ignoring case, and holds only the columns whose map
            // came back non-empty; here it feeds the summary preview below.
            var lookupTargetCache = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Started and stopped around each map read, so its total covers only those reads
            // across all lookup columns, not the list-name requests.
            var lookupTargetResolutionTimer = new Stopwatch();

            foreach (var columnInfo in listColumns)
            {
                // LoadLookupColumnTargetsAsync has already filled an empty InternalName from Name,
                // so a column reaches the skip branch below only when both are empty.
                if (columnInfo.IsLookup && !string.IsNullOrEmpty(columnInfo.InternalName))
                {
                    if (string.IsNullOrEmpty(columnInfo.LookupListId))
                    {
                        var found = false;
                        // The first sheet wins if it has this column among its fields (ignoring
                        // case) and a non-blank list name, and the sheet-wide name is preferred
                        // over the per-column one. For example, a sheet with an empty
                        // LookupTargetListDisplayName and a per-column entry Region → Regions sets
                        // LookupListName to Regions. A matching sheet with no name at all does not
                        // stop the search.
                        foreach (var sheet in excelData.Values)
                        {
                            if (sheet.Fields.Keys.Any(k => string.Equals(k, columnInfo.InternalName, StringComparison.OrdinalIgnoreCase)))
                            {
                                var listName = sheet.LookupTargetListDisplayName;
                                if (string.IsNullOrWhiteSpace(listName) && sheet.LookupTargetListDisplayNamesByColumn.TryGetValue(columnInfo.InternalName, out var perColumnListName))
                                {
                                    listName = perColumnListName;
                                }
                                if (!string.IsNullOrWhiteSpace(listName))
                                {
                                    columnInfo.LookupListName = listName;
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if (!found)
                        {
                            Console.WriteLine($"Лукап {columnInfo.InternalName}: нет ключа LookupTargetListDisplayName в накопленных данных Excel — проверьте вкладку с метаданными полей.");
                        }
                        else
                        {
                            Console.WriteLine($"Лукап {columnInfo.InternalName}: целевой список по имени «{columnInfo.LookupListName}»");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Лукап {columnInfo.InternalName} -> auto-resolve SharePoint target list...");
                        // Graph's lookup definition names no other site, so the lookup is searched
                        // on the same site as the list being imported.
                        var resolvedTargetSiteId = siteId;

                        // A failure while reading the target list is only logged, and the value
                        // map is still read below with the same list id.
                        try
                        {
                            // Используем дешевый PathListName из Excel, если есть, иначе резолвим через Graph API
                            var targetListName = !string.IsNullOrEmpty(columnInfo.LookupListName)
                                ? columnInfo.LookupListName
                                : (await graphClient.Sites[resolvedTargetSiteId].Lists[columnInfo.LookupListId].GetAsync())?.DisplayName;
                            if (!string.IsNullOrEmpty(targetListName))
                            {
                                columnInfo.LookupListName = targetListName;
                                Console.WriteLine($"  Целевой список лукапа (для отчёта): '{targetListName}'");
                            }
                        }
                        catch(Exception ex)
                        {
                            Console.WriteLine($"  Ошибка резолва имени целевого списка: {ex.Message}");
                        }

                        lookupTargetResolutionTimer.Start();
                        // The finally stops the timer even when the read throws, but the exception
                        // still leaves the method. A null LookupColumnId is passed as an empty
                        // string.
                        try
                        {
                            // Reads the target list's value-to-id map for this column only.
                            var probeMap = await ReadLookupSourceValueMapAsync(
                                graphClient, resolvedTargetSiteId, columnInfo.LookupListId, columnInfo.LookupColumnId ?? string.Empty, columnInfo);

                            // Заполнение lookupTargetCache новыми данными
                            if (probeMap.Count > 0)
                            {
                                // A later column with the same internal name, ignoring case,
                                // overwrites this entry.
                                lookupTargetCache[columnInfo.InternalName] = probeMap;
                                Console.WriteLine($"  Лукап {columnInfo.InternalName} в кэш probe-страниц: {probeMap.Count} записей");
                            }
                            else
                            {
                                Console.WriteLine($"  Лукап {columnInfo.InternalName} не найден в кэше probe-страниц");
                            }
                        }
                        finally
                        {
                            lookupTargetResolutionTimer.Stop();
                        }
                    }
                }
                else if (columnInfo.IsLookup && string.IsNullOrEmpty(columnInfo.InternalName))
                {
                    Console.WriteLine($"!!! Лукап-колонка {columnInfo.Id} имеет пустой InternalName, пропускаем");
                }
            }

            // --- Dump resolved mapping summary (AFTER resolution) ---
            Console.WriteLine("=== LOOKUP MAPPING SUMMARY (resolved targets) ===");
            // Covers every lookup column, including those skipped above, so a column with no
            // target name is shown as (unresolved).
            foreach (var col in listColumns.Where(c => c.IsLookup))
            {
                var targetListName = string.IsNullOrEmpty(col.LookupListName) ? "(unresolved)" : col.LookupListName!;
                Console.WriteLine($"[Lookup col] SPInternal='{col.InternalName}' SPDisplay='{col.DisplayName}' lookupColId='{col.Id}' targetListId='{col.LookupListId}' targetListName='{targetListName}'");
                if (lookupTargetCache.TryGetValue(col.InternalName ?? string.Empty, out var map) && map != null)
                {
                    // Shows up to five entries in the map's enumeration order, followed by the
                    // full count.
                    var preview = map.Take(5).Select(kv => $"{kv.Key}=>id:{kv.Value}");
                    Console.WriteLine($"  -> Values mapped (preview): {string.Join(", ", preview)} (total {map.Count})");
                }
            }

            // --- Build sets of available Excel columns ---
            var excelFieldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sheet in excelData.Values)
            {
                foreach (var k in sheet.Fields.Keys) { excelFieldKeys.Add(k); }
            }
            // Counts lookup columns that have a target list id and either a non-empty
            // LookupColumnId or, when LookupColumnId is null, a non-empty InternalName. An
            // empty-string LookupColumnId is not replaced by InternalName, so such a column is not
            // counted.
            var lookupColumnsWithGraphHosts = listColumns
                .Where(c => c.IsLookup && !string.IsNullOrEmpty(c.LookupListId))
                .Select(c => c.LookupColumnId ?? c.InternalName)
                .Count(id => !string.IsNullOrEmpty(id));
            // The count fills both places in the message, so it always reports all such columns as
            // having a host.
            Console.WriteLine(lookupColumnsWithGraphHosts == 0
                ? "Lookup: HostSiteList для lookup-колонок не найден (fallback на запрос по всем сайтам)."
                : $"Lookup: графовый hostSiteUrl есть для {lookupColumnsWithGraphHosts} из {lookupColumnsWithGraphHosts} колонок, остальные — fallback на запрос по всем сайтам.");

            // Stops after all Graph reads, so the total covers column loading, lookup-definition
            // reads, name resolution and map reads, but not the reporting below.
            perfTotal.Stop();
            var autoResolveTime = lookupTargetResolutionTimer.Elapsed;

            // Recorded once per call under the same phase key, whether or not any lookup was
            // resolved; the credit amount is the fixed LookupResolutionCredits.
            _costTracker.RecordPhaseComplete("lookup_resolution", perfTotal.Elapsed);
            _costTracker.RecordCreditAllocation("lookup_resolution", ListImportCostTracker.LookupResolutionCredits);

            // Exceptions from writing or flushing the timing line are swallowed, so reporting
            // cannot fail the call.
            try
            {
                var lines = new List<string>
                {
                    $"LoadListColumnsAndItemsAsync: columns={perfColumns.ElapsedMilliseconds} ms, auto-resolve-targets={autoResolveTime.TotalMilliseconds:N0} ms, TOTAL={perfTotal.ElapsedMilliseconds} ms"
                };
                foreach (var line in lines) { Console.WriteLine(line); }
                Console.Out.Flush();
            }
            catch { }

            return excelData;
        }

        /// <summary>
        /// Marks each lookup column (DataType microsoft.graph.lookupColumn) as such, fills an empty
        /// InternalName with its name and, from Graph's <c>columns/{name}</c> lookup facet, the target
        /// list id (LookupListId), the target column shown (LookupColumnId) and IsLookupMulti. Columns
        /// that already have both are not read again; a definition that cannot be read is logged and
        /// leaves them as they were.
        /// </summary>
        private async Task LoadLookupColumnTargetsAsync(GraphServiceClient graphClient, string siteId, string listId, IEnumerable<ColumnInfo> columns)
        {
            // Matches DataType exactly and case-sensitively; every other column is left untouched,
            // including its IsLookup flag.
            foreach (var column in columns.Where(c => c.DataType == "microsoft.graph.lookupColumn"))
            {
                column.IsLookup = true;
                if (string.IsNullOrEmpty(column.InternalName)) column.InternalName = column.Name;
                // Skips the Graph request only when both target fields are already set. If either
                // one is missing, the column is read again and both fields are overwritten.
                if (!string.IsNullOrEmpty(column.LookupListId) && !string.IsNullOrEmpty(column.LookupColumnId)) continue;
                try
                {
                    // The column is addressed by Name, not InternalName. A response without a
                    // lookup facet sets LookupListId and LookupColumnId to null and IsLookupMulti
                    // to false.
                    var lookup = (await graphClient.Sites[siteId].Lists[listId].Columns[column.Name].GetAsync().ConfigureAwait(false))?.Lookup;
                    column.LookupListId = lookup?.ListId;
                    column.LookupColumnId = lookup?.ColumnName;
                    column.IsLookupMulti = lookup?.AllowMultipleValues == true;
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so an unreadable column keeps its
                    // fields as they were and the loop moves on to the next column.
                    _logger.LogError(ex, "Error processing lookup column {ColumnName}: {ErrorMessage}", column.Name, ex.Message);
                }
            }
        }
    }
}
