/*
 * Checks an Excel workbook against a SharePoint list before an import and predicts what the import
 * would do with each row, without writing to the list. ValidateRequiredColumnsAsync compares each
 * sheet's headers with the list's required columns. RunPreImportValidationAsync runs that check
 * first, then lookup resolution, loading of existing items, business-key analysis and a per-row
 * simulation, in that order, all feeding one ImportValidationReport. Any stage that fails early
 * sets BlocksImport and returns through FinalizeImportValidationReport, which counts rows by
 * severity and applies the blocking thresholds. BlockReason is mostly set with ??=, so the first
 * reason recorded is normally the one kept.
 */
using System.Collections.Concurrent;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Telrenor.SharePointImport.Models;
using System.Text.Json;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GarveRa.Services.Services.Import
{
    public partial class ImportService : IImportService
    {
        /// <summary>
        /// Validates that the Excel data contains all required columns as specified in the SharePoint list.
        /// Compares Excel worksheet columns against SharePoint list columns where IsRequired = true.
        /// </summary>
        /// <param name="excelData">Imported Excel data containing worksheets and columns</param>
        /// <param name="accessToken">Microsoft Graph access token</param>
        /// <param name="siteId">SharePoint site ID</param>
        /// <param name="listId">SharePoint list ID</param>
        /// <returns>Column validation result with detailed information about missing required columns</returns>
        public async Task<ColumnValidationResult> ValidateRequiredColumnsAsync(
            Dictionary<string, ListColumnsAndItemsResult> excelData,
            string accessToken,
            string siteId,
            string listId,
            bool assumeAccessTokenAlreadyValidated = false,
            IReadOnlyList<ColumnInfo>? preloadedListColumns = null)
        {
            _logger.LogInformation("Starting column validation for site: {SiteId}, list: {ListId}", siteId, listId);

            // The catch below logs every exception with the site and list ids and rethrows it
            // unchanged, so the argument checks here are logged twice: once by their own LogError
            // and once by the catch.
            try
            {
                // Validate input parameters
                if (excelData == null || !excelData.Any())
                {
                    _logger.LogError("Excel data is null or empty");
                    throw new ArgumentException("Excel data cannot be null or empty", nameof(excelData));
                }

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    _logger.LogError("Access token is null or empty");
                    throw new ArgumentException("Access token cannot be null or empty", nameof(accessToken));
                }

                if (string.IsNullOrWhiteSpace(siteId))
                {
                    _logger.LogError("Site ID is null or empty");
                    throw new ArgumentException("Site ID cannot be null or empty", nameof(siteId));
                }

                if (string.IsNullOrWhiteSpace(listId))
                {
                    _logger.LogError("List ID is null or empty");
                    throw new ArgumentException("List ID cannot be null or empty", nameof(listId));
                }

                List<ColumnInfo> listColumns;
                // Preloaded columns are used only when the list is non-null and non-empty. An
                // empty preloaded list falls through to a fresh fetch.
                if (preloadedListColumns is { Count: > 0 })
                {
                    _logger.LogDebug("Using preloaded SharePoint columns for validation (skip list columns fetch)");
                    listColumns = CloneColumnInfos(preloadedListColumns);
                }
                else
                {
                    _logger.LogDebug("Retrieving SharePoint list columns for site: {SiteId}, list: {ListId}", siteId, listId);
                    // This method checks the token only for blankness and always tells the fetch
                    // to treat it as already validated, whatever value its own flag has.
                    listColumns = await GetListColumnsAsync(accessToken, siteId, listId, assumeAccessTokenAlreadyValidated: true);
                }

                // Only required columns take part in the missing-column check. The extra-column
                // check further down runs against every list column.
                var requiredColumns = listColumns.Where(c => c.IsRequired).ToList();

                _logger.LogInformation("Retrieved {TotalColumns} total columns, {RequiredColumns} required columns from SharePoint list", 
                    listColumns.Count, requiredColumns.Count);

                // Initialize validation result
                var validationResult = new ColumnValidationResult
                {
                    IsValid = true,
                    TotalRequiredColumns = requiredColumns.Count,
                    SiteId = siteId,
                    ListId = listId
                };

                // Validate each Excel sheet
                _logger.LogInformation("Processing {SheetCount} Excel sheets for validation", excelData.Count);

                // Each sheet is judged on its own. The overall IsValid starts true and turns false
                // as soon as any sheet lacks a required column.
                foreach (var sheet in excelData)
                {
                    var sheetName = sheet.Key;
                    var excelSheet = sheet.Value;

                    _logger.LogDebug("Validating sheet: {SheetName} with {ColumnCount} columns", sheetName, excelSheet.Columns.Count);

                    var sheetValidation = new SheetColumnValidation
                    {
                        SheetName = sheetName,
                        IsValid = true
                    };

                    // Create normalized column name lookup for this sheet
                    var normalizedExcelColumns = excelSheet.Columns
                        .Select(c => c.Name?.Replace(" ", "").ToLowerInvariant() ?? string.Empty)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // The header set was built by removing plain spaces and lowercasing, so "Due
                    // Date" and "duedate" match but "Due_Date" does not. A null header becomes an
                    // empty string in the set.
                    _logger.LogDebug("Normalized Excel column names for sheet '{SheetName}': {ColumnNames}", 
                        sheetName, string.Join(", ", normalizedExcelColumns));

                    // Check each required SharePoint column against Excel columns
                    var missingCount = 0;
                    foreach (var requiredColumn in requiredColumns)
                    {
                        // Both the internal Name and the DisplayName are normalized the same way
                        // as the headers, so either spelling can match.
                        var normalizedSharePointName = requiredColumn.Name?.Replace(" ", "").ToLowerInvariant() ?? string.Empty;
                        var normalizedSharePointDisplayName = requiredColumn.DisplayName?.Replace(" ", "").ToLowerInvariant() ?? string.Empty;

                        // A required column counts as present if its Name or its non-empty
                        // DisplayName is in the set. For example, with Name "ProjectCode" and
                        // DisplayName "Project Code", a header "project code" normalizes to
                        // "projectcode" and matches. A null Name becomes an empty string, which
                        // matches a header that is null or made only of spaces.
                        if (!normalizedExcelColumns.Contains(normalizedSharePointName) &&
                            !(normalizedSharePointDisplayName.Length > 0 && normalizedExcelColumns.Contains(normalizedSharePointDisplayName)))
                        {
                            sheetValidation.IsValid = false;
                            missingCount++;
                            _logger.LogWarning("Missing required column '{ColumnName}' in sheet '{SheetName}'", requiredColumn.Name, sheetName);
                            
                            // The missing entry records the internal Name, not the DisplayName,
                            // and turns null metadata into empty strings.
                            sheetValidation.MissingRequiredColumns.Add(new MissingColumnInfo
                            {
                                ColumnName = requiredColumn.Name ?? string.Empty,
                                ColumnType = requiredColumn.Type ?? string.Empty,
                                ColumnDataType = requiredColumn.DataType ?? string.Empty,
                                IsSystemColumn = requiredColumn.IsSystemColumn
                            });
                        }
                        else
                        {
                            _logger.LogDebug("Found required column '{ColumnName}' in sheet '{SheetName}'", requiredColumn.Name, sheetName);
                        }
                    }

                    if (missingCount > 0)
                    {
                        _logger.LogWarning("Sheet '{SheetName}' is missing {MissingCount} required columns", sheetName, missingCount);
                    }

                    // Check for Excel columns that don't exist in SharePoint (informational only)
                    var extraCount = 0;
                    // Extra columns only add warnings and never change IsValid. For example, a
                    // header "Notes" with no list column whose display name normalizes to "notes"
                    // adds one warning, and the sheet still passes.
                    foreach (var excelColumn in excelSheet.Columns)
                    {
                        var normalizedExcelColumnName = excelColumn.Name?.Replace(" ", "").ToLowerInvariant() ?? string.Empty;
                        // Extra Excel columns are matched against DisplayName, whereas the
                        // required-column check above accepts Name or DisplayName.
                        var existsInSharePoint = listColumns.Any(sp => 
                            sp.DisplayName?.Replace(" ", "").ToLowerInvariant() == normalizedExcelColumnName);

                        if (!existsInSharePoint)
                        {
                            extraCount++;
                            var warning = $"Column '{excelColumn.Name}' in Excel does not exist in SharePoint list";
                            sheetValidation.Warnings.Add(warning);
                            _logger.LogWarning("Excel column '{ColumnName}' in sheet '{SheetName}' does not exist in SharePoint list", 
                                excelColumn.Name, sheetName);
                        }
                    }

                    if (extraCount > 0)
                    {
                        _logger.LogWarning("Sheet '{SheetName}' has {WarningCount} columns that don't exist in SharePoint", sheetName, extraCount);
                    }

                    // Every sheet's result is added, whether it passed or failed, so
                    // SheetValidations has one entry per Excel sheet.
                    validationResult.SheetValidations.Add(sheetValidation);

                    if (!sheetValidation.IsValid)
                    {
                        validationResult.IsValid = false;
                        _logger.LogWarning("Sheet '{SheetName}' validation failed", sheetName);
                    }
                    else
                    {
                        _logger.LogInformation("Sheet '{SheetName}' validation passed", sheetName);
                    }
                }

                // Calculate totals
                validationResult.TotalMissingRequiredColumns = validationResult.SheetValidations.Sum(s => s.MissingRequiredColumns.Count);
                // Totals are summed across sheets after the loop. A required column missing from
                // two sheets therefore adds 2 to TotalMissingRequiredColumns.
                validationResult.TotalWarnings = validationResult.SheetValidations.Sum(s => s.Warnings.Count);

                _logger.LogInformation("Column validation completed. Overall valid: {IsValid}, Missing required columns: {MissingCount}, Warnings: {WarningCount}", 
                    validationResult.IsValid, validationResult.TotalMissingRequiredColumns, validationResult.TotalWarnings);

                return validationResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred during column validation for site: {SiteId}, list: {ListId}", siteId, listId);
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Runs validation and simulates create-vs-update outcomes without writing to SharePoint.
        /// Uses existing items in the list to predict keyed updates vs inserts where applicable.
        /// When <paramref name="preloadedListColumns"/> is non-empty, skips GET columns (caller must validate the token first).
        /// When <paramref name="lookupResolvedExcelDataOverride"/> is set, replaces internal lookup resolution (for UI two-phase progress).
        /// When <paramref name="preloadedSharePointListItems"/> is set, skips an extra GET items call (same list snapshot as key analysis).
        /// </summary>
        public async Task<ImportValidationReport> RunPreImportValidationAsync(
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
            Action<int, int>? analysisProgressCallback = null)
        {
            // A null options object is replaced with defaults, so the property reads in the
            // simulation and in FinalizeImportValidationReport do not fail on null.
            importOptions = importOptions ?? new BusinessImportOptions();
            var report = new ImportValidationReport();

            if (excelData == null || !excelData.Any())
            {
                throw new ArgumentException("Excel data cannot be null or empty", nameof(excelData));
            }

            if (businessKeyColumns == null || !businessKeyColumns.Any())
            {
                throw new ArgumentException("Business key columns cannot be null or empty", nameof(businessKeyColumns));
            }

            // The token is validated here at most once. Every later call in this method is passed
            // assumeAccessTokenAlreadyValidated: true and is not asked to check it again.
            if (!assumeAccessTokenAlreadyValidated && !await _authenticationService.ValidateTokenAsync(accessToken))
            {
                throw new UnauthorizedAccessException("Invalid access token");
            }

            cancellationToken.ThrowIfCancellationRequested();

            List<ColumnInfo> allColumns;
            // As in the column check, an empty preloaded list is treated like none and triggers a
            // fetch.
            if (preloadedListColumns is { Count: > 0 })
            {
                allColumns = CloneColumnInfos(preloadedListColumns);
            }
            else
            {
                allColumns = await GetListColumnsAsync(accessToken, siteId, listId, assumeAccessTokenAlreadyValidated: true);
            }

            // An override skips the column check entirely. Otherwise allColumns is passed in as
            // preloaded, so no second fetch happens, unless allColumns is empty, in which case
            // ValidateRequiredColumnsAsync fetches again.
            report.ColumnValidation = columnValidationOverride
                ?? await ValidateRequiredColumnsAsync(
                    excelData,
                    accessToken,
                    siteId,
                    listId,
                    assumeAccessTokenAlreadyValidated: true,
                    preloadedListColumns: allColumns);
            report.StructuralValidationPassed = report.ColumnValidation.IsValid;

            // A structural failure returns before lookups, item loading or analysis run. Records
            // stay empty, so the counts set during finalization are all zero and the blocking
            // comes only from this branch.
            if (!report.StructuralValidationPassed)
            {
                report.BlocksImport = true;
                report.BlockReason = "Required SharePoint columns are missing from the Excel data.";
                foreach (var s in report.ColumnValidation.SheetValidations.Where(s => !s.IsValid))
                {
                    report.GlobalMessages.Add(
                        $"Sheet '{s.SheetName}': missing {s.MissingRequiredColumns.Count} required column(s).");
                }

                FinalizeImportValidationReport(report, importOptions, analysis: null);
                return report;
            }

            // Choice constraints are built once per run and reused for every row's schema check.
            var choiceColumnConstraints = await BuildChoiceColumnConstraintsAsync(allColumns, accessToken, siteId, listId, cancellationToken);

            var sharepointKeyInternals = new List<string>();
            // Business keys arrive as display names and are mapped to internal names for
            // comparison with SharePoint fields. A key with no matching display name is kept
            // exactly as given.
            foreach (var key in businessKeyColumns)
            {
                var name = GetColumnNameByDisplayName(allColumns, key);
                sharepointKeyInternals.Add(string.IsNullOrWhiteSpace(name) ? key : name);
            }

            Dictionary<string, ListColumnsAndItemsResult> clone;
            // A supplied lookup-resolved workbook replaces the resolution step. It still passes
            // through CloneExcelWorkbookData, just like the raw workbook on the other branch.
            if (lookupResolvedExcelDataOverride != null)
            {
                clone = CloneExcelWorkbookData(lookupResolvedExcelDataOverride);
            }
            else
            {
                clone = CloneExcelWorkbookData(excelData);
                try
                {
                    // A lookup failure is reported as a blocking result rather than thrown, so the
                    // caller still gets a finalized report.
                    clone = await UpdateLookupStringValuesToLookupIdsAsync(clone, accessToken, siteId, listId, assumeAccessTokenAlreadyValidated: true, allColumns);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Lookup resolution failed during pre-import validation");
                    report.GlobalMessages.Add($"Lookup resolution could not be simulated: {ex.Message}");
                    report.BlocksImport = true;
                    report.BlockReason ??= "Referential integrity (lookup) resolution failed.";
                    FinalizeImportValidationReport(report, importOptions, analysis: null);
                    return report;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            List<ItemInfo> spItems;
            // A new list object is built from the preloaded items, so this method's list is not
            // the caller's list instance.
            if (preloadedSharePointListItems != null)
            {
                spItems = preloadedSharePointListItems is List<ItemInfo> spList
                    ? new List<ItemInfo>(spList)
                    : preloadedSharePointListItems.ToList();
            }
            else
            {
                try
                {
                    // The fetch is given the business keys as display names, not the resolved
                    // internal names. A failure here does not block: the run continues with an
                    // empty item list and a global message, so no SharePoint key ambiguity can be
                    // found.
                    spItems = await GetListItemsByColumnsAsync(
                        accessToken,
                        siteId,
                        listId,
                        businessKeyColumns,
                        assumeAccessTokenAlreadyValidated: true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not load SharePoint items for duplicate-key analysis during validation");
                    spItems = new List<ItemInfo>();
                    report.GlobalMessages.Add("Could not analyze existing SharePoint rows for duplicates: " + ex.Message);
                }
            }

            // Existing items are grouped by business key, ignoring case. Only complete keys that
            // occur more than once count as ambiguous. For example, two items whose key fields
            // hold "ABC" and "abc" form one group of 2 and are flagged, a key held by a single
            // item is not, and incomplete keys are ignored however often they occur.
            var ambiguousSpKeys = spItems
                .GroupBy(sp => DataProcessingUtility.CreateBusinessKey(sp.Fields, sharepointKeyInternals), StringComparer.OrdinalIgnoreCase)
                .Where(g => DataProcessingUtility.IsBusinessKeyComplete(g.Key) && g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // One global message is added per ambiguous key, not per item.
            foreach (var k in ambiguousSpKeys)
            {
                report.GlobalMessages.Add(
                    $"SharePoint has multiple items sharing business key '{k}'; updates may match an arbitrary row.");
            }

            // Rows for the simulation are read from validationSource, while clone is the data
            // handed to AnalyzeBusinessKeysAsync. Both come from the same lookup-resolved data.
            var validationSource = CloneExcelWorkbookData(clone);
            // The set holds sheet-and-row identifiers of rows that the in-file duplicate policy
            // would remove, so its size is the number of such rows.
            var inFileDuplicateRemovalKeys = BuildInFileDuplicateRemovalKeySet(validationSource, importOptions, allColumns, sharepointKeyInternals);
            report.InFileDuplicateRecordCount = inFileDuplicateRemovalKeys.Count;

            BusinessKeyAnalysisResult analysis;
            try
            {
                // The analysis receives the same item list and columns used above, so the
                // ambiguity check and the create/update prediction work from one snapshot. If it
                // fails, the import is blocked and a report is returned without any row
                // simulation.
                analysis = await AnalyzeBusinessKeysAsync(
                    clone,
                    accessToken,
                    siteId,
                    listId,
                    businessKeyColumns,
                    importOptions,
                    preloadedSharePointListItems: spItems,
                    preloadedListColumns: allColumns,
                    assumeAccessTokenAlreadyValidated: true,
                    analysisProgressCallback: analysisProgressCallback);
            }
            catch (Exception exKa)
            {
                _logger.LogError(exKa, "Business key analysis failed during pre-import validation");
                report.BlocksImport = true;
                report.BlockReason ??= "Could not simulate create/update behavior.";
                report.GlobalMessages.Add("Simulation failed: " + exKa.Message);
                FinalizeImportValidationReport(report, importOptions, analysis: null);
                return report;
            }

            // The lookup is keyed by (sheet name, Excel row number). A row it does not contain is
            // simulated as Unknown.
            var actionLookup = BuildSimulationActionLookup(analysis);

            var simPerRowStopwatch = Stopwatch.StartNew();
            foreach (var sheetKv in validationSource)
            {
                var sheetName = sheetKv.Key;
                var sheet = sheetKv.Value;
                // Key field names are resolved once per sheet, because each sheet's headers may
                // name the key columns differently.
                var fieldKeys = ResolveExcelFieldKeysForBusinessKeys(sheet, sharepointKeyInternals);

                foreach (var item in sheet.Items)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A row chosen for in-file duplicate removal gets only the policy warning and
                    // SkipInFileDuplicate. Schema validation, the ambiguity check and the analysis
                    // action are all skipped for it.
                    var rowKeyForDedup = FormatInFileDuplicateRowKey(sheetName, item.ExcelRowNumber);
                    if (inFileDuplicateRemovalKeys.Contains(rowKeyForDedup))
                    {
                        var duplicatePolicyRow = new ImportRecordValidationResult
                        {
                            SheetName = sheetName,
                            ExcelRowNumber = item.ExcelRowNumber
                        };
                        var msg = GetInFileDuplicateSimulationMessage(importOptions);
                        duplicatePolicyRow.Issues.Add(new ImportFieldValidationIssue
                        {
                            FieldName = "(business key)",
                            Severity = ImportValidationSeverity.Warning,
                            Message = msg,
                            SuggestedCorrection = "Adjust In-File Duplicate policy or manual resolutions in Import Options."
                        });
                        duplicatePolicyRow.SimulatedAction = ImportSimulationAction.SkipInFileDuplicate;
                        // With its single warning issue, this row always summarizes to Warning.
                        duplicatePolicyRow.OverallSeverity = SummarizeRecordSeverity(duplicatePolicyRow.Issues);
                        report.Records.Add(duplicatePolicyRow);
                        continue;
                    }

                    var record = new ImportRecordValidationResult
                    {
                        SheetName = sheetName,
                        ExcelRowNumber = item.ExcelRowNumber
                    };

                    // Field processing and default filling both run before the schema check, so
                    // the check sees the processed values rather than the raw cells.
                    var normalizedFields = ProcessItemFields(item, allColumns, importOptions).Fields;
                    var processedFields = DataProcessingUtility.ApplyDefaultValues(
                        normalizedFields,
                        importOptions.DefaultValues,
                        true);

                    var itemForValidation = new ItemInfo
                    {
                        ExcelRowNumber = item.ExcelRowNumber,
                        Fields = processedFields
                    };

                    // Schema problems are appended to record.Issues, and those issues decide the
                    // row's final severity.
                    ValidateRecordAgainstSchema(itemForValidation, allColumns, importOptions, choiceColumnConstraints, record.Issues);

                    // The key is built from the processed fields using this sheet's key fields,
                    // then looked up in the same case-insensitive set built from the SharePoint
                    // items.
                    var businessKey = DataProcessingUtility.CreateBusinessKey(itemForValidation.Fields, fieldKeys);
                    if (DataProcessingUtility.IsBusinessKeyComplete(businessKey) && ambiguousSpKeys.Contains(businessKey))
                    {
                        record.Issues.Add(new ImportFieldValidationIssue
                        {
                            FieldName = "(business key)",
                            Severity = ImportValidationSeverity.Warning,
                            Message = "Multiple SharePoint items share this business key; the import may update the wrong item.",
                            SuggestedCorrection = "Deduplicate SharePoint items or refine the business key."
                        });
                    }

                    record.SimulatedAction = actionLookup.TryGetValue(
                        (sheetName, item.ExcelRowNumber),
                        out var act)
                        ? act
                        : ImportSimulationAction.Unknown;

                    // A missing business key is an Error only under FailImport; any other policy
                    // makes it a Warning. The message changes only under InsertAnyway.
                    if (record.SimulatedAction == ImportSimulationAction.SkipMissingBusinessKey)
                    {
                        var sev = importOptions.MissingKeyHandling == MissingKeyPolicy.FailImport
                            ? ImportValidationSeverity.Error
                            : ImportValidationSeverity.Warning;
                        record.Issues.Add(new ImportFieldValidationIssue
                        {
                            FieldName = "(business key)",
                            Severity = sev,
                            Message = importOptions.MissingKeyHandling == MissingKeyPolicy.InsertAnyway
                                ? "Business key is incomplete; row may create ambiguous data."
                                : "Business key is incomplete; row will be skipped or failed per policy.",
                            SuggestedCorrection = "Populate all business key columns."
                        });
                    }

                    // Under the Skip duplicate policy, a predicted update is turned into
                    // SkipDuplicatePolicy and flagged with a warning, so no update is reported for
                    // that row.
                    if (record.SimulatedAction == ImportSimulationAction.Update &&
                        importOptions.DuplicatePolicy == DuplicateRecordPolicy.Skip)
                    {
                        record.SimulatedAction = ImportSimulationAction.SkipDuplicatePolicy;
                        record.Issues.Add(new ImportFieldValidationIssue
                        {
                            FieldName = "(policy)",
                            Severity = ImportValidationSeverity.Warning,
                            Message = "Row matches an existing item but duplicate policy is Skip; row will not be updated.",
                            SuggestedCorrection = "Change duplicate policy to Update or remove the row."
                        });
                    }

                    // Severity is computed last, after every issue for the row has been added.
                    record.OverallSeverity = SummarizeRecordSeverity(record.Issues);
                    report.Records.Add(record);
                }
            }

            simPerRowStopwatch.Stop();
            _logger.LogInformation(
                "Pre-import row simulation completed in {ElapsedMs}ms for {RecordCount} record(s).",
                simPerRowStopwatch.ElapsedMilliseconds,
                report.Records.Count);

            // The total includes duplicate-skipped rows. It is set before finalization because the
            // error-rate check there reads it. The early-return paths never set it.
            report.TotalRecordsAnalyzed = report.Records.Count;
            report.BusinessKeyAnalysis = analysis;
            var finalizeStopwatch = Stopwatch.StartNew();
            FinalizeImportValidationReport(report, importOptions, analysis);
            finalizeStopwatch.Stop();
            _logger.LogInformation(
                "Pre-import validation finalize completed in {ElapsedMs}ms (records: {RecordCount}).",
                finalizeStopwatch.ElapsedMilliseconds,
                report.Records.Count);
            return report;
        }

        /// <summary>
        /// Counts records by severity and applies the configured blocking thresholds to the report.
        /// </summary>
        private static void FinalizeImportValidationReport(
            ImportValidationReport report,
            BusinessImportOptions importOptions,
            BusinessKeyAnalysisResult? analysis)
        {
            // Each record is counted once, under its OverallSeverity.
            var validCount = 0;
            var errorCount = 0;
            var warningCount = 0;

            foreach (var record in report.Records)
            {
                switch (record.OverallSeverity)
                {
                    case ImportValidationSeverity.Ok:
                        validCount++;
                        break;
                    case ImportValidationSeverity.Error:
                        errorCount++;
                        break;
                    case ImportValidationSeverity.Warning:
                        warningCount++;
                        break;
                }
            }

            report.ValidRecordCount = validCount;
            report.ErrorRecordCount = errorCount;
            report.WarningRecordCount = warningCount;

            // Missing keys block under FailImport only when an analysis exists. On the
            // early-return paths analysis is null, so this check does nothing there.
            if (importOptions.MissingKeyHandling == MissingKeyPolicy.FailImport &&
                analysis != null &&
                analysis.TotalMissingKeyItems > 0)
            {
                report.BlocksImport = true;
                report.BlockReason ??= "Missing business key policy is set to fail the import.";
            }

            // SkipPreImportValidationErrors turns off only the error and warning thresholds below.
            // Blocks set earlier, and the missing-key block above, still stand.
            if (!importOptions.SkipPreImportValidationErrors)
            {
                // A limit of zero or less makes any error row block. Otherwise the rate check runs
                // only when rows exist and the limit is under 100. For example, with a limit of
                // 2.0 an ErrorRecordPercent of 2.5 blocks, and with a limit of 5.0 it passes.
                if (report.ErrorRecordCount > 0 && importOptions.MaxAllowedErrorRecordPercent <= 0d)
                {
                    report.BlocksImport = true;
                    report.BlockReason ??= "One or more rows have validation errors.";
                }
                else if (report.TotalRecordsAnalyzed > 0 &&
                         importOptions.MaxAllowedErrorRecordPercent < 100d &&
                         report.ErrorRecordPercent > importOptions.MaxAllowedErrorRecordPercent)
                {
                    report.BlocksImport = true;
                    report.BlockReason ??=
                        $"Error rate {report.ErrorRecordPercent:F1}% exceeds allowed {importOptions.MaxAllowedErrorRecordPercent:F1}%.";
                }

                // Warning rows include in-file duplicates, ambiguous keys and skips from the
                // duplicate policy, so any of these blocks when AllowProceedWithWarnings is false.
                if (!importOptions.AllowProceedWithWarnings && report.WarningRecordCount > 0)
                {
                    report.BlocksImport = true;
                    report.BlockReason ??= "Warnings are configured to block import.";
                }
            }

            // The fallback guarantees that a blocked report always carries a non-empty reason,
            // even if BlockReason was empty.
            if (report.BlocksImport && string.IsNullOrEmpty(report.BlockReason))
            {
                report.BlockReason = "Validation did not pass configured thresholds.";
            }
        }

        /// <summary>
        /// Returns the most severe level found among the issues of a record.
        /// </summary>
        private static ImportValidationSeverity SummarizeRecordSeverity(List<ImportFieldValidationIssue> issues)
        {
            // Error outranks Warning, and Warning outranks Ok. An empty issue list gives Ok.
            if (issues.Any(i => i.Severity == ImportValidationSeverity.Error))
            {
                return ImportValidationSeverity.Error;
            }

            if (issues.Any(i => i.Severity == ImportValidationSeverity.Warning))
            {
                return ImportValidationSeverity.Warning;
            }

            return ImportValidationSeverity.Ok;
        }
    }
}
