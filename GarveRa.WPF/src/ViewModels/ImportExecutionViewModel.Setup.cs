/*
 * Sets up the Step 7 import view model: it wires services into the constructor, raises
 * notifications for derived banner and failure properties, offers template saving, and warns about
 * locked import files. Signature strings are built from import paths, per-file mappings, the
 * target list, business keys, row ranges, the license row cap and duplicate options. When a
 * freshly built signature equals the stored one, the cached SharePoint items and columns are
 * returned instead of calling the import service again. File-access checks continue off the UI
 * thread after awaits with ConfigureAwait(false), so they update the warning collection through
 * the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using GarveRa.WPF.Licensing;
using GarveRa.Licensing.Contracts;
using GarveRa.Services.Services.Import;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using GarveRa.WPF.ViewModels.Templates;
using GarveRa.WPF.Models.Templates;
using IImportService = GarveRa.Services.Services.Import.IImportService;
using TelrenorImportDomain = Telrenor.SharePointImport;
#pragma warning disable CS0436

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// ViewModel for Import Execution (Step 7)
/// Handles import execution, progress tracking, and results display
/// </summary>
public partial class ImportExecutionViewModel : ObservableObject
{
    [ObservableProperty]
    private string _statusMessage = "Ready to begin";

    [ObservableProperty]
    private string _currentStep = "Not Started";

    [ObservableProperty]
    private string _currentOperation = "";

    [ObservableProperty]
    private string _batchStatus = "";

    [ObservableProperty]
    private ObservableCollection<string> _recentErrors = new();

    [ObservableProperty]
    private ObservableCollection<string> _recentWarnings = new();

    [ObservableProperty]
    private string _executionSummary = "";

    /// <summary>Shown on the pre-import "Analysis Complete" step; includes duplicate and empty business-key summary.</summary>
    [ObservableProperty]
    private string _businessKeyAnalysisSummary = "";

    [ObservableProperty]
    private bool _canStartImport = true;

    [ObservableProperty]
    private string _elapsedTime = "0.0s";

    /// <summary>
    /// The constructor hooks CollectionChanged on the instance present at construction to refresh
    /// four derived failure properties; assigning a new collection to this property would leave
    /// those notifications on the old instance.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FailedItemRow> _failedItems = new();

    [ObservableProperty]
    private string _preImportValidationSummary = string.Empty;

    /// <summary>
    /// Same rule as FailedItems: the constructor's handler that raises HasPreImportGridRows is
    /// attached only to the initial instance.
    /// </summary>
    [ObservableProperty]
    private BulkObservableCollection<PreImportValidationRecordRow> _preImportValidationRecords = new();

    /// <summary>Full list from last analysis; grid shows <see cref="PreImportValidationRecords"/> after local filter (avoids Telerik AutoGenerateColumns reset on bulk+filter updates).</summary>
    private List<PreImportValidationRecordRow> _allPreImportValidationRecords = new();

    [ObservableProperty]
    private string _preImportValidationFilterText = string.Empty;

    /// <summary>Customer-facing line about the preview row cap during import; line 2 shows file name, sheet, total rows (file fit), and rows imported vs limit (<see cref="ImportRowLimitNoticeFormatter"/>).</summary>
    [ObservableProperty]
    private string _importRowLimitNoticeText = string.Empty;

    /// <summary>Short status for busy-state banner on Step 7 (analysis / import progress).</summary>
    [ObservableProperty]
    private string _preImportAnalysisStatus = string.Empty;

    /// <summary>Pre-import analysis progress: stage name and % (file + optional worksheet row counting).</summary>
    [ObservableProperty]
    private string _preImportProgressMessage = string.Empty;

    [ObservableProperty]
    private string _importFileAccessWarningMessage = string.Empty;

    /// <summary>
    /// Filled by ApplyImportFileAccessWarning with distinct, case-insensitively sorted file names;
    /// it is mutated only through the dispatcher.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _busyImportFileNames = new();

    /// <summary>Serializes Step 7 import-readiness prep (validation + list download) when <see cref="StartImportCommand"/> overlaps preview or another import pass.</summary>
    private readonly SemaphoreSlim _step7ReadinessSemaphore = new(1, 1);
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Tuple equality compares both members by value, so the same path and row added twice is
    /// stored once; path text is compared case-sensitively.
    /// </summary>
    private readonly HashSet<(string Path, int Row)> _failedImportDedupeKeys = new();
    private readonly HashSet<SuccessfulItemKey> _resumeSucceededItemKeys = new();
    private readonly HashSet<SuccessfulItemKey> _resumeFailedItemKeys = new();
    public ImportExecutionViewModel(
        ILogger<ImportExecutionViewModel> logger,
        IImportService importService,
        ILicenseService licenseService,
        ISubscriptionEntitlementSource subscriptionEntitlementSource,
        GarveRa.WPF.Services.IAuthenticationService authenticationService,
        IAccessTokenProvider accessTokenProvider,
        WizardData wizardData,
        IWizardTemplateService wizardTemplateService,
        IImportFileAccessProbe importFileAccessProbe,
        ILogger<SaveTemplatePanelViewModel> saveTemplatePanelLogger)
    {
        _logger = logger;
        _importService = importService;
        _licenseService = licenseService;
        _subscriptionEntitlementSource = subscriptionEntitlementSource;
        _authenticationService = authenticationService;
        _accessTokenProvider = accessTokenProvider;
        _wizardData = wizardData;
        _wizardTemplateService = wizardTemplateService;
        _importFileAccessProbe = importFileAccessProbe;
        _saveTemplatePanelLogger = saveTemplatePanelLogger;

        // The feature-gate delegate is evaluated each time the panel asks, so a license change
        // after construction is still seen; the save delegate goes through
        // BuildAndSaveImportTemplateAsync.
        SaveTemplatePanel = new SaveTemplatePanelViewModel(
            wizardTemplateService,
            saveTemplatePanelLogger,
            WizardTemplateKind.Import,
            name => BuildAndSaveImportTemplateAsync(name),
            () => _licenseService.IsFeatureEnabled(AppFeature.UserTemplates));
        // The handler only queues work on the dispatcher, so it can be raised from any thread.
        _subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChangedForSaveTemplateOffer;

        // BannerSubtitle is derived from RecentWarnings, so every add, remove or clear must
        // re-notify it.
        RecentWarnings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(BannerSubtitle));
        FailedItems.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasFailedItems));
            OnPropertyChanged(nameof(MostCommonFailureSummary));
            OnPropertyChanged(nameof(HasMostCommonFailureSummary));
            OnPropertyChanged(nameof(ShowEmptyFailedSection));
        };
        PreImportValidationRecords.CollectionChanged += (_, _) =>
            OnPropertyChanged(nameof(HasPreImportGridRows));
        // Computes the row-cap notice once from the current license; later entitlement changes
        // need an explicit RefreshImportRowLimitNotice call.
        RefreshImportRowLimitNotice();
    }

    private void OnSubscriptionEntitlementsChangedForSaveTemplateOffer(object? sender, EventArgs e)
    {
        // InvokeAsync queues the update and returns without waiting; if Application.Current is
        // null nothing is queued.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // This handler only turns the offer off; it does not set CanOffer back to true when
            // the feature becomes enabled, and the panel is then asked to refresh its UI either
            // way.
            if (!_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
                SaveTemplatePanel.CanOffer = false;
            SaveTemplatePanel.RaiseOfferUiAfterLicenseMayHaveChanged();
        });
    }

    /// <summary>
    /// Builds an unsaved snapshot with an empty name, a fresh id and the same UtcNow for both
    /// timestamps; any exception while snapshotting yields null, so callers must handle null.
    /// </summary>
    public ImportTemplate? BuildTemplateDraft()
    {
        try
        {
            var now = DateTime.UtcNow;
            return WizardTemplateSnapshots.BuildImportTemplate(_wizardData, string.Empty, Guid.NewGuid(), now, now);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Used as the panel's save callback; it always generates a new id and reads UtcNow twice,
    /// unlike ExecuteSaveTemplateAsync, which reuses an existing template's identity.
    /// </summary>
    private async Task BuildAndSaveImportTemplateAsync(string name)
    {
        var t = WizardTemplateSnapshots.BuildImportTemplate(_wizardData, name, Guid.NewGuid(), DateTime.UtcNow, DateTime.UtcNow);
        await _wizardTemplateService.SaveAsync(t);
    }

    /// <summary>
    /// Upserts by name: saving "Monthly" when "monthly" already exists matches case-insensitively
    /// and reuses that template's id and creation date, with the modified time set to now; with no
    /// match, a new id is used and both dates are now.
    /// </summary>
    public async Task ExecuteSaveTemplateAsync(string name)
    {
        var existing = (await _wizardTemplateService.LoadImportTemplatesAsync().ConfigureAwait(false))
            .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        var id = existing?.Id ?? Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdDate = existing?.CreatedDate ?? now;
        var snapshot = WizardTemplateSnapshots.BuildImportTemplate(_wizardData, name, id, now, createdDate);
        // Because of ConfigureAwait(false), code after this await may run off the UI thread.
        await _wizardTemplateService.SaveAsync(snapshot).ConfigureAwait(false);
    }

    /// <summary>Recomputes cap notice visibility and copy (e.g. after subscription entitlements refresh).</summary>
    public void RefreshImportRowLimitNotice()
    {
        // The formatter returns both visibility and text, so the two properties are always set
        // together.
        var (show, text) = ImportRowLimitNoticeFormatter.Build(_licenseService);
        ShowImportRowLimitNotice = show;
        ImportRowLimitNoticeText = text;
    }

    /// <summary>
    /// Only the final extension counts: "data.CSV" is true, while "data.csv.xlsx" is false.
    /// </summary>
    private static bool IsCsvImportFile(string filePath) =>
        string.Equals(Path.GetExtension(filePath), ".csv", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyList<string> GetImportSourcePaths() => _wizardData.GetEffectiveImportFilePaths();

    /// <summary>
    /// Mutates an observable collection, so it must run on the UI thread; callers reach it through
    /// Dispatcher.Invoke.
    /// </summary>
    private void ApplyImportFileAccessWarning(IReadOnlyList<string> busyFileDisplayNames)
    {
        var names = busyFileDisplayNames
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        BusyImportFileNames.Clear();
        foreach (var name in names)
        {
            BusyImportFileNames.Add(name);
        }

        // The singular or plural wording depends on the distinct count, so ["A.xlsx","a.xlsx"]
        // gives one name and the singular message.
        ImportFileAccessWarningMessage = names.Count == 1
            ? "An import file is in use by another program. Close it, then click Reload files."
            : "One or more import files are in use by another program. Close them, then click Reload files.";
        ShowImportFileAccessWarning = true;
    }

    private void ClearImportFileAccessWarning()
    {
        ShowImportFileAccessWarning = false;
        BusyImportFileNames.Clear();
    }

    /// <summary>
    /// Re-probes every file first: if any is busy, CheckImportFilesReadableAsync has already shown
    /// the banner and this returns. Only when all files read fine does it try to pull a single path
    /// out of the exception.
    /// </summary>
    private async Task ShowBusyFileBannerAsync(Exception exception)
    {
        if (!await CheckImportFilesReadableAsync().ConfigureAwait(false))
        {
            return;
        }

        var busyPath = _importFileAccessProbe.TryExtractBusyFilePath(exception);
        if (string.IsNullOrWhiteSpace(busyPath))
        {
            return;
        }

        // Only the file name is shown, not the full path.
        var displayName = Path.GetFileName(busyPath);
        Application.Current.Dispatcher.Invoke(() => ApplyImportFileAccessWarning(new[] { displayName }));
    }

    /// <summary>Returns false when files cannot be read; shows or clears the file-access warning accordingly.</summary>
    private async Task<bool> CheckImportFilesReadableAsync()
    {
        // Paths are normalized and blanks dropped before probing; an empty list counts as readable
        // and clears any warning.
        var paths = GetImportSourcePaths()
            .Select(WizardData.NormalizeImportFilePath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        if (paths.Count == 0)
        {
            Application.Current.Dispatcher.Invoke(ClearImportFileAccessWarning);
            return true;
        }

        // After this await the method may be on a pool thread, which is why each UI change below
        // goes through Dispatcher.Invoke.
        var busy = await _importFileAccessProbe.GetBusyDisplayNamesAsync(paths).ConfigureAwait(false);
        if (busy.Count == 0)
        {
            Application.Current.Dispatcher.Invoke(ClearImportFileAccessWarning);
            return true;
        }

        Application.Current.Dispatcher.Invoke(() => ApplyImportFileAccessWarning(busy));
        return false;
    }

    /// <summary>
    /// Layout per file: normalized path, U+001E, then sorted key=value; pairs, then U+001F.
    /// Mappings are sorted so dictionary order cannot change the result, but file order is kept, so
    /// reordering files changes the signature.
    /// </summary>
    private string BuildImportCacheSignature()
    {
        var paths = GetImportSourcePaths();
        var perFile = _wizardData.GetColumnMappingsByPathForImportService();
        var sb = new StringBuilder();
        foreach (var p in paths)
        {
            var norm = WizardData.NormalizeImportFilePath(p);
            sb.Append(norm).Append('\u001e');
            // Mappings are looked up by normalized path; a file with no entry contributes only its
            // path and separators.
            if (perFile.TryGetValue(norm, out var m))
            {
                foreach (var kv in m.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
                }
            }

            sb.Append('\u001f');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the service's task without awaiting, so exceptions surface to the caller's await.
    /// </summary>
    private Task<Dictionary<string, ListColumnsAndItemsResult>> LoadMergedImportDataAsync(
        Action<ImportFileReadProgress>? fileProgress = null)
    {
        var paths = GetImportSourcePaths().ToList();
        var perFile = _wizardData.GetColumnMappingsByPathForImportService();
        return _importService.ImportMergeMappedSourceFilesAsync(paths, perFile, fileProgress);
    }

    /// <summary>Applies tier preview cap after optional 1-based row limit (see <see cref="BusinessImportOptions.ImportRowRangeStartOrdinal"/>).</summary>
    private Dictionary<string, ListColumnsAndItemsResult> ApplyImportRowRangeAndLicenseCap(
        Dictionary<string, ListColumnsAndItemsResult> excelData,
        BusinessImportOptions importOptions)
    {
        // The row range is applied first and the license cap second, so the cap counts only rows
        // left inside the range.
        var afterRowRange = _importService.CloneAndApplyImportRowRange(excelData, importOptions);
        var maxRows = _licenseService.GetLimit(LicenseLimit.MaxImportRows);
        // With no limit, null is still passed through ApplyMaxTotalImportRows, so both branches
        // return the service's result.
        if (maxRows is null)
        {
            return _importService.ApplyMaxTotalImportRows(afterRowRange, null);
        }

        var totalBefore = CountTotalImportDataRows(afterRowRange);
        var capped = _importService.ApplyMaxTotalImportRows(afterRowRange, maxRows);
        var totalAfter = CountTotalImportDataRows(capped);
        // The log fires only when capping lowered the total, e.g. 2000 rows before and 1000 after
        // with limit 1000.
        if (totalAfter < totalBefore)
        {
            _logger.LogInformation(
                "License import row cap applied: {RowCountBefore} row(s) reduced to {RowCountAfter} (limit {MaxRows}).",
                totalBefore,
                totalAfter,
                maxRows.Value);
        }

        return capped;
    }

    /// <summary>
    /// Blocks with null Items count as zero rows.
    /// </summary>
    private static int CountTotalImportDataRows(Dictionary<string, ListColumnsAndItemsResult> excelData) =>
        excelData.Values.Sum(block => block.Items?.Count ?? 0);

    private static string FormatSheetNameForDisplay(string mergedKey)
    {
        if (string.IsNullOrWhiteSpace(mergedKey))
        {
            return string.Empty;
        }

        // Strips a three-digit prefix plus underscore: "002_Sheet1" becomes "Sheet1". "12_Sheet"
        // stays unchanged, and "001_" stays unchanged because length must exceed 4.
        if (mergedKey.Length > 4 && char.IsDigit(mergedKey[0]) && char.IsDigit(mergedKey[1]) && char.IsDigit(mergedKey[2]) && mergedKey[3] == '_')
        {
            return mergedKey[4..];
        }

        return mergedKey;
    }

    /// <summary>
    /// Changes when merged sheet data, column mappings per file, or SharePoint target changes — used to reuse validation and list fetch between pre-import and import.
    /// </summary>
    private string BuildStep7ProcessingSignature()
    {
        // Includes the file paths and mappings as well as every option that affects processing, so
        // changing any of them gives a new string and forces validation and list data to be
        // rebuilt.
        var fileSig = BuildImportCacheSignature();
        var list = _wizardData.SelectedSharePointList;
        var siteId = list?.SiteId ?? string.Empty;
        var listId = list?.Id ?? string.Empty;
        // Null options fall back to defaults so the signature can still be built.
        var options = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
        var businessKeys = string.Join(
            '\u001e',
            options.BusinessKeyColumns.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        var rowRanges = new StringBuilder();
        // Null ordinals append nothing, while the U+001E separators are still written, so "start
        // only" and "end only" produce different strings.
        rowRanges.Append(options.ImportRowRangeStartOrdinal).Append('\u001e').Append(options.ImportRowRangeEndOrdinal).Append('\u001e');
        if (options.ImportRowRangeBySourceFilePath?.Count > 0)
        {
            // Per-file ranges are sorted by path, case-insensitively, so dictionary order does not
            // affect the signature.
            foreach (var kv in options.ImportRowRangeBySourceFilePath.OrderBy(static kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                rowRanges.Append(kv.Key).Append('=').Append(kv.Value.StartOrdinal).Append(',').Append(kv.Value.EndOrdinal).Append(';');
            }
        }

        // Including the license row limit means a tier change invalidates reuse, since the cap
        // alters which rows are processed.
        var licenseMaxImportRows = _licenseService.GetLimit(LicenseLimit.MaxImportRows)?.ToString() ?? string.Empty;

        var dup = new StringBuilder();
        if (options.InFileDuplicateManualDecisions is { Count: > 0 })
        {
            foreach (var kv in options.InFileDuplicateManualDecisions.OrderBy(static kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Resolution is written as its integer value, and a null KeepRowKey as empty text.
                dup.Append(kv.Key).Append('=').Append((int)kv.Value.Resolution).Append(',').Append(kv.Value.KeepRowKey ?? string.Empty).Append(';');
            }
        }

        // U+007F separates top-level segments, which differs from the U+001E, U+001F, '=' and ';'
        // used inside the file and row-range segments.
        const string segmentSeparator = "\u007f";
        ReadOnlySpan<string> step7SignatureSegments =
        [
            fileSig,
            siteId,
            listId,
            businessKeys,
            rowRanges.ToString(),
            licenseMaxImportRows,
            options.InFileDuplicateHandling.ToString(),
            options.DuplicatePolicy.ToString(),
            options.MissingKeyHandling.ToString(),
            options.TrimWhitespace.ToString(),
            ((int)options.TextCasing).ToString(),
            options.ReplaceExistingValues.ToString(),
            options.OnlyReplaceIfNotEmpty.ToString(),
            dup.ToString()
        ];
        return string.Join(segmentSeparator, step7SignatureSegments);
    }

    /// <summary>SharePoint list rows + columns only — used to reuse Graph download across pre-import and import when Excel / mapping signature unchanged (avoids a second full Excel read purely for auth prompts).</summary>
    private string BuildSharePointListDataCacheSignature()
    {
        // Narrower than the Step 7 signature: only the site, the list and the business keys count,
        // so editing mappings or options does not force a new Graph download.
        var list = _wizardData.SelectedSharePointList;
        var siteId = list?.SiteId ?? string.Empty;
        var listId = list?.Id ?? string.Empty;
        var keys = string.Join(
            '\u001e',
            (_wizardData.BusinessImportOptions?.BusinessKeyColumns ?? new List<string>())
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        // Business keys are sorted case-insensitively, so selecting the same keys in a different
        // order reuses the cache.
        return $"{siteId}\u001f{listId}\u001f{keys}";
    }

    /// <summary>Clears Graph snapshot + per-list columns caches (downloaded rows, schema, list dictionary) and lookup workbook cache after an add error.</summary>
    private void ClearSharePointImportSnapshotCaches(string? invalidateListColumnsSiteId = null, string? invalidateListColumnsListId = null)
    {
        // Resets both the list snapshot and the lookup and validation caches held here; the
        // service's own column cache is cleared only when both ids are non-blank.
        _cachedSharePointListItems = null;
        _cachedSharePointListColumns = null;
        _cachedSharePointDataSignature = null;
        _cachedLookupResolvedExcel = null;
        _cachedLookupResolvedSignature = null;
        _cachedRequiredColumnsValidation = null;
        _cachedRequiredColumnsSignature = null;

        if (!string.IsNullOrWhiteSpace(invalidateListColumnsSiteId) && !string.IsNullOrWhiteSpace(invalidateListColumnsListId))
        {
            _importService.InvalidateListColumnsCache(invalidateListColumnsSiteId, invalidateListColumnsListId);
        }
    }

    /// <summary>
    /// Reuses in-memory snapshot when the SharePoint context signature matches (pre-import + execute).
    /// </summary>
    private async Task<(List<ItemInfo> Items, List<ColumnInfo> Columns)> GetOrLoadSharePointListBusinessKeySnapshotAsync(
        string accessToken,
        bool assumeAccessTokenAlreadyValidated,
        CancellationToken cancellationToken,
        IProgress<SharePointItemsDownloadProgress>? downloadProgress = null)
    {
        var sig = BuildSharePointListDataCacheSignature();
        // A cache hit requires an ordinal signature match and both cached lists to be non-null.
        if (string.Equals(sig, _cachedSharePointDataSignature, StringComparison.Ordinal) &&
            _cachedSharePointListItems != null &&
            _cachedSharePointListColumns != null)
        {
            return (_cachedSharePointListItems, _cachedSharePointListColumns);
        }

        var list = _wizardData.SelectedSharePointList;
        var siteId = list!.SiteId;
        var listId = list.Id;
        // Every field is loaded, not only the key columns, so that matched items carry the values
        // the import would replace and existing values can be kept.
        var items = await _importService.GetListItemsByColumnsAsync(accessToken, siteId, listId, null, assumeAccessTokenAlreadyValidated, downloadProgress, cancellationToken);
        var columns = await _importService.GetListColumnsAsync(accessToken, siteId, listId, assumeAccessTokenAlreadyValidated);

        // The cache is stored only after both downloads finish; if either call throws, the
        // previous cache stays as it was.
        _cachedSharePointDataSignature = sig;
        _cachedSharePointListItems = items;
        _cachedSharePointListColumns = columns;
        return (items, columns);
    }

    /// <summary>
    /// Shares the cache fields and signature of GetOrLoadSharePointListBusinessKeySnapshotAsync,
    /// but downloads only the business-key columns, so whichever method fills the cache first
    /// determines which item fields the other gets back on a hit.
    /// </summary>
    private async Task<(List<ItemInfo> Items, List<ColumnInfo> Columns)> EnsureStep7DataLoadedAsync(
        string accessToken,
        bool assumeAccessTokenAlreadyValidated,
        IProgress<SharePointItemsDownloadProgress>? downloadProgress,
        CancellationToken cancellationToken)
    {
        // Checked before the cache lookup, so a cancelled token throws even when cached data
        // exists.
        cancellationToken.ThrowIfCancellationRequested();
        var dataSignature = BuildSharePointListDataCacheSignature();
        if (_cachedSharePointListItems != null &&
            _cachedSharePointListColumns != null &&
            string.Equals(_cachedSharePointDataSignature, dataSignature, StringComparison.Ordinal))
        {
            return (_cachedSharePointListItems, _cachedSharePointListColumns);
        }

        // Unlike the other loader, a missing list raises a descriptive InvalidOperationException.
        var selectedList = _wizardData.SelectedSharePointList
            ?? throw new InvalidOperationException("Selected SharePoint list is not set in wizard data.");
        // Null options or null keys become an empty column list for the download.
        var businessKeyColumns = _wizardData.BusinessImportOptions?.BusinessKeyColumns?.ToList() ?? new List<string>();

        // Columns are fetched before items here, the reverse of the order in
        // GetOrLoadSharePointListBusinessKeySnapshotAsync.
        var listColumns = await _importService.GetListColumnsAsync(
                accessToken,
                selectedList.SiteId,
                selectedList.Id,
                assumeAccessTokenAlreadyValidated);

        var listItems = await _importService.GetListItemsByColumnsAsync(
                accessToken,
                selectedList.SiteId,
                selectedList.Id,
                businessKeyColumns,
                assumeAccessTokenAlreadyValidated,
                downloadProgress,
                cancellationToken);

        // The signature is written last, after both downloads succeed, so a failed or cancelled
        // download never leaves a signature paired with stale lists.
        _cachedSharePointListItems = listItems;
        _cachedSharePointListColumns = listColumns;
        _cachedSharePointDataSignature = dataSignature;

        return (listItems, listColumns);
    }
}
