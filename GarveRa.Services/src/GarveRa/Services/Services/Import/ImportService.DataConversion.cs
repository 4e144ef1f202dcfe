/*
 * Prepares parsed workbook data for a SharePoint list import as one part of ImportService. Rows
 * that share a business key are grouped, and the chosen duplicate policy decides which of them are
 * removed in place from each sheet's Items; the removed rows are returned per sheet. Lookup cells
 * are rewritten from display text to source item ids through Microsoft Graph. Each lookup column
 * of the list becomes a hop whose source list is read once and cached on the hop, and passes
 * repeat over a deep copy of the workbook until a pass changes nothing. Other helpers map Excel
 * headers to internal column names, filter fields against an item's current values, convert values
 * for SharePoint, export failures to a semicolon-separated CSV, and page through a site's lists
 * and subsites.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GarveRa.Services.Services.Import;

public partial class ImportService : IImportService
{
    /// <summary>
    /// 表内重复：返回应移除的 mergedSheetKey（与 LoadExcelDataAsync 写入的键一致；全量跳过时多行共结果）。
    /// </summary>
    private HashSet<string> BuildInFileDuplicateRemovalKeySet(
        Dictionary<string, ListColumnsAndItemsResult> excelData,
        BusinessImportOptions importOptions,
        List<ColumnInfo> allColumns,
        List<string> sharepointKeyInternals)
    {
        // Builds the set of row keys to drop from groups of rows that share a business key. Only
        // rows that CollectCompleteBusinessKeyRows returns take part, and a group of one row is
        // never touched. A null options object falls back to a default BusinessImportOptions, so
        // the policy read below is that default's. Keys are compared without case, so they must be
        // built by FormatInFileDuplicateRowKey exactly as ApplyInFileDuplicatePolicyToExcelData
        // builds them when it removes rows.
        if (importOptions == null)
        {
            importOptions = new BusinessImportOptions();
        }

        var removedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dup = importOptions.InFileDuplicateHandling;
        var orderedSources = importOptions.ImportSourceFilePathsOrdered;

        var tuples = CollectCompleteBusinessKeyRows(excelData, importOptions, allColumns, sharepointKeyInternals);
        // Grouping ignores case, so "A-100" and "a-100" form one group. GroupBy keeps the order in
        // which rows arrive, and that order is what "first" means for KeepFirst and for the
        // priority fallback. Example: rows 5, 9 and 14 of one sheet share a key; KeepFirst marks
        // rows 9 and 14, while SkipAll marks all three. A policy value that no branch below
        // handles marks no row.
        foreach (var g in tuples.GroupBy(t => t.BusinessKey, StringComparer.OrdinalIgnoreCase))
        {
            var rows = g.ToList();
            if (rows.Count <= 1)
            {
                continue;
            }

            var keyDisplay = g.Key;
            if (dup == InFileDuplicatePolicy.KeepFirst)
            {
                foreach (var row in rows.Skip(1))
                {
                    removedKeys.Add(FormatInFileDuplicateRowKey(row.SheetKey, row.Item.ExcelRowNumber));
                }
            }
            else if (dup == InFileDuplicatePolicy.SkipAll)
            {
                foreach (var row in rows)
                {
                    removedKeys.Add(FormatInFileDuplicateRowKey(row.SheetKey, row.Item.ExcelRowNumber));
                }
            }
            else if (dup == InFileDuplicatePolicy.KeepByFilePriority)
            {
                // Each row gets a rank from GetFilePriorityRank. The rank is computed from the
                // source path read back from the merged sheet key (through the ordered source
                // list) and from the sheet's tag file name. A lower rank wins, and int.MaxValue
                // means the file is not in the priority list.
                var priorityFiles = importOptions.InFileDuplicatePriorityFilePaths;
                var ranks = new List<int>(rows.Count);
                foreach (var row in rows)
                {
                    ImportSourceMergeUtilities.TryGetSourcePathFromMergedSheetKey(
                        row.SheetKey,
                        orderedSources,
                        out var srcPath);
                    var tag = GetMergedSheetTagFileName(row.SheetKey);
                    ranks.Add(GetFilePriorityRank(srcPath, tag, priorityFiles));
                }

                // When none of the rows' files appear in the priority list, every rank is
                // int.MaxValue. The group then falls back to keeping the first row, as KeepFirst
                // does.
                if (ranks.TrueForAll(r => r == int.MaxValue))
                {
                    foreach (var row in rows.Skip(1))
                    {
                        removedKeys.Add(FormatInFileDuplicateRowKey(row.SheetKey, row.Item.ExcelRowNumber));
                    }

                    continue;
                }

                // Ties go to the earliest row, because FindIndex returns the first index holding
                // the lowest rank. Example: ranks [2, 0, 0] keep the second row and mark the first
                // and third.
                var bestRank = ranks.Min();
                var pick = ranks.FindIndex(r => r == bestRank);
                for (int i = 0; i < rows.Count; i++)
                {
                    if (i != pick)
                    {
                        removedKeys.Add(FormatInFileDuplicateRowKey(rows[i].SheetKey, rows[i].Item.ExcelRowNumber));
                    }
                }
            }
            else if (dup == InFileDuplicatePolicy.Manual)
            {
                // Manual decisions are looked up by the group's business key as GroupBy yields it,
                // which is the first row's spelling. If there is no decision table, or no entry
                // for this key, every row of the group is dropped.
                var decisions = importOptions.InFileDuplicateManualDecisions;
                if (decisions == null || !decisions.TryGetValue(keyDisplay, out var dec))
                {
                    foreach (var row in rows)
                    {
                        removedKeys.Add(FormatInFileDuplicateRowKey(row.SheetKey, row.Item.ExcelRowNumber));
                    }

                    continue;
                }

                if (dec.Resolution == InFileDuplicateManualResolution.SkipGroup)
                {
                    foreach (var row in rows)
                    {
                        removedKeys.Add(FormatInFileDuplicateRowKey(row.SheetKey, row.Item.ExcelRowNumber));
                    }

                    continue;
                }

                // The row to keep is named by its formatted row key and compared without case. A
                // null KeepRowKey becomes empty text and so matches no row. If the named row is
                // not in this group, the whole group is dropped instead of picking one.
                var keep = dec.KeepRowKey ?? string.Empty;
                var foundKeep = false;
                foreach (var row in rows)
                {
                    var k = FormatInFileDuplicateRowKey(row.SheetKey, row.Item.ExcelRowNumber);
                    if (string.Equals(k, keep, StringComparison.OrdinalIgnoreCase))
                    {
                        foundKeep = true;
                        break;
                    }
                }

                if (!foundKeep)
                {
                    foreach (var row in rows)
                    {
                        removedKeys.Add(FormatInFileDuplicateRowKey(row.SheetKey, row.Item.ExcelRowNumber));
                    }

                    continue;
                }

                // Only the named row survives and every other row of the group is marked. Example:
                // with three rows and KeepRowKey naming the second, the first and third are
                // marked.
                foreach (var row in rows)
                {
                    var k = FormatInFileDuplicateRowKey(row.SheetKey, row.Item.ExcelRowNumber);
                    if (!string.Equals(k, keep, StringComparison.OrdinalIgnoreCase))
                    {
                        removedKeys.Add(k);
                    }
                }
            }
        }

        return removedKeys;
    }

    /// <summary>
    /// 从 Excel 工作簿数据中移除对应工作表（Items）中的行；以 <see cref="LoadExcelDataAsync"/> 写入的 <c>mergedSheetKey</c> 为准，避免孪生工作表同名键误删。
    /// </summary>
    private Dictionary<string, List<ItemInfo>> ApplyInFileDuplicatePolicyToExcelData(
        Dictionary<string, ListColumnsAndItemsResult> excelData,
        BusinessImportOptions importOptions,
        List<ColumnInfo> allColumns,
        List<string> sharepointKeyInternals)
    {
        // Removes the marked rows from each sheet's Items in place, so the caller's excelData
        // changes. It returns the removed ItemInfo objects grouped by sheet key for reporting, and
        // sheets with no removed rows get no entry in the result.
        if (importOptions == null)
        {
            importOptions = new BusinessImportOptions();
        }

        // An empty set means there are no duplicates to act on: excelData is left as it was and an
        // empty dictionary is returned.
        var removalKeys = BuildInFileDuplicateRemovalKeySet(excelData, importOptions, allColumns, sharepointKeyInternals);
        if (removalKeys.Count == 0)
        {
            return new Dictionary<string, List<ItemInfo>>(StringComparer.OrdinalIgnoreCase);
        }

        var removedDetailsBySheet = new Dictionary<string, List<ItemInfo>>(StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in excelData)
        {
            var sheetKey = kvp.Key;
            var items = kvp.Value.Items;
            // Row keys include the sheet key, so the same Excel row number in two sheets is
            // matched separately. The removed items are collected before RemoveAll, so the
            // returned lists hold the same objects that were taken out.
            var removedInSheet = items
                .Where(item => removalKeys.Contains(FormatInFileDuplicateRowKey(sheetKey, item.ExcelRowNumber)))
                .ToList();
            if (removedInSheet.Count == 0)
            {
                continue;
            }

            removedDetailsBySheet[sheetKey] = removedInSheet;
            items.RemoveAll(item => removalKeys.Contains(FormatInFileDuplicateRowKey(sheetKey, item.ExcelRowNumber)));
        }

        return removedDetailsBySheet;
    }

    /// <summary>
    /// 将工作簿中出现的内部列名解析为预览用的 Excel 表头/键名（用于在 FailedItems 中保留「被排除行」的字段）。
    /// </summary>
    private static List<string> ResolveExcelFieldKeysForBusinessKeys(
        ListColumnsAndItemsResult sheetData,
        List<string> sharepointInternalNames)
    {
        // Produces one entry per input name, in the same order, so positions stay aligned with the
        // business key list. A blank name yields an empty-string placeholder.
        var outList = new List<string>();
        foreach (var s in sharepointInternalNames)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                outList.Add(string.Empty);
                continue;
            }

            // Matching drops spaces and ignores case on both sides, and compares against the
            // column Name. Example: input "Line Length" matches a sheet column named "LineLength",
            // and "LineLength" is returned. With no match, the input name itself is kept.
            var norm = s.Replace(" ", "").ToLowerInvariant();
            var c = sheetData.Columns.FirstOrDefault(
                        col => col.Name.Replace(" ", "").ToLowerInvariant() == norm);
            outList.Add(c?.Name ?? s);
        }

        return outList;
    }

    private static Dictionary<string, string> BuildInFileDuplicateRawFields(
        Dictionary<string, object> sourceFields,
        int maxValueLength = 120)
    {
        // Turns a row's fields into display text for reporting. Each value becomes its ToString,
        // and null gives empty text. Fields with a null or empty key are skipped, and a null
        // source gives an empty dictionary.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (sourceFields == null)
        {
            return d;
        }
        foreach (var f in sourceFields)
        {
            if (string.IsNullOrEmpty(f.Key))
            {
                continue;
            }
            var v = f.Value?.ToString() ?? string.Empty;
            // Example with the default limit of 120: a 200-character value is cut to its first 120
            // characters plus "…", 121 characters in all. Keys that differ only in case collapse
            // into one entry, and the later field wins.
            if (v.Length > maxValueLength)
            {
                v = v.Substring(0, maxValueLength) + "…";
            }
            d[f.Key] = v;
        }
        return d;
    }

    /// <summary>
    /// 深拷贝工作簿数据，用于与处理前 Excel 对照查找合并去掉的行（名称与下载报表中的「Excel 来源」一致）。
    /// </summary>
    private static Dictionary<string, ListColumnsAndItemsResult> CloneExcelWorkbookData(
        Dictionary<string, ListColumnsAndItemsResult> source)
    {
        // Copies sheets, columns and items into new objects, so rows can be rewritten or removed
        // without touching the source workbook. Only the ColumnInfo properties listed below are
        // carried over. Each item's Fields is a new dictionary that holds the same value objects
        // and uses Dictionary's default key comparer, which is case-sensitive for strings.
        var clone = new Dictionary<string, ListColumnsAndItemsResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in source)
        {
            var sh = pair.Value;
            var c = new ListColumnsAndItemsResult
            {
                SiteId = sh.SiteId,
                ListId = sh.ListId,
                ListName = sh.ListName
            };
            foreach (var col in sh.Columns)
            {
                c.Columns.Add(new ColumnInfo
                {
                    Name = col.Name,
                    DisplayName = col.DisplayName,
                    Type = col.Type,
                    DataType = col.DataType,
                    Required = col.Required,
                    ReadOnly = col.ReadOnly,
                    Id = col.Id,
                    IsRequired = col.IsRequired,
                    Description = col.Description,
                    DefaultValue = col.DefaultValue,
                    CanBeDeleted = col.CanBeDeleted,
                    IsSystemColumn = col.IsSystemColumn
                });
            }
            foreach (var item in sh.Items)
            {
                c.Items.Add(new ItemInfo
                {
                    Id = item.Id,
                    ExcelRowNumber = item.ExcelRowNumber,
                    Title = item.Title,
                    Fields = new Dictionary<string, object>(item.Fields)
                });
            }
            clone[pair.Key] = c;
        }
        return clone;
    }

    /// <summary>
    /// 使用Lookup列中的字符值替换LookupId（根据字符值查找对应的Id）
    /// </summary>
    /// <param name="excelData">Excel 数据</param>
    /// <param name="accessToken">自定义 Graph 访问令牌</param>
    /// <param name="siteId">SharePoint 站点 ID</param>
    /// <param name="listId">SharePoint 列表 ID</param>
    /// <param name="preloadedListColumns">与预览侧一致的 listColumns（可选）；主界面常传入 listColumnsPreload 克隆，避免再调 GetColumnsAsync。</param>
    public async Task<Dictionary<string, ListColumnsAndItemsResult>> UpdateLookupStringValuesToLookupIdsAsync(
        Dictionary<string, ListColumnsAndItemsResult> excelData,
        string accessToken,
        string siteId,
        string listId,
        bool assumeAccessTokenAlreadyValidated = false,
        IReadOnlyList<ColumnInfo>? preloadedListColumns = null,
        Action<LookupResolutionProgress>? lookupProgress = null)
    {
        // A null or empty workbook is returned at once, with no Graph call; null becomes a new
        // empty dictionary.
        if (excelData == null || excelData.Count == 0)
            return excelData ?? new Dictionary<string, ListColumnsAndItemsResult>();

        // The preloaded columns are copied into a List so ResolveLookupMetadataForWorkbookAsync
        // can clone them. An empty preload behaves like none, and the columns are then read from
        // Graph.
        var localPreloadedColumns =
            preloadedListColumns != null ? preloadedListColumns.ToList() : null;

        // Work is done on a deep copy so the caller's workbook keeps its original text values.
        // BuildLookupConversionMapAsync reads the texts still to resolve from currentExcelData,
        // which is the caller's excelData until a hop has converted the copy.
        var result = CloneExcelWorkbookData(excelData);
        // The client comes from the factory under MicrosoftGraphClientName. Its default
        // Authorization header carries the caller's token, which every Graph call below reuses,
        // including the columns read that takes the token back out of this header.
        var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        var (listColumns, lookupInfos, referencedTargets, fieldRequiredLookupHosts) = await ResolveLookupMetadataForWorkbookAsync(
            httpClient,
            excelData,
            siteId,
            listId,
            localPreloadedColumns).ConfigureAwait(false);

        // With no hops, no referenced columns and no FieldRequiredLookup hosts there is nothing to
        // convert, and the unchanged copy is returned.
        var hasLookups = lookupInfos.Count > 0 || referencedTargets.Count > 0 || fieldRequiredLookupHosts.Count > 0;

        if (!hasLookups)
        {
            _logger.LogInformation("未找到 Lookup 列，跳过 Lookup 值替换");
            return result;
        }

        _logger.LogInformation(
            "将使用ID而不是字符值: {Hops} 跳 Lookup；被其他 Lookup 指向的列 {RefN} 个；FieldRequiredLookup 宿主 {Fr} 个",
            lookupInfos.Count, referencedTargets.Count, fieldRequiredLookupHosts.Count);
        // Debug logging is limited to the first 15 hops and the first 5 referenced columns.
        foreach (var info in lookupInfos.Take(15))
        {
            var display = info.HostColumn.DisplayName ?? info.HostColumn.Name;
            _logger.LogDebug("Lookup hop: {Display} -> {Target} ({Kind})", display, info.LookupListId, info.LookupListKind);
        }
        foreach (var kv in referencedTargets.Take(5))
        {
            _logger.LogDebug("Referenced {Display} keys: {Keys}", kv.Value.Cell.DisplayName ?? kv.Value.Cell.InternalName,
                string.Join(", ", kv.Value.Index.Keys.Take(5)));
        }

        // conversionMap is keyed by each hop's index in lookupInfos, which equals the hop's
        // Position - 1, and it only ever holds maps with entries. currentExcelData starts as the
        // caller's workbook and switches to the copy once a hop writes to it, because
        // ConvertLookupValuesToIds returns the workbook it was given.
        var conversionMap = new Dictionary<int, Dictionary<string, string>>();
        var currentExcelData = excelData;
        // The pass limit is the hop count (at least 1) plus 10. Example: 3 hops allow at most 13
        // passes; the loop usually ends sooner, as soon as a pass changes nothing.
        var maxChainSteps = Math.Max(1, lookupInfos.Count) + 10;
        for (var step = 0; step < maxChainSteps; step++)
        {
            var anyTranslatedThisStep = false;
            for (var i = 0; i < lookupInfos.Count; i++)
            {
                var lookupInfo = lookupInfos[i];
                var hasPriorMapping = conversionMap.ContainsKey(i);
                // Equals here compares references. A hop that already has a map is skipped only
                // while currentExcelData is still the caller's workbook. Once the copy is in use,
                // later passes ask again about texts the copy still holds; because the hop caches
                // its source values, that second ask makes no Graph read.
                if (hasPriorMapping && Equals(currentExcelData, excelData))
                {
                    continue;
                }

                // On the first pass this reads texts from the caller's workbook, while
                // ConvertLookupValuesToIds below writes the ids into the copy. The two workbooks
                // hold the same texts until that first write.
                var map = await BuildLookupConversionMapAsync(
                    httpClient,
                    lookupInfo,
                    currentExcelData,
                    "Excel Import",
                    lookupProgress: lookupProgress).ConfigureAwait(false);
                // A map with entries is stored for this hop, replacing any earlier one. An empty
                // map is never stored.
                var mayTakeNewMap = conversionMap.Count == 0 || !conversionMap.TryGetValue(i, out var priorMap) || priorMap.Count != 0;
                if (map.Count > 0 && mayTakeNewMap)
                {
                    conversionMap[i] = map;
                    var lookupFieldName = (lookupInfo.HostColumn.DisplayName ?? lookupInfo.HostColumn.Name)
                        .Replace(" ", "")
                        .ToLowerInvariant();
                    var hostType = ColumnTypeUnified.HostTypeFromLegacyFormat(lookupInfo.HostColumn.Type);
                    _logger.LogInformation(
                        hostType == ProvisionColumnType.FieldRequiredLookup
                            ? "准备转换: 字段列表查找（链路 {Pos}/{Len}）{FieldName} 元素/单值"
                            : "准备转换: {Kind}（链路 {Pos}/{Len}）{FieldName} 名称转ID",
                        i + 1,
                        lookupInfos.Count,
                        lookupInfo.LookupListKind == LookupListKind.GenericList ? "Lookup" : "LookupSharePoint",
                        lookupFieldName);

                    // The ids are written into result, the copy, and currentExcelData points at
                    // that copy from here on.
                    currentExcelData = ConvertLookupValuesToIds(result, lookupInfo, map);
                    anyTranslatedThisStep = true;
                }
                else
                {
                    // A hop that finds nothing on a later pass, after an earlier success, is not
                    // logged again; only a hop that never had a map is warned about.
                    if (!hasPriorMapping)
                    {
                        _logger.LogWarning("第 {Pos}/{TotalHops} 跳（{FieldName}）没有可用的转换映射，跳过", i + 1, lookupInfos.Count, lookupInfo.HostColumn.DisplayName ?? lookupInfo.HostColumn.Name);
                    }
                }
            }

            // Until some hop has a map, currentExcelData goes back to the caller's workbook. So if
            // no hop ever yields a map, the caller's own excelData is returned, not the copy. Once
            // maps exist, referenced columns are rewritten; ResolveLookupMetadataForWorkbookAsync
            // returns no referenced columns, so that call leaves the data as it is.
            currentExcelData = conversionMap.Count == 0
                ? excelData
                : ConvertReferencedColumnNamesToIds(currentExcelData, referencedTargets, conversionMap);

            // FieldRequiredLookup host cells are rewritten with their hop's map after the plain
            // hop writes of this pass.
            var fieldLookupAnyTranslated = ConvertFieldRequiredLookupValuesToIds(
                currentExcelData, referencedTargets, fieldRequiredLookupHosts, conversionMap);

            // The loop stops on the first pass where no hop stored a map and no
            // FieldRequiredLookup cell changed.
            if (!anyTranslatedThisStep && !fieldLookupAnyTranslated)
            {
                break;
            }
        }

        return currentExcelData;
    }

    /// <summary>Host column types told apart by the lookup conversion.</summary>
    private enum ProvisionColumnType { Other, Lookup, FieldRequiredLookup }

    /// <summary>Template of a lookup's source list: a generic list or any other list template.</summary>
    private enum LookupListKind { GenericList, Other }

    /// <summary>Reads a column's type text (Graph's <c>type</c> as ColumnInfo.Type holds it) as a host type.</summary>
    private static class ColumnTypeUnified
    {
        /// <summary>
        /// Parsing ignores case, so "lookup" gives Lookup and "fieldRequiredLookup" gives
        /// FieldRequiredLookup. Null, empty or any other text gives Other.
        /// </summary>
        public static ProvisionColumnType HostTypeFromLegacyFormat(string? type) =>
            Enum.TryParse<ProvisionColumnType>(type, ignoreCase: true, out var t) ? t : ProvisionColumnType.Other;
    }

    /// <summary>
    /// One hop: a lookup column of the import list and the source list and column its texts name.
    /// Position is 1-based among Total hops; SourceValueIds holds the source list's value-to-id
    /// map once it has been read, so later passes do not read the list again.
    /// </summary>
    private sealed record LookupHop(
        ColumnInfo HostColumn, string SiteId, string LookupListId, string LookupColumnName,
        LookupListKind LookupListKind, int Position, int Total)
    {
        /// <summary>
        /// Null until the source list is read. BuildLookupConversionMapAsync sets it once and
        /// reuses it on every later pass within the same call.
        /// </summary>
        public Dictionary<string, string>? SourceValueIds { get; set; }
    }

    /// <summary>
    /// Loads the list's columns (preloaded ones are cloned) and reads each non-system lookup
    /// column that a sheet header names from Graph (LoadLookupColumnTargetsAsync: lookup.listId,
    /// lookup.columnName) plus its source list's template. A column whose target cannot be read
    /// is logged and left out. Graph describes direct lookups only, so no workbook column is
    /// referenced by hop index and no host reads as FieldRequiredLookup unless its type text says so.
    /// </summary>
    private async Task<(List<ColumnInfo> ListColumns, List<LookupHop> LookupInfos,
        Dictionary<string, (ColumnInfo Cell, Dictionary<int, LookupHop> Index)> ReferencedTargets,
        List<LookupHop> FieldRequiredLookupHosts)> ResolveLookupMetadataForWorkbookAsync(
        HttpClient httpClient,
        Dictionary<string, ListColumnsAndItemsResult> excelData,
        string siteId,
        string listId,
        List<ColumnInfo>? preloadedListColumns)
    {
        // The bearer token set on httpClient is the caller's access token.
        var listColumns = preloadedListColumns is { Count: > 0 }
            ? CloneColumnInfos(preloadedListColumns)
            : await GetListColumnsAsync(httpClient.DefaultRequestHeaders.Authorization?.Parameter ?? string.Empty, siteId, listId, true).ConfigureAwait(false);
        // Headers are the field keys of every item in every sheet, compared without case. A column
        // counts only if some row carries it as a field key.
        var headers = excelData.Values.SelectMany(s => s.Items).SelectMany(i => i.Fields.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A host column must be a Graph lookup column, must not be a system column, and must be
        // named by at least one such header through IsLookupColumnHeader.
        var hostColumns = listColumns
            .Where(c => c.DataType == "microsoft.graph.lookupColumn" && !c.IsSystemColumn && headers.Any(h => IsLookupColumnHeader(c, h)))
            .ToList();

        var graphClient = new GraphServiceClient(httpClient);
        // After this call, host columns are expected to carry LookupListId and LookupColumnId. A
        // column where either is still null is skipped below with a warning.
        await LoadLookupColumnTargetsAsync(graphClient, siteId, listId, hostColumns).ConfigureAwait(false);
        var hops = new List<LookupHop>();
        foreach (var column in hostColumns)
        {
            if (column.LookupListId == null || column.LookupColumnId == null)
            {
                _logger.LogWarning("Lookup column {ColumnName} has missing lookup configuration (ListId or ColumnName is null)", column.Name);
                continue;
            }

            try
            {
                // The source list is read only to tell whether it is a generic list. A failure
                // here drops just this column, and the remaining columns go on.
                var sourceList = await graphClient.Sites[siteId].Lists[column.LookupListId].GetAsync().ConfigureAwait(false);
                var kind = sourceList != null && IsGenericList(sourceList) ? LookupListKind.GenericList : LookupListKind.Other;
                // Position is the count of hops already added plus one, so skipped columns leave
                // no gaps. Example: with three host columns and the second failing, the hops get
                // positions 1 and 2. Total starts at 0 and is filled in once all hops are known.
                hops.Add(new LookupHop(column, siteId, column.LookupListId, column.LookupColumnId, kind, hops.Count + 1, 0));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing lookup column {ColumnName}: {ErrorMessage}", column.Name, ex.Message);
            }
        }

        var total = hops.Count;
        // Each hop is replaced by a copy with Total set. ConvertAll keeps the list order, which
        // keeps each hop's Position - 1 equal to its list index.
        hops = hops.ConvertAll(h => h with { Total = total });
        // FieldRequiredLookup hosts are taken from the same hop objects, so they share positions
        // and cached source values with lookupInfos.
        var fieldRequiredLookupHosts = hops
            .Where(h => ColumnTypeUnified.HostTypeFromLegacyFormat(h.HostColumn.Type) == ProvisionColumnType.FieldRequiredLookup)
            .ToList();
        // Referenced columns are returned as an empty dictionary on every call.
        return (listColumns, hops, new Dictionary<string, (ColumnInfo, Dictionary<int, LookupHop>)>(), fieldRequiredLookupHosts);
    }

    /// <summary>
    /// Maps the texts of the hop's host column that do not already read as item ids to source
    /// item ids, through the source list map of <see cref="ReadLookupSourceValueMapAsync"/>. Empty
    /// when no such text is left or none is found, without reading the source list in the first case.
    /// </summary>
    private async Task<Dictionary<string, string>> BuildLookupConversionMapAsync(
        HttpClient httpClient,
        LookupHop hop,
        Dictionary<string, ListColumnsAndItemsResult> data,
        string source,
        Action<LookupResolutionProgress>? lookupProgress = null)
    {
        // Pending texts are the trimmed, non-blank values under headers naming the host column
        // that do not already resolve to an id with an empty map. They are gathered across all
        // sheets without case. Example: if neither "Oslo" nor " oslo " reads as an id, both give
        // one pending entry, "Oslo".
        var pending = data.Values.SelectMany(s => s.Items).SelectMany(i => i.Fields)
            .Where(f => IsLookupColumnHeader(hop.HostColumn, f.Key) && !string.IsNullOrWhiteSpace(f.Value?.ToString())
                        && !TryResolveLookupFieldValueToId(f.Value, System.Collections.Immutable.ImmutableDictionary<string, string>.Empty, out _))
            .Select(f => f.Value.ToString()!.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With nothing pending, an empty map is returned before any Graph read or progress report.
        if (pending.Count == 0)
            return new Dictionary<string, string>();

        _logger.LogDebug("{Source}: {Count} distinct lookup texts to resolve for {ColumnName}", source, pending.Count, hop.HostColumn.Name);
        // Progress fires once per hop, as its source list is read.
        if (hop.SourceValueIds == null)
        {
            lookupProgress?.Invoke(new LookupResolutionProgress(hop.Position, hop.Total, hop.HostColumn.Name));
            hop.SourceValueIds = await ReadLookupSourceValueMapAsync(
                new GraphServiceClient(httpClient), hop.SiteId, hop.LookupListId, hop.LookupColumnName, hop.HostColumn).ConfigureAwait(false);
        }

        // Only pending source values are kept. The result ignores case and keeps the source map's
        // key spelling, and a text with no match in the source list is simply absent.
        return hop.SourceValueIds.Where(kv => pending.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Writes the hop's map into the workbook's host-column cells and returns that workbook.</summary>
    private static Dictionary<string, ListColumnsAndItemsResult> ConvertLookupValuesToIds(
        Dictionary<string, ListColumnsAndItemsResult> data, LookupHop hop, IReadOnlyDictionary<string, string> map)
    {
        // The workbook is changed in place and the same reference is returned;
        // UpdateLookupStringValuesToLookupIdsAsync relies on this to move currentExcelData onto
        // its copy.
        RewriteLookupCells(data, hop.HostColumn, map);
        return data;
    }

    /// <summary>Rewrites each referenced column's cells with the maps of the hops that reference it.</summary>
    private static Dictionary<string, ListColumnsAndItemsResult> ConvertReferencedColumnNamesToIds(
        Dictionary<string, ListColumnsAndItemsResult> data,
        Dictionary<string, (ColumnInfo Cell, Dictionary<int, LookupHop> Index)> referencedTargets,
        Dictionary<int, Dictionary<string, string>> conversionMap)
    {
        // Only hops that already have a map in conversionMap are applied. With an empty
        // referencedTargets nothing is rewritten, and the data comes back unchanged.
        foreach (var (cell, index) in referencedTargets.Values)
            foreach (var hopIndex in index.Keys.Where(conversionMap.ContainsKey))
                RewriteLookupCells(data, cell, conversionMap[hopIndex]);
        return data;
    }

    /// <summary>Rewrites FieldRequiredLookup host cells with their hop maps; true when any cell changed.</summary>
    private static bool ConvertFieldRequiredLookupValuesToIds(
        Dictionary<string, ListColumnsAndItemsResult> data,
        Dictionary<string, (ColumnInfo Cell, Dictionary<int, LookupHop> Index)> referencedTargets,
        List<LookupHop> fieldRequiredLookupHosts,
        Dictionary<int, Dictionary<string, string>> conversionMap) =>
        fieldRequiredLookupHosts
            .Where(h => conversionMap.ContainsKey(h.Position - 1))
            .Sum(h => RewriteLookupCells(data, h.HostColumn, conversionMap[h.Position - 1])) > 0;

    /// <summary>
    /// Sets every cell under a header naming the column to the id its value resolves to (see
    /// TryResolveLookupFieldValueToId); unresolved cells keep their text. Returns the cells changed.
    /// </summary>
    private static int RewriteLookupCells(
        Dictionary<string, ListColumnsAndItemsResult> data, ColumnInfo column, IReadOnlyDictionary<string, string> map)
    {
        // Walks every item of every sheet. The matching keys are copied to a list first, so cells
        // can be assigned while walking them. A cell is set only when
        // TryResolveLookupFieldValueToId resolves it and the id differs from the current value, so
        // the count holds only real changes.
        var changed = 0;
        foreach (var item in data.Values.SelectMany(s => s.Items))
            foreach (var key in item.Fields.Keys.Where(k => IsLookupColumnHeader(column, k)).ToList())
                if (TryResolveLookupFieldValueToId(item.Fields[key], map, out var id) && !Equals(item.Fields[key], id))
                {
                    item.Fields[key] = id;
                    changed++;
                }
        return changed;
    }

    /// <summary>
    /// 导出失败项到 CSV（合并后的失败列表，便于用户不关心 Sheet）
    /// </summary>
    public string ExportFailedItemsToCsv(ImportResult importResult, string originalExcelPath)
    {
        try
        {
            // The timestamp uses local time in yyyyMMdd_HHmmss form. Two exports from the same
            // source within the same second share a file name, and the later one overwrites the
            // earlier.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(originalExcelPath);
            var csvFileName = $"{fileNameWithoutExtension}_failed_items_{timestamp}.csv";
            // The CSV is written next to the Excel file, or in the current directory when
            // GetDirectoryName gives null. Example: "Orders.xlsx" gives
            // "Orders_failed_items_<timestamp>.csv".
            var csvFilePath = Path.Combine(Path.GetDirectoryName(originalExcelPath) ?? Directory.GetCurrentDirectory(), csvFileName);

            // Disposal at the end of the try block flushes and closes the file before the path is
            // returned.
            using var writer = new StreamWriter(csvFilePath);
            
            // Fields are separated by semicolons, not commas.
            writer.WriteLine("SheetName;RowNumber;ErrorMessage;StatusCode;FailureTime;ItemData");

            foreach (var failedItem in importResult.AllFailedItems)
            {
                // Each item's data fills one field of key=value pairs joined by " | ", with a null
                // value written as "null".
                var itemDataString = string.Join(" | ",
                    failedItem.ItemData.Select(kvp => $"{kvp.Key}={kvp.Value?.ToString() ?? "null"}"));

                // Quotes are doubled first, so any value that held a quote is also wrapped in
                // quotes by the check below. A value with a semicolon or a line feed is wrapped
                // too.
                itemDataString = itemDataString.Replace("\"", "\"\"");
                if (itemDataString.Contains(";") || itemDataString.Contains("\"") || itemDataString.Contains("\n"))
                {
                    itemDataString = $"\"{itemDataString}\"";
                }

                // The error message is always quoted, with its quotes doubled; a null message
                // gives an empty quoted field.
                var errorMessage = failedItem.ErrorMessage?.Replace("\"", "\"\"");
                writer.WriteLine($"{failedItem.SheetName};{failedItem.RowNumber};\"{errorMessage}\";{failedItem.StatusCode};{failedItem.FailureTime:yyyy-MM-dd HH:mm:ss};{itemDataString}");
            }

            return csvFilePath;
        }
        catch (Exception ex)
        {
            // Any failure, including one while opening or writing the file, surfaces as
            // InvalidOperationException with the original exception as its inner exception.
            throw new InvalidOperationException($"Error exporting failed items: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 将C#值转换为SharePoint期望的格式
    /// </summary>
    private static object? ConvertValueForSharePoint(object? value)
    {
        // Maps a value to what is sent to SharePoint. Null, strings, int, double and bool pass
        // through unchanged, the two date types become text, and anything else becomes its
        // ToString.
        if (value == null)
            return null;

        // Neither date branch converts to UTC. "T" and "Z" in the format are literal text, so the
        // value's own clock fields are printed followed by Z, and a DateTimeOffset's offset is not
        // written. Other types, such as long, decimal or float, go through ToString with the
        // current culture.
        if (value is string stringValue)
        {
            // 字符串保留原值
            return stringValue;
        }
        else if (value is int intValue)
        {
            // 整数直接返回
            return intValue;
        }
        else if (value is double doubleValue)
        {
            // 浮点数直接返回
            return doubleValue;
        }
        else if (value is bool boolValue)
        {
            // 布尔值直接返回
            return boolValue;
        }
        else if (value is DateTime dateTimeValue)
        {
            // 日期时间转换为ISO 8601格式字符串
            return dateTimeValue.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (value is DateTimeOffset dateTimeOffsetValue)
        {
            // DateTimeOffset转换为ISO 8601格式字符串
            return dateTimeOffsetValue.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            // 其他类型尝试转换为字符串
            return value.ToString();
        }
    }

    /// <summary>
    /// 处理条目字段，将DisplayName转换为InternalName，并处理特殊值
    /// </summary>
    private ItemInfo ProcessItemFields(ItemInfo item, List<ColumnInfo> allColumns, BusinessImportOptions importOptions)
    {
        // Builds a new field set keyed by the internal column names from
        // GetColumnNameByDisplayName. A field whose key maps to no column is dropped, and when two
        // keys map to the same column the later one wins. Strings go through
        // DataProcessingUtility.ProcessStringValue with the import options; other values are kept
        // as they are.
        var newFields = new Dictionary<string, object?>();

        foreach (var field in item.Fields)
        {
            var columnName = GetColumnNameByDisplayName(allColumns, field.Key);

            if (field.Value is string originalStringValue)
            {
                if (columnName != null)
                {
                    newFields[columnName] = DataProcessingUtility.ProcessStringValue(originalStringValue, importOptions);
                }
            }
            else
            {
                if (columnName != null)
                {
                    newFields[columnName] = field.Value;
                }
            }
        }

        // The new item keeps Id and ExcelRowNumber; Title is not set on it.
        return new ItemInfo
        {
            Id = item.Id,
            Fields = newFields!,
            ExcelRowNumber = item.ExcelRowNumber
        };
    }

    /// <summary>
    /// 根据导入选项过滤字段，决定哪些字段需要更新
    /// </summary>
    private ItemInfo FilterFieldsForUpdate(ItemInfo excelItem, ItemInfo sharePointItem, BusinessImportOptions importOptions)
    {
        // Starts from an item with the Excel item's Id, Title and row number, then adds only the
        // fields that pass the options.
        var filteredItem = new ItemInfo
        {
            Id = excelItem.Id,
            Title = excelItem.Title,
            ExcelRowNumber = excelItem.ExcelRowNumber
        };

        // With no options, every Excel field is copied and nothing is compared with SharePoint.
        if (importOptions == null)
        {
            filteredItem.Fields = new Dictionary<string, object?>(excelItem.Fields);
            return filteredItem;
        }

        foreach (var field in excelItem.Fields)
        {
            var fieldName = field.Key;
            var excelValue = field.Value;

            // A field missing from the SharePoint item counts as empty there, because TryGetValue
            // leaves sharePointValue null.
            bool sharePointHasValue = sharePointItem.Fields.TryGetValue(fieldName, out var sharePointValue);
            bool sharePointIsEmpty = IsValueEmpty(sharePointValue);
            bool excelIsEmpty = IsValueEmpty(excelValue);

            bool shouldUpdate = true;

            // Example: with ReplaceExistingValues off, SharePoint "A" and Excel "B" leave the
            // field out, while a blank SharePoint value and Excel "B" write "B". With
            // OnlyReplaceIfNotEmpty on, an empty Excel cell is never written, so it cannot clear a
            // SharePoint value.
            if (!importOptions.ReplaceExistingValues)
            {
                if (sharePointHasValue && !sharePointIsEmpty)
                {
                    shouldUpdate = false;
                }
            }

            if (shouldUpdate && importOptions.OnlyReplaceIfNotEmpty)
            {
                if (excelIsEmpty)
                {
                    shouldUpdate = false;
                }
            }

            if (shouldUpdate)
            {
                filteredItem.Fields[fieldName] = excelValue;
            }
        }

        return filteredItem;
    }

    /// <summary>
    /// 检查值是否为空
    /// </summary>
    private bool IsValueEmpty(object? value)
    {
        // Only null and empty or whitespace strings count as empty; 0, false and any other
        // non-string value count as present.
        if (value == null)
            return true;

        if (value is string stringValue)
            return string.IsNullOrWhiteSpace(stringValue);

        return false;
    }

    /// <summary>
    /// 通过DisplayName查找对应的内部列名
    /// 支持匹配模式：
    /// 1. SharePoint 内部列名（如 "TestSingleLine"）
    /// 2. Lookup 列的内部名 + "LookupId"（如 "VersionsChangeLookupId"）
    /// 3. 规范化显示名称（如 "Linelength" -> "Line length"）
    /// </summary>
    public string? GetColumnNameByDisplayName(List<ColumnInfo> columns, string displayName)
    {
        // Tries three matches in order and returns the first hit: the internal Name ignoring case,
        // then a "LookupId"-suffixed name whose base is a lookup column, then the DisplayName with
        // spaces removed and case ignored. Null or empty columns, or a blank name, return null.
        if (columns == null || !columns.Any())
            return null;

        if (string.IsNullOrWhiteSpace(displayName))
            return null;

        // 尝试直接匹配内部列名 Name（如 "TestSingleLine" 或 "CalculatedValue"）
        var nameMatch = columns.FirstOrDefault(c => 
            string.Equals(c.Name, displayName, StringComparison.OrdinalIgnoreCase));
        // A Name match wins over a DisplayName match on another column. Example: input "Version"
        // matching a lookup column whose Name is "Version" returns "VersionLookupId".
        if (nameMatch != null)
        {
            // 如果是 Lookup 列，返回带 LookupId 后缀的名称
            if (string.Equals(nameMatch.DataType, "microsoft.graph.lookupColumn", StringComparison.OrdinalIgnoreCase))
            {
                return $"{nameMatch.Name}LookupId";
            }
            return nameMatch.Name;
        }

        // 尝试匹配带 LookupId 后缀的名称（如 "VersionsChangeLookupId"）
        if (displayName.EndsWith("LookupId", StringComparison.OrdinalIgnoreCase))
        {
            // For the suffix form the input is returned as written, keeping its own casing. So
            // "versionschangeLookupId" stays as it is when a lookup column named "VersionsChange"
            // exists.
            var baseName = displayName.Substring(0, displayName.Length - "LookupId".Length);
            var lookupMatch = columns.FirstOrDefault(c => 
                string.Equals(c.Name, baseName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.DataType, "microsoft.graph.lookupColumn", StringComparison.OrdinalIgnoreCase));
            if (lookupMatch != null)
            {
                return displayName; // 返回原始带 LookupId 的名称
            }
        }

        // 尝试规范化名称匹配（如 "Linelength" -> "Line length"）
        var normalizedDisplayName = displayName.Replace(" ", "").ToLowerInvariant();
        // Example: "Linelength" matches a column whose DisplayName is "Line length". A column with
        // a null DisplayName never matches here.
        var normalizedMatch = columns.FirstOrDefault(c => 
            c.DisplayName?.Replace(" ", "").ToLowerInvariant() == normalizedDisplayName);
        if (normalizedMatch != null)
        {
            // 如果是 Lookup 列，返回带 LookupId 后缀的名称
            if (string.Equals(normalizedMatch.DataType, "microsoft.graph.lookupColumn", StringComparison.OrdinalIgnoreCase))
            {
                return $"{normalizedMatch.Name}LookupId";
            }
            return normalizedMatch.Name;
        }

        // A null result makes ProcessItemFields drop the field.
        return null;
    }

    /// <summary>
    /// 获取SharePoint列类型
    /// </summary>
    public string GetSharePointColumnType(ColumnDefinition column)
    {
        // Returns the Graph type name of the first facet set on the definition, or "unknown" for a
        // null definition.
        if (column == null)
            return "unknown";

        // 检查每种可能的列类型
        if (column.Boolean != null)
            return "microsoft.graph.booleanColumn";
        
        if (column.Calculated != null)
            return "microsoft.graph.calculatedColumn";
        
        if (column.Choice != null)
            return "microsoft.graph.choiceColumn";
        
        if (column.ContentApprovalStatus != null)
            return "microsoft.graph.contentApprovalStatusColumn";
        
        if (column.Currency != null)
            return "microsoft.graph.currencyColumn";
        
        if (column.DateTime != null)
            return "microsoft.graph.dateTimeColumn";
        
        // The order of checks sets the result when several facets are set, because the first
        // non-null facet wins. DefaultValue and Validation are not types, so they are tested
        // after every type facet.
        if (column.Geolocation != null)
            return "microsoft.graph.geolocationColumn";
        
        if (column.HyperlinkOrPicture != null)
            return "microsoft.graph.hyperlinkOrPictureColumn";
        
        if (column.Lookup != null)
            return "microsoft.graph.lookupColumn";
        
        if (column.Number != null)
            return "microsoft.graph.numberColumn";
        
        if (column.PersonOrGroup != null)
            return "microsoft.graph.personOrGroupColumn";
        
        if (column.Term != null)
            return "microsoft.graph.termColumn";
        
        if (column.Text != null)
            return "microsoft.graph.textColumn";
        
        if (column.Thumbnail != null)
            return "microsoft.graph.thumbnailColumn";
        
        if (column.DefaultValue != null)
            return "microsoft.graph.defaultColumnValue";
        
        if (column.Validation != null)
            return "microsoft.graph.columnValidation";
        
        // 对于其他未知类型，尝试从AdditionalData获取
        if (column.AdditionalData != null && 
            column.AdditionalData.TryGetValue("type", out var typeValue) && 
            typeValue != null)
        {
            // Reached only when none of the facets above is set; the raw "type" entry of
            // AdditionalData is returned as its ToString, and a null ToString result becomes
            // "unknown".
            return typeValue.ToString() ?? "unknown";
        }
        
        return "unknown"; // 默认未知类型
    }

    /// <summary>
    /// 分页拉取站点下可见的通用列表（与 LoadSiteManifestAsync 一致的元数据口径）。
    /// </summary>
    private async Task AppendVisibleGenericListsFromSitePagedAsync(
        GraphServiceClient graphClient,
        string siteId,
        List<Microsoft.Graph.Models.List> accumulator)
    {
        // Appends to the caller's accumulator without clearing it, keeping only lists that are
        // generic and not hidden. An error on this first request is not caught here and reaches
        // the caller.
        var response = await graphClient.Sites[siteId].Lists.GetAsync().ConfigureAwait(false);
        while (response?.Value != null)
        {
            foreach (var graphList in response.Value)
            {
                if (IsGenericList(graphList) && !IsListHidden(graphList))
                {
                    accumulator.Add(graphList);
                }
            }

            var nextLink = response.OdataNextLink;
            if (string.IsNullOrEmpty(nextLink))
            {
                break;
            }

            try
            {
                // Each next page is fetched by passing the OdataNextLink URL as the request's URL
                // template through the client's request adapter.
                var requestInformation = new RequestInformation
                {
                    HttpMethod = Microsoft.Kiota.Abstractions.Method.GET,
                    UrlTemplate = nextLink
                };
                response = await graphClient.RequestAdapter.SendAsync(
                        requestInformation, ListCollectionResponse.CreateFromDiscriminatorValue)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed next page stops paging with a warning; lists added from earlier pages
                // stay in the accumulator.
                _logger.LogWarning(ex, "SharePoint catalogue: lists pagination stopped for site {SiteId}", siteId);
                break;
            }
        }
    }

    private async Task<List<string>> CollectChildSiteIdsPagedAsync(GraphServiceClient graphClient, string siteId)
    {
        // Collects the ids of the direct subsites of one site, one level deep, across all pages;
        // subsites with an empty id are skipped.
        var subsiteIds = new List<string>();

        var subsites = await graphClient.Sites[siteId].Sites.GetAsync().ConfigureAwait(false);
        while (subsites?.Value != null)
        {
            foreach (var subsite in subsites.Value)
            {
                if (!string.IsNullOrEmpty(subsite.Id))
                {
                    subsiteIds.Add(subsite.Id);
                }
            }

            var nextLink = subsites.OdataNextLink;
            if (string.IsNullOrEmpty(nextLink))
            {
                break;
            }

            try
            {
                var requestInformation = new RequestInformation
                {
                    HttpMethod = Microsoft.Kiota.Abstractions.Method.GET,
                    UrlTemplate = nextLink
                };
                subsites = await graphClient.RequestAdapter.SendAsync(
                        requestInformation, SiteCollectionResponse.CreateFromDiscriminatorValue)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed next page ends paging with a warning, and the ids found so far are
                // still returned. An error on the first request reaches the caller.
                _logger.LogWarning(ex, "SharePoint catalogue: subsites pagination stopped for site {SiteId}", siteId);
                break;
            }
        }

        // Ids are de-duplicated ignoring case before they are returned.
        return subsiteIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
