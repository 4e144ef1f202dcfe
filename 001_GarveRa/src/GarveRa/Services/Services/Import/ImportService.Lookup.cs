using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Sites.Item.Lists.Item.Columns;
using GarveRa.Services.Helpers;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.Import
{
    public partial class ImportService
    {
        /// <summary>
        /// Walks every lookup column of the target list and fills in LookupListName and per-column
        /// value-to-id maps, mutating the ColumnInfo objects in place. The same excelData
        /// dictionary is always returned, never null, even when no lookup resolved.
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
            // A preloaded column list is copied with ToList so the ColumnInfo entries can be
            // edited without changing the caller's list shape; without it, columns come from
            // Graph.
            var listColumns = preloadedListColumns?.ToList() ?? await _queryService.GetListColumnsAsync(siteId, listId, accessToken);
            perfColumns.Stop();
            // Boolean storage overrides are only fetched when columns were preloaded; the
            // Graph-loaded path is assumed to carry them already.
            if (preloadedListColumns?.Count > 0)
            {
                await TryLoadBooleanStorageOverridesFromGraphAsync(siteId, listId, accessToken, listColumns).ConfigureAwait(false);
            }

            var graphClient = _graphClientFactory.CreateClientWithAccessToken(accessToken);
            // Keyed by column InternalName, case-insensitive, mapping a cell value to the target
            // item id as strings.
            var lookupTargetCache = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var lookupResolutionTimer = Stopwatch.StartNew();
            var lookupResolutionParallelTimer = new Stopwatch();

            // The probe degree is planned once from the row count, before any column is resolved,
            // so every lookup column shares the same parallelism.
            ApplyPlannedDegree(PlanLookupProbeDegreeForItems(excelData.Count));

            foreach (var columnInfo in listColumns)
            {
                if (columnInfo.IsLookup && !string.IsNullOrEmpty(columnInfo.InternalName))
                {
                    // Without a LookupListId the target can only be named from Excel metadata; the
                    // first row that has this column and a non-blank target name wins.
                    if (string.IsNullOrEmpty(columnInfo.LookupListId))
                    {
                        var found = false;
                        foreach (var item in excelData.Values)
                        {
                            if (item.Fields.Keys.Any(k => string.Equals(k, columnInfo.InternalName, StringComparison.OrdinalIgnoreCase)))
                            {
                                var ln = item.LookupTargetListDisplayName;
                                // A row-wide target name takes priority; the per-column name is
                                // used only when the row-wide one is blank.
                                if (string.IsNullOrWhiteSpace(ln) && item.LookupTargetListDisplayNamesByColumn.TryGetValue(columnInfo.InternalName, out var also))
                                {
                                    ln = also;
                                }
                                if (!string.IsNullOrWhiteSpace(ln))
                                {
                                    columnInfo.LookupListName = ln;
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
                        var resolvedTargetSiteId = await _queryService.ResolveLookupTargetSiteIdAsync(siteId, listId, columnInfo.InternalName, accessToken);
                        // An empty result falls back to the import site, so the lookup is searched
                        // on the same site as the list being imported.
                        if (string.IsNullOrEmpty(resolvedTargetSiteId))
                        {
                            Console.WriteLine($"  Не удалось автоматически определить HostSiteList. Будет использован текущий siteId: {siteId}");
                            resolvedTargetSiteId = siteId;
                        }
                        else
                        {
                            Console.WriteLine($"  HostSiteList resolved -> targetSiteId: {resolvedTargetSiteId}");
                        }
                        
                        // A failure while naming the target list is logged and swallowed; the
                        // id-based resolution below still runs with whatever name is set.
                        try
                        {
                            // Используем дешевый PathListName из Excel, если есть, иначе резолвим через Graph API
                            var targetListName = !string.IsNullOrEmpty(columnInfo.LookupListName)
                                ? columnInfo.LookupListName
                                : await _findListService.DefaultFindListByIdAsync(resolvedTargetSiteId, columnInfo.LookupListId, graphClient);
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

                        // AUTO-RESOLVE IDs: If we didn't get a name from Excel (e.g. CSV without pathListName), 
                        // we can still find matching items by comparing their IDs with the Lookup column IDs.
                        if (columnInfo.IsLookupMulti && string.IsNullOrEmpty(columnInfo.LookupListName))
                        {
                            // Used as a case-insensitive set of distinct ids; duplicates across
                            // rows collapse, so "5" in ten rows is probed once.
                            var probeIds = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                            foreach (var dataItem in excelData.Values)
                            {
                                // The cell is matched by trimmed InternalName first and falls back
                                // to the display name, so headers with stray spaces still resolve.
                                var dataFieldKey = dataItem.Fields.Keys.FirstOrDefault(k => string.Equals(k.Trim(), columnInfo.InternalName, StringComparison.OrdinalIgnoreCase))
                                                ?? dataItem.Fields.Keys.FirstOrDefault(k => string.Equals(k.Trim(), columnInfo.DisplayName ?? string.Empty, StringComparison.OrdinalIgnoreCase));

                                if (dataFieldKey == null || !dataItem.Fields.TryGetValue(dataFieldKey, out var val) || val == null) continue;

                                var idsInCell = LookupImportValueParser.ParseLookupIdsFromCell(val);

                                // The null-forgiving operator assumes the parser never returns
                                // null for a non-null cell.
                                foreach (var sid in idsInCell!)
                                {
                                    probeIds.TryAdd(sid, true);
                                }
                            }

                            if (probeIds.Count > 0)
                            {
                                Console.WriteLine($"  →Автоматический поиск списка-источника по IDs: [{string.Join(", ", probeIds.Keys)}]...");
                                var autoProbes = await _queryService.ResolveLookupTargetListByIdMappingAsync(
                                    resolvedTargetSiteId,
                                    probeIds.Keys.ToList(),
                                    graphClient,
                                    CancellationToken.None
                                );

                                // When several lists match the probed ids, only the first returned
                                // candidate is taken as the target.
                                if (autoProbes.Count > 0)
                                {
                                    Console.WriteLine($"  ✅ Автоматически определён целевой список-источник: '{autoProbes.First().DisplayName}'");
                                    columnInfo.LookupListName = autoProbes.First().DisplayName;
                                }
                            }
                        }

                        // This timer accumulates across columns, so its total is the sum of all
                        // target resolutions, not wall time of one.
                        lookupResolutionParallelTimer.Start();
                        try
                        {
                            // Warms the probe cache for the target list before resolving this
                            // column's values against it.
                            await _probeTargetCache.GetOrResolveAsync(graphClient, resolvedTargetSiteId, columnInfo.LookupListId, _ => ValueTask.CompletedTask);

                            // Резолвинг ТОЛЬКО для ТЕКУЩЕЙ колонки — добавляем страницы в probeCache
                            await _queryService.ResolveLookupTargetItemIdsFromProbeCacheAsync(
                                excelData.Values,
                                columnInfo.InternalName,
                                columnInfo.DisplayName ?? string.Empty,
                                resolvedTargetSiteId,
                                columnInfo.LookupListId,
                                columnInfo.LookupListName,
                                graphClient,
                                CancellationToken.None
                            );

                            // Заполнение lookupTargetCache новыми данными
                            if (_probeTargetCache.TryGetCachedListLookupMap(resolvedTargetSiteId, columnInfo.LookupListId, out var probeMap) && probeMap.Count > 0)
                            {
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
                            // Stopped in finally so a thrown resolution does not leave the timer
                            // running into the next column.
                            lookupResolutionParallelTimer.Stop();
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
            foreach (var col in listColumns.Where(c => c.IsLookup))
            {
                var targetListName = string.IsNullOrEmpty(col.LookupListName) ? "(unresolved)" : col.LookupListName!;
                Console.WriteLine($"[Lookup col] SPInternal='{col.InternalName}' SPDisplay='{col.DisplayName}' lookupColId='{col.Id}' targetListId='{col.LookupListId}' targetListName='{targetListName}'");
                // Columns with a null InternalName are looked up under the empty string, which
                // never has an entry.
                if (lookupTargetCache.TryGetValue(col.InternalName ?? string.Empty, out var map) && map != null)
                {
                    var preview = map.Take(5).Select(kv => $"{kv.Key}=>id:{kv.Value}");
                    Console.WriteLine($"  -> Values mapped (preview): {string.Join(", ", preview)} (total {map.Count})");
                }
            }

            // --- Build sets of available Excel columns ---
            var excelFieldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sp in excelData.Values)
            {
                foreach (var k in sp.Fields.Keys) { excelFieldKeys.Add(k); }
            }
            // --- Probe: поиск списка-источника по IDs в lookup-колонках ---
            // Выполняется ТОЛЬКО если lookupTargetCache пуст (не было из loadedCaches)
            if (lookupTargetCache.Count == 0 && _probeTargetCache.SiteHasAnyCachedListLookupMap(siteId))
            {
                Console.WriteLine("  Пропуск auto-resolve на родительском сайте import (уже есть кэш списков лукапов с probe)");
            }

            // --- Probe: поиск списка-источника по IDs в lookup-колонках ---
            // Выполняется ТОЛЬКО если lookupTargetCache пуст (не было из loadedCaches)
            if (lookupTargetCache.Count == 0 && !_probeTargetCache.SiteHasAnyCachedListLookupMap(siteId))
            {
                Console.WriteLine($"=== [AUTO-RESOLVE] Поиск списка-источника по IDs для {listColumns.Count(c => c.IsLookup)} lookup-колонок ===");
            }

            // Counts lookup columns that have a target list id and a non-empty column id or
            // internal name.
            var lookupColumnsWithGraphHosts = listColumns
                .Where(c => c.IsLookup && !string.IsNullOrEmpty(c.LookupListId))
                .Select(c => c.LookupColumnId ?? c.InternalName)
                .OfType<string>()
                .Count(id => !string.IsNullOrEmpty(id));
            // Equals the count above, so the message always reports all such columns as having a
            // host.
            var lookupsWithHostSiteInGraph = lookupColumnsWithGraphHosts;
            Console.WriteLine(lookupsWithHostSiteInGraph == 0
                ? "Lookup: HostSiteList для lookup-колонок не найден (fallback на запрос по всем сайтам)."
                : $"Lookup: графовый hostSiteUrl есть для {lookupsWithHostSiteInGraph} из {lookupColumnsWithGraphHosts} колонок, остальные — fallback на запрос по всем сайтам.");

            perfTotal.Stop();
            var autoResolveTime = lookupResolutionParallelTimer.Elapsed;

            // Phase time is the whole method, including column loading, not only lookup
            // resolution.
            _costTracker.RecordPhaseComplete("lookup_resolution", perfTotal.Elapsed);
            _costTracker.RecordCreditAllocation("lookup_resolution", ListImportCostTracker.LookupResolutionCredits);

            // Timing output is best-effort; any exception while writing it is discarded so the
            // import result is still returned.
            try
            {
                var lines = new List<string>
                {
                    $"LoadListColumnsAndItemsAsync: columns={perfColumns.ElapsedMilliseconds} ms, auto-resolve-targets={autoResolveTime.TotalMilliseconds:N0} ms, TOTAL={perfTotal.ElapsedMilliseconds} ms"
                };
                SharePointLookupDiagnostics.AppendPerfTimingLines(lines);
                foreach (var line in lines) { Console.WriteLine(line); }
                Console.Out.Flush();
            }
            catch { }

            return excelData;
        }
    }
}
