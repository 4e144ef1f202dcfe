/*
 * Checks processed import rows against the target list's column schema and the import options,
 * labels each Excel row with the action a simulated import would take, and finds rows in the
 * import data that share a business key. BuildChoiceColumnConstraintsAsync downloads the allowed
 * choice values once. ValidateRecordAgainstSchema then uses them for each row, with
 * FindColumnForFieldKey and MapGraphTypeToValidationKind linking a field key to its column and
 * check kind. For duplicate detection, CollectCompleteBusinessKeyRows builds keyed rows and
 * DetectInFileDuplicateGroupsAsync groups them. The merged-sheet helpers split sheet keys of the
 * form "tag — inner sheet" to show where each row came from. TryResolveLookupFieldValueToId turns
 * lookup cell values into item id strings.
 */
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using System.Globalization;

namespace GarveRa.Services.Services.Import
{
    public partial class ImportService : IImportService
    {
    /// <summary>
        /// Import map of simulated actions keyed by sheet and Excel row number using <see cref="SheetRowKeyComparer"/>.
        /// </summary>
        private static Dictionary<(string SheetKey, int? RowNumber), ImportSimulationAction> BuildSimulationActionLookup(BusinessKeyAnalysisResult analysis)
        {
            // Sizes the table to the total number of analysed items, but never below 16. For
            // example, 3 missing-key, 5 new and 2 matching rows give 10, so the capacity is 16.
            var lookup = new Dictionary<(string SheetKey, int? RowNumber), ImportSimulationAction>(
                Math.Max(16, analysis.MissingKeyItems.Values.Sum(list => list.Count) +
                             analysis.NewItems.Values.Sum(list => list.Count) +
                             analysis.MatchingItems.Values.Sum(list => list.Count)),
                new SheetRowKeyComparer());

            // Missing-key rows are written first and without a check. Since the later passes only
            // fill unused keys, the precedence is SkipMissingBusinessKey, then Create, then
            // Update.
            foreach (var kvp in analysis.MissingKeyItems)
            {
                foreach (var item in kvp.Value)
                {
                    lookup[(kvp.Key, item.ExcelRowNumber)] = ImportSimulationAction.SkipMissingBusinessKey;
                }
            }

            foreach (var kvp in analysis.NewItems)
            {
                foreach (var item in kvp.Value)
                {
                    var key = (kvp.Key, item.ExcelRowNumber);
                    // Keeps a row that is already marked as missing a key from being changed to
                    // Create.
                    if (!lookup.ContainsKey(key))
                        lookup[key] = ImportSimulationAction.Create;
                }
            }

            foreach (var kvp in analysis.MatchingItems)
            {
                foreach (var item in kvp.Value)
                {
                    var key = (kvp.Key, item.ExcelRowNumber);
                    // Update only applies when neither earlier pass claimed the row. Row 7 of a
                    // sheet found in both NewItems and MatchingItems stays Create.
                    if (!lookup.ContainsKey(key))
                        lookup[key] = ImportSimulationAction.Update;
                }
            }

            // Rows that are in none of the three analysis collections have no entry, so callers
            // must handle a failed lookup.
            return lookup;
        }

        /// <summary>
        /// Returns constraints keyed by internal column name, ignoring case. The result is empty
        /// when the list has no choice column or the metadata download fails.
        /// </summary>
        private async Task<Dictionary<string, ChoiceColumnConstraint>> BuildChoiceColumnConstraintsAsync(
            List<ColumnInfo> allColumns,
            string accessToken,
            string siteId,
            string listId,
            CancellationToken cancellationToken)
        {
            var constraints = new Dictionary<string, ChoiceColumnConstraint>(StringComparer.OrdinalIgnoreCase);
            // Skips the metadata request entirely when no column has the Graph choice column type.
            if (!allColumns.Any(c => string.Equals(c.DataType, "microsoft.graph.choiceColumn", StringComparison.OrdinalIgnoreCase)))
                return constraints;

            IReadOnlyList<SharePointColumnMetadata> metadata;
            try
            {
                metadata = await GetSharePointColumnMetadataForItemContentTypeAsync(accessToken, siteId, listId, cancellationToken);
            }
            catch (Exception ex)
            {
                // A download failure is logged and gives an empty dictionary.
                // ValidateRecordAgainstSchema then skips choice checks instead of failing the
                // import.
                _logger.LogWarning(ex, "Could not download choice column definitions; choice values will not be validated.");
                return constraints;
            }

            foreach (var m in metadata)
            {
                if (m.ColumnType != SharePointColumnType.Choice)
                    continue;
                var choices = m.Validation.AllowedChoices;
                // Choice columns with a null or empty choice list get no constraint, so any value
                // in them passes.
                if (choices is not { Count: > 0 })
                    continue;

                // If two entries share an internal name, the later one overwrites the earlier.
                // Choices keeps the original order for the error message, and ChoiceSet is the
                // case-insensitive set used for matching. A null AllowTextEntry counts as false.
                constraints[m.InternalName] = new ChoiceColumnConstraint
                {
                    DisplayName = string.IsNullOrWhiteSpace(m.DisplayName) ? m.InternalName : m.DisplayName,
                    Choices = choices,
                    ChoiceSet = new HashSet<string>(choices, StringComparer.OrdinalIgnoreCase),
                    AllowTextEntry = m.Validation.AllowTextEntry == true
                };
            }

            return constraints;
        }

        /// <summary>
        /// Appends issues to the caller's list without clearing it. Required-field checks always
        /// run; the type, choice and lookup checks run only when schema validation is turned on.
        /// </summary>
        private void ValidateRecordAgainstSchema(
            ItemInfo processed,
            List<ColumnInfo> allColumns,
            BusinessImportOptions importOptions,
            IReadOnlyDictionary<string, ChoiceColumnConstraint> choiceColumnConstraints,
            List<ImportFieldValidationIssue> issues)
        {
            // Lookup columns are checked under their "LookupId" field key, because that is where
            // GraphFieldKeyForColumn says processed lookup values are stored.
            foreach (var col in allColumns.Where(c => c.IsRequired))
            {
                var fieldKey = GraphFieldKeyForColumn(col);
                // A missing key, a null, or a blank string counts as empty. Non-string values such
                // as 0 or false count as filled.
                if (!processed.Fields.TryGetValue(fieldKey, out var v) || IsValueEmptyForValidation(v))
                {
                    issues.Add(new ImportFieldValidationIssue
                    {
                        FieldName = fieldKey,
                        Severity = ImportValidationSeverity.Error,
                        Message = $"Required field '{col.DisplayName}' ({fieldKey}) has no value after defaults.",
                        SuggestedCorrection = "Provide a value in Excel or add a default in import options."
                    });
                }
            }

            // Option-required fields are given by display name. A name that matches no column is
            // used as-is as the field key. A field that is both schema-required and listed here
            // can add two errors.
            foreach (var displayName in importOptions.RequiredFields)
            {
                var internalName = GetColumnNameByDisplayName(allColumns, displayName) ?? displayName;
                // A blank entry that does not resolve to a column is skipped.
                if (string.IsNullOrWhiteSpace(internalName))
                    continue;
                if (!processed.Fields.TryGetValue(internalName, out var v) || IsValueEmptyForValidation(v))
                {
                    issues.Add(new ImportFieldValidationIssue
                    {
                        FieldName = internalName,
                        Severity = ImportValidationSeverity.Error,
                        Message = $"Mandatory field '{displayName}' is empty.",
                        SuggestedCorrection = "Set a value or configure a default."
                    });
                }
            }

            // With schema validation off, only the two required-field passes above apply.
            if (!importOptions.ValidateAgainstSharePointSchema)
                return;

            foreach (var kv in processed.Fields)
            {
                // Fields with no matching column, such as extra Excel columns, are not
                // type-checked.
                var col = FindColumnForFieldKey(allColumns, kv.Key);
                if (col == null)
                    continue;
                var kind = MapGraphTypeToValidationKind(col);
                var valueStr = kv.Value?.ToString();
                // Only non-string values whose ToString gives null or empty text go to
                // ValidateNonStringValue. A double such as 3.5 becomes "3.5" and is checked as
                // text below.
                if (string.IsNullOrEmpty(valueStr) && kv.Value != null && kv.Value is not string)
                {
                    ValidateNonStringValue(kv.Value, kind, kv.Key, issues);
                    continue;
                }
                // Checks the value's text form against the kind chosen for the column.
                if (!DataProcessingUtility.ValidateAgainstSharePointSchema(valueStr, kind, kv.Key))
                {
                    issues.Add(new ImportFieldValidationIssue
                    {
                        FieldName = kv.Key,
                        Severity = ImportValidationSeverity.Error,
                        Message = $"Value does not match expected format for type '{kind}'.",
                        SuggestedCorrection = "Adjust the cell format to match the SharePoint column type."
                    });
                }

                // The choice check needs a choice column that has a downloaded constraint, does
                // not allow fill-in values, and holds a non-blank value. The constraint is looked
                // up by column name, while the issue is reported under the field key.
                if (string.Equals(col.DataType, "microsoft.graph.choiceColumn", StringComparison.OrdinalIgnoreCase)
                    && choiceColumnConstraints.TryGetValue(col.Name, out var constraint)
                    && !constraint.AllowTextEntry
                    && !string.IsNullOrWhiteSpace(valueStr))
                {
                    // Matching trims the value and ignores case, so " high " matches a choice
                    // "High". The message still shows the untrimmed value.
                    var ch = valueStr.Trim();
                    if (!constraint.ChoiceSet.Contains(ch))
                    {
                        issues.Add(new ImportFieldValidationIssue
                        {
                            FieldName = kv.Key,
                            Severity = ImportValidationSeverity.Error,
                            Message =
                                $"Value '{valueStr}' is not a valid choice for column '{constraint.DisplayName}'. Allowed choices: {string.Join(", ", constraint.Choices)}.",
                            SuggestedCorrection = "Use one of the allowed choice values."
                        });
                    }
                }

                // Lookup fields that still hold non-integer text after processing get a warning,
                // not an error. Integer strings such as "42" are accepted as item ids.
                if (string.Equals(col.DataType, "microsoft.graph.lookupColumn", StringComparison.OrdinalIgnoreCase)
                    && kv.Key.EndsWith("LookupId", StringComparison.OrdinalIgnoreCase)
                    && kv.Value is string s
                    && !string.IsNullOrWhiteSpace(s)
                    && !int.TryParse(s, out _))
                {
                    issues.Add(new ImportFieldValidationIssue
                    {
                        FieldName = kv.Key,
                        Severity = ImportValidationSeverity.Warning,
                        Message = "Lookup value is still text; it may not resolve to an existing item ID.",
                        SuggestedCorrection = "Use a display value that exists in the lookup list."
                    });
                }
            }
        }

        /// <summary>
        /// Only these five CLR types count as numeric for non-string validation.
        /// </summary>
        private static bool IsNumericCellValue(object value) =>
            value is double or int or long or decimal or float;

        /// <summary>
        /// Both DateTime and DateTimeOffset count as date values.
        /// </summary>
        private static bool IsDateCellValue(object value) =>
            value is DateTime or DateTimeOffset;

    /// <summary>
    /// Resolution order is numeric cell coercion, then integer text, then the display-value map. On
    /// failure it returns false and leaves an empty id.
    /// </summary>
    private static bool TryResolveLookupFieldValueToId(
        object? rawValue,
        IReadOnlyDictionary<string, string> displayValueToItemId,
        out string resolvedItemId)
    {
        resolvedItemId = string.Empty;
        if (rawValue == null)
            return false;
        // Numeric cells such as 12.0 become "12" before any text handling, so a number is never
        // looked up in the display map.
        if (TryCoerceNumericExcelValueToLookupIdString(rawValue, out var fromNumber))
        {
            resolvedItemId = fromNumber;
            return true;
        }

        var key = rawValue.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(key))
            return false;
        // Integer text is normalised through parsing, so "0042" becomes "42" and "-5" is accepted.
        // Text that looks like an integer is never looked up in the map.
        if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intId))
        {
            resolvedItemId = intId.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        // Whether matching ignores case depends on the comparer of the map passed in. Blank mapped
        // ids are treated as unresolved.
        if (displayValueToItemId.TryGetValue(key, out var mapped) && !string.IsNullOrWhiteSpace(mapped))
        {
            resolvedItemId = mapped;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whole-number CLR types and safe integral floating-point values convert to lookup item id strings.
    /// </summary>
    private static bool TryCoerceNumericExcelValueToLookupIdString(object rawValue, out string idString)
    {
        // Returns false with an empty string for any value that is not a whole number or does not
        // fit an int.
        idString = string.Empty;
        // int, long, short and byte are converted directly, without a range check. Floating-point
        // and decimal values are first checked for being whole and fitting in the int range.
        switch (rawValue)
        {
            case int i:
                idString = i.ToString(CultureInfo.InvariantCulture);
                return true;
            case long l:
                idString = l.ToString(CultureInfo.InvariantCulture);
                return true;
            case short s:
                idString = s.ToString(CultureInfo.InvariantCulture);
                return true;
            case byte b:
                idString = b.ToString(CultureInfo.InvariantCulture);
                return true;
            case double d:
            {
                if (double.IsNaN(d) || double.IsInfinity(d))
                    return false;
                // With a tolerance of 1e-9, 15.0000000001 rounds to 15 and gives "15", while 15.5
                // is rejected.
                var rounded = Math.Round(d);
                if (Math.Abs(d - rounded) > 1e-9)
                    return false;
                if (rounded < int.MinValue || rounded > int.MaxValue)
                    return false;
                idString = ((int)rounded).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            case float f:
            {
                if (float.IsNaN(f) || float.IsInfinity(f))
                    return false;
                var rounded = Math.Round((double)f);
                // float uses a looser 1e-6 tolerance because it holds fewer significant digits
                // than double.
                if (Math.Abs(f - rounded) > 1e-6f)
                    return false;
                if (rounded < int.MinValue || rounded > int.MaxValue)
                    return false;
                idString = ((int)rounded).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            case decimal dec:
            {
                // 7.00m passes as "7", while 7.5m is rejected because it differs from its
                // truncated value.
                if (dec != decimal.Truncate(dec))
                    return false;
                if (dec < int.MinValue || dec > int.MaxValue)
                    return false;
                idString = decimal.ToInt32(dec).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            default:
                return false;
        }
    }

        /// <summary>
        /// All issues raised here are warnings. Kinds without a case, such as "text" and "url", are
        /// not checked. MapGraphTypeToValidationKind maps currency columns to "number", so the
        /// "currency" label is only reached if some other caller passes it.
        /// </summary>
        private static void ValidateNonStringValue(object value, string kind, string fieldKey, List<ImportFieldValidationIssue> issues)
        {
            switch (kind)
            {
                case "boolean":
                    if (value is not bool)
                        issues.Add(new ImportFieldValidationIssue
                        {
                            FieldName = fieldKey,
                            Severity = ImportValidationSeverity.Warning,
                            Message = "Boolean column contains non-boolean value."
                        });
                    break;
                case "number":
                case "currency":
                    if (!IsNumericCellValue(value))
                        issues.Add(new ImportFieldValidationIssue
                        {
                            FieldName = fieldKey,
                            Severity = ImportValidationSeverity.Warning,
                            Message = "Numeric column value is not numeric."
                        });
                    break;
                case "datetime":
                    if (!IsDateCellValue(value))
                        issues.Add(new ImportFieldValidationIssue
                        {
                            FieldName = fieldKey,
                            Severity = ImportValidationSeverity.Warning,
                            Message = "Date column value is not a date."
                        });
                    break;
            }
        }

        private static ColumnInfo? FindColumnForFieldKey(List<ColumnInfo> allColumns, string fieldKey)
        {
            // An exact column name match, ignoring case, wins over the LookupId suffix rule.
            var direct = allColumns.FirstOrDefault(c => string.Equals(c.Name, fieldKey, StringComparison.OrdinalIgnoreCase));
            if (direct != null)
                return direct;
            // "AuthorLookupId" is trimmed to "Author" and matched against the column names.
            if (fieldKey.EndsWith("LookupId", StringComparison.OrdinalIgnoreCase))
            {
                var baseName = fieldKey[..^"LookupId".Length];
                return allColumns.FirstOrDefault(c => string.Equals(c.Name, baseName, StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }

        private static string MapGraphTypeToValidationKind(ColumnInfo col)
        {
            // The order of the tests matters because the first substring found decides the kind.
            // "microsoft.graph.dateTimeColumn" gives "datetime", a currency column gives "number",
            // and anything unmatched or null gives "text".
            var dt = col.DataType?.ToLowerInvariant() ?? string.Empty;
            if (dt.Contains("boolean", StringComparison.OrdinalIgnoreCase))
                return "boolean";
            if (dt.Contains("number", StringComparison.OrdinalIgnoreCase) ||
                dt.Contains("currency", StringComparison.OrdinalIgnoreCase))
                return "number";
            if (dt.Contains("date", StringComparison.OrdinalIgnoreCase))
                return "datetime";
            if (dt.Contains("url", StringComparison.OrdinalIgnoreCase))
                return "url";
            return "text";
        }

        /// <summary>
        /// Lookup columns are stored under the name plus "LookupId". All other columns use their
        /// internal name.
        /// </summary>
        private static string GraphFieldKeyForColumn(ColumnInfo col) =>
            string.Equals(col.DataType, "microsoft.graph.lookupColumn", StringComparison.OrdinalIgnoreCase)
                ? col.Name + "LookupId"
                : col.Name;

        /// <summary>
        /// Only null and blank strings are empty. Zero, false and default dates count as values.
        /// </summary>
        private static bool IsValueEmptyForValidation(object? value)
        {
            if (value == null)
                return true;
            if (value is string s)
                return string.IsNullOrWhiteSpace(s);
            return false;
        }

        private static string GetInFileDuplicateSimulationMessage(BusinessImportOptions? importOptions)
        {
            // Null options fall back to the defaults. Policy values that are not listed get the
            // generic message.
            importOptions ??= new BusinessImportOptions();
            return importOptions.InFileDuplicateHandling switch
            {
                InFileDuplicatePolicy.SkipAll => "Duplicate business key in import data; all rows in this group are skipped (Skip all policy).",
                InFileDuplicatePolicy.KeepFirst => "Duplicate business key in import data; this row was skipped (Keep first policy).",
                InFileDuplicatePolicy.KeepByFilePriority => "Duplicate business key in import data; this row was skipped (Keep by file priority policy).",
                InFileDuplicatePolicy.Manual => "Duplicate business key in import data; this row was skipped (Manual resolution).",
                _ => "Duplicate business key in import data; this row was skipped."
            };
        }

        /// <summary>Stable composite key for manual in-file duplicate resolution rows.</summary>
        public static string FormatInFileDuplicateRowKey(string sheetKey, int? excelRowNumber) =>
            sheetKey + "\u001E" +
            (excelRowNumber.HasValue ? excelRowNumber.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);

        /// <summary>
        /// Collects Excel rows whose business key is complete after field processing.
        /// </summary>
        private List<(string SheetKey, ItemInfo Item, string BusinessKey)> CollectCompleteBusinessKeyRows(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            BusinessImportOptions importOptions,
            List<ColumnInfo> allColumns,
            List<string> sharepointKeyInternals)
        {
            // Rows whose business key is incomplete after defaults are dropped without an issue.
            // The tuple keeps the raw item, not the processed fields.
            importOptions ??= new BusinessImportOptions();
            var result = new List<(string SheetKey, ItemInfo Item, string BusinessKey)>();

            foreach (var (sheetKey, sheetResult) in excelData)
            {
                foreach (var item in sheetResult.Items)
                {
                    // The key is built from processed fields, so defaults can complete a key that
                    // is partly blank in Excel.
                    var processed = ProcessItemFields(item, allColumns, importOptions);
                    var excelFieldKeys = ResolveExcelFieldKeysForBusinessKeys(sheetResult, sharepointKeyInternals);
                    var bk = DataProcessingUtility.CreateBusinessKey(processed.Fields, excelFieldKeys);
                    if (!DataProcessingUtility.IsBusinessKeyComplete(bk))
                        continue;
                    result.Add((sheetKey, item, bk));
                }
            }

            return result;
        }

        /// <summary>
        /// "Book_A.xlsx — Sheet1" gives "Sheet1". A key without the em-dash separator is returned
        /// whole.
        /// </summary>
        private static string GetMergedSheetInnerName(string sheetKey)
        {
            const string sep = " — ";
            var i = sheetKey.IndexOf(sep, StringComparison.Ordinal);
            return i < 0 || i + sep.Length > sheetKey.Length
                ? sheetKey
                : sheetKey[(i + sep.Length)..];
        }

        /// <summary>
        /// Takes the tag before the separator and then the text after its first underscore.
        /// "3_Orders.xlsx — Sheet1" gives "Orders.xlsx". A tag with no underscore, or one that ends
        /// in an underscore, is returned unchanged.
        /// </summary>
        private static string GetMergedSheetTagFileName(string sheetKey)
        {
            var tag = sheetKey;
            const string sep = " — ";
            var i = sheetKey.IndexOf(sep, StringComparison.Ordinal);
            if (i >= 0)
                tag = sheetKey[..i];
            var u = tag.IndexOf('_');
            if (u < 0 || u + 1 >= tag.Length)
                return tag;
            return tag[(u + 1)..];
        }

        /// <summary>Lower rank = higher priority per <paramref name="priorityOrdered"/> (index 0 = first).</summary>
        private static int GetFilePriorityRank(
            string? sourcePath,
            string fallbackFileNameFromTag,
            IReadOnlyList<string> priorityOrdered)
        {
            // With no priority list, every source ranks int.MaxValue, so all rank equally.
            if (priorityOrdered == null || priorityOrdered.Count == 0)
                return int.MaxValue;
            // Uses the file name of the source path, or the name taken from the tag when the path
            // is blank.
            var nm = string.IsNullOrWhiteSpace(sourcePath)
                ? null
                : Path.GetFileName(sourcePath);
            nm ??= fallbackFileNameFromTag;
            for (var i = 0; i < priorityOrdered.Count; i++)
            {
                var pr = priorityOrdered[i];
                if (string.IsNullOrWhiteSpace(pr))
                    continue;
                // Full paths are compared first. Exceptions from GetFullPath on malformed paths
                // are ignored, and the loop falls back to comparing file names.
                if (!string.IsNullOrWhiteSpace(sourcePath))
                {
                    try
                    {
                        var a = Path.GetFullPath(sourcePath.Trim());
                        var b = Path.GetFullPath(pr.Trim());
                        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                            return i;
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Matching only by file name means "C:\in\a.xlsx" and a priority entry
                // "D:\old\a.xlsx" share a rank. The earliest index that matches wins.
                if (!string.IsNullOrWhiteSpace(nm) && string.Equals(Path.GetFileName(pr), nm, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Groups Excel rows by resolved business key (first N columns) and returns only groups with more than one row.
        /// </summary>
        public Task<IReadOnlyList<InFileDuplicateGroup>> DetectInFileDuplicateGroupsAsync(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            BusinessImportOptions? importOptions,
            IReadOnlyList<ColumnInfo> allColumns,
            IReadOnlyList<string> sharepointKeyInternals,
            IReadOnlyList<string> importSourcePathsOrdered,
            CancellationToken cancellationToken = default)
        {
            // The work is synchronous and returned as a completed task. Cancellation is checked
            // once at the start and again for each key group.
            cancellationToken.ThrowIfCancellationRequested();
            ArgumentNullException.ThrowIfNull(excelData);
            importOptions ??= new BusinessImportOptions();
            // Reuses the instances when they are already lists; otherwise it copies them once for
            // the helper methods.
            var allColumnsList = allColumns as List<ColumnInfo> ?? allColumns.ToList();
            var keysList = sharepointKeyInternals as List<string> ?? sharepointKeyInternals.ToList();
            var keyRows = CollectCompleteBusinessKeyRows(excelData, importOptions, allColumnsList, keysList);
            var groups = new List<InFileDuplicateGroup>();

            // Group business-key rows by key value only (case-insensitive).
            foreach (var grp in keyRows.GroupBy(t => t.BusinessKey, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var items = grp.ToList();
                // Keys that occur only once are not duplicates.
                if (items.Count <= 1)
                    continue;

                var inFileGroup = new InFileDuplicateGroup
                {
                    BusinessKey = grp.Key,
                    Rows = new List<InFileDuplicateRow>()
                };

                foreach (var it in items)
                {
                    // Rows whose sheet key is not in excelData are left out. That is why the group
                    // is checked again for more than one row before it is kept.
                    if (!excelData.TryGetValue(it.SheetKey, out var sheetResult))
                        continue;
                    var rowProcessed = ProcessItemFields(it.Item, allColumnsList, importOptions);
                    var excelFieldKeys = ResolveExcelFieldKeysForBusinessKeys(sheetResult, keysList);
                    // The success flag is ignored, so SourceFilePath can be left unset when the
                    // sheet key does not map to a source path.
                    ImportSourceMergeUtilities.TryGetSourcePathFromMergedSheetKey(it.SheetKey, importSourcePathsOrdered, out var sourcePath);
                    // The header and value pairs are filled once per group, from the first row
                    // that reaches this point. Header i is paired with the value of resolved field
                    // key i, up to the shorter list length. Values longer than 120 characters are
                    // cut to 120 and an ellipsis is added.
                    if (inFileGroup.BusinessKeyPairs.Count == 0 && importOptions.BusinessKeyColumns is { Count: > 0 } keyHeaders)
                    {
                        for (var hi = 0; hi < keyHeaders.Count && hi < excelFieldKeys.Count; hi++)
                        {
                            var fkName = excelFieldKeys[hi];
                            rowProcessed.Fields.TryGetValue(fkName, out var bkRaw);
                            var keyPartValue = bkRaw?.ToString() ?? string.Empty;
                            if (keyPartValue.Length > 120)
                                keyPartValue = keyPartValue[..120] + "…";
                            inFileGroup.BusinessKeyPairs.Add(new KeyValuePair<string, string>(keyHeaders[hi], keyPartValue));
                        }
                    }

                    // Shows the raw, unprocessed Excel fields, each limited to 120 characters, so
                    // users see what the file actually contains.
                    var rawFields = BuildInFileDuplicateRawFields(it.Item.Fields, maxValueLength: 120);
                    // RowKey uses FormatInFileDuplicateRowKey, which joins the sheet key and row
                    // number with the U+001E character. It is the key that manual duplicate
                    // resolution refers to.
                    inFileGroup.Rows.Add(new InFileDuplicateRow
                    {
                        SheetKey = it.SheetKey,
                        SourceFilePath = sourcePath,
                        InnerSheetName = GetMergedSheetInnerName(it.SheetKey),
                        ExcelRowNumber = it.Item.ExcelRowNumber,
                        RowKey = FormatInFileDuplicateRowKey(it.SheetKey, it.Item.ExcelRowNumber),
                        BusinessKeyDisplay = it.BusinessKey,
                        RawFields = rawFields
                    });
                }

                if (inFileGroup.Rows.Count > 1)
                    groups.Add(inFileGroup);
            }

            // The groups are in the order GroupBy returns them, which is the order in which each
            // key first appears among the collected rows.
            return Task.FromResult<IReadOnlyList<InFileDuplicateGroup>>(groups);
        }
    }
}
