/*
 * Builds the column-mapping step of an import wizard. For each selected CSV or Excel file it reads
 * the headers and the types inferred from the first data row, fetches the selected SharePoint
 * list's columns and type metadata, and shows one card of mapping rows per file.
 * LoadMappingDataAsync runs the whole path: it checks the list and the files, probes for locked
 * files, rebuilds the cards, loads field options, then fills each card from the JSON store, the
 * wizard's saved map, or suggestions. Every row edit re-derives type notes, validity flags and
 * HasValidMapping, then writes the card back to WizardData, and to the JSON store when the card is
 * valid. _requiredGraphFieldKeys and _sharePointMetadataByFieldKey are shared by row building,
 * validation and persistence, so field options must load before any file's rows are built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.File;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Licensing;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.ViewModels
{
    public partial class ImportMappingViewModel : ObservableObject
    {
        private readonly ILogger<ImportMappingViewModel> _logger;
        /// <summary>
        /// Shared wizard state: the selected list, the effective import paths and the per-file
        /// header-to-field-key maps. It is read during loading and written by every call to
        /// PersistFileMappingsToWizard.
        /// </summary>
        private readonly WizardData _wizardData;
        private readonly ISharePointColumnService _sharePointColumnService;
        private readonly IAuthenticationService _authenticationService;
        private readonly IExcelDataService _excelDataService;
        private readonly IFileService _fileService;
        /// <summary>
        /// Keyed by an id built from the normalized path, site id and list id. It is read when a
        /// card is restored and written only for cards that pass IsFileMappingValid.
        /// </summary>
        private readonly IColumnMappingJsonStore _columnMappingJsonStore;
        private readonly ILicenseService _licenseService;
        private readonly ISubscriptionEntitlementSource _subscriptionEntitlementSource;
        /// <summary>Set while <see cref="LoadMappingDataAsync"/> runs so row changes made during loading are not persisted.</summary>
        public bool IsMappingShellLoading { get; private set; }
        /// <summary>
        /// Asked before the cards are rebuilt, so a locked file stops the load before any existing
        /// card is cleared.
        /// </summary>
        private readonly IImportFileAccessProbe _importFileAccessProbe;
        /// <summary>
        /// True only when nothing is loading, at least one card exists and every card passes
        /// IsFileMappingValid. It changes only through SetHasValidMapping, which also logs the
        /// change.
        /// </summary>
        [ObservableProperty]
        private bool _hasValidMapping;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _showImportRowLimitNotice;

        [ObservableProperty]
        private bool _showImportFileAccessWarning;

        /// <summary>
        /// In this class it only feeds IsBusyOverlayVisible; nothing here sets it.
        /// </summary>
        [ObservableProperty]
        private bool _isPreparingUi;

        /// <summary>
        /// Graph field keys of required mappable columns, refilled by
        /// LoadSharePointFieldOptionsAsync. When it is empty, CreateMappingRowsForFile builds only
        /// optional rows and every required-field check below is skipped.
        /// </summary>
        private readonly HashSet<string> _requiredGraphFieldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Links each subscribed row to its card so the single shared PropertyChanged handler can
        /// find which card to revalidate and persist. Entries are added in SubscribeRow and removed
        /// in UnsubscribeFileRows or UnsubscribeAllMappingRows.
        /// </summary>
        private readonly Dictionary<ImportColumnMappingRow, MappingFileListItem> _rowToFileItem = new();
        /// <summary>
        /// Replaced on every field-options load. A target key missing here gets a "—" type display
        /// and is skipped by the type-mismatch check in IsFileMappingValid.
        /// </summary>
        private IReadOnlyDictionary<string, SharePointColumnMetadata> _sharePointMetadataByFieldKey =
            new Dictionary<string, SharePointColumnMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One entry per import file, shown as a card.</summary>
        [ObservableProperty]
        private ObservableCollection<MappingFileListItem> _mappingFileItems = new();

        /// <summary>
        /// Full pick list: "(Do not import)" with an empty key first, then one entry per distinct
        /// graph key, sorted by display name.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SharePointFieldPickItem> _sharePointFieldOptions = new();

        /// <summary>
        /// Holds every entry of the full list except "(Do not import)". It is the first place
        /// LookupSharePointFieldDisplayLabelForGraphKey searches for a label.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SharePointFieldPickItem> _sharePointFieldOptionsRequired = new();

        /// <summary>
        /// "(Do not import)" plus the keys not in _requiredGraphFieldKeys. One instance of this
        /// collection is shared as the target options of every optional row on every card.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SharePointFieldPickItem> _sharePointFieldOptionsOptional = new();

        /// <summary>
        /// Filled once in the constructor with every enum value and shared by all rows as their
        /// type choices.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SharePointColumnType> _fileColumnSharePointTypeOptions = new();

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private string _importRowLimitNoticeText = string.Empty;

        [ObservableProperty]
        private string _importFileAccessWarningMessage = string.Empty;

        /// <summary>
        /// Distinct, case-insensitively sorted names of locked files for the warning banner. It is
        /// emptied only by ClearMappingUiShell.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _busyImportFileNames = new();

        public ImportMappingViewModel(
            ILogger<ImportMappingViewModel> logger,
            WizardData wizardData,
            ISharePointColumnService sharePointColumnService,
            IAuthenticationService authenticationService,
            IExcelDataService excelDataService,
            IFileService fileService,
            IColumnMappingJsonStore columnMappingJsonStore,
            ILicenseService licenseService,
            ISubscriptionEntitlementSource subscriptionEntitlementSource,
            IImportFileAccessProbe importFileAccessProbe)
        {
            _logger = logger;
            _wizardData = wizardData;
            _sharePointColumnService = sharePointColumnService;
            _authenticationService = authenticationService;
            _excelDataService = excelDataService;
            _fileService = fileService;
            _columnMappingJsonStore = columnMappingJsonStore;
            _licenseService = licenseService;
            _subscriptionEntitlementSource = subscriptionEntitlementSource;
            _importFileAccessProbe = importFileAccessProbe;
            // Enum.GetValues lists the values in declaration order, so the type picker follows the
            // enum's order.
            foreach (SharePointColumnType t in Enum.GetValues<SharePointColumnType>())
                FileColumnSharePointTypeOptions.Add(t);

            // The notice is also recomputed at the start of every load, so it follows the license
            // service's state each time the step is loaded.
            RefreshImportRowLimitNotice();
        }

        /// <summary>
        /// The formatter returns both the visibility flag and the text, and both properties are set
        /// together.
        /// </summary>
        private void RefreshImportRowLimitNotice()
        {
            (bool show, string text) = ImportRowLimitNoticeFormatter.Build(_licenseService);
            ShowImportRowLimitNotice = show;
            ImportRowLimitNoticeText = text;
        }

        /// <summary>
        /// Runs the action inline when there is no WPF Application or the caller is already on the
        /// dispatcher thread. Otherwise it blocks on a synchronous Invoke. The loaders await with
        /// ConfigureAwait(false) and may resume on a pool thread, so every change to a bound
        /// collection goes through here.
        /// </summary>
        private static void ExecuteOnUiThread(Action action)
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }

        /// <summary>
        /// Resets the warning, busy names, field options, required keys and cards. With a path list
        /// it then adds one empty card per normalized path. Rows are unsubscribed first because
        /// UnsubscribeAllMappingRows walks MappingFileItems, which is cleared a few steps later.
        /// </summary>
        private void ClearMappingUiShell(IReadOnlyList<string>? effectivePathsToRepopulate = null)
        {
            ExecuteOnUiThread(() =>
            {
                ShowImportFileAccessWarning = false;
                BusyImportFileNames.Clear();
                UnsubscribeAllMappingRows();
                SharePointFieldOptions.Clear();
                SharePointFieldOptionsRequired.Clear();
                SharePointFieldOptionsOptional.Clear();
                // Stays empty until LoadSharePointFieldOptionsAsync refills it. A load that stops
                // early for lack of a token therefore leaves no required keys.
                _requiredGraphFieldKeys.Clear();
                MappingFileItems.Clear();
                if (effectivePathsToRepopulate == null)
                {
                    return;
                }

                foreach (string raw in effectivePathsToRepopulate)
                {
                    // Both the seeding and the card use the normalized form, the same form
                    // PersistFileMappingsToWizard later normalizes to when it writes the card
                    // back.
                    string p = WizardData.NormalizeImportFilePath(raw);
                    _wizardData.SeedPerFileMappingsFromLegacyColumnMappings(p);
                    MappingFileItems.Add(new MappingFileListItem
                    {
                        FullPath = p,
                        DisplayName = Path.GetFileName(p),
                    });
                }
            });
        }

        /// <summary>
        /// Removes duplicate names case-insensitively and sorts them, then appends to
        /// BusyImportFileNames without clearing it first. For example ["b.xlsx", "A.csv", "a.csv"]
        /// becomes ["A.csv", "b.xlsx"]: Distinct keeps the first spelling, and "a" sorts before
        /// "b".
        /// </summary>
        private void ApplyImportFileAccessWarning(IReadOnlyList<string> busyFileDisplayNames)
        {
            List<string> names = busyFileDisplayNames
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (string n in names)
                BusyImportFileNames.Add(n);
            // The count is taken after duplicates are removed, so two spellings of one file still
            // produce the singular message.
            ImportFileAccessWarningMessage = names.Count == 1
                ? "An import file is in use by another program. Close it, then click Reload files."
                : "One or more import files are in use by another program. Close them, then click Reload files.";
            ShowImportFileAccessWarning = true;
        }

        /// <summary>
        /// Enabled only while no load runs. OnIsLoadingChanged re-queries this state on every
        /// change of IsLoading.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanReloadImportFiles))]
        private async Task ReloadImportFilesAsync()
        {
            _logger.LogDebug("Reloading import files for column mapping");
            await LoadMappingDataAsync();
        }

        private bool CanReloadImportFiles() => !IsLoading;

        public async Task LoadMappingDataAsync()
        {
            // Set before anything else so that row events raised while cards are rebuilt update
            // validity but do not persist. It is cleared last, in the finally block.
            IsMappingShellLoading = true;
            try
            {
                RefreshImportRowLimitNotice();
                // Raises OnIsLoadingChanged: the reload command is disabled, the overlay shows,
                // and UpdateHasValidMapping reports false until the finally block clears the flag.
                IsLoading = true;
                StatusMessage = "Loading columns for mapping...";

                // Each early exit below leaves a status message and re-evaluates validity. The
                // finally block still runs after the return.
                var spList = _wizardData.SelectedSharePointList;
                if (spList == null)
                {
                    _logger.LogDebug("Column mapping load skipped: no SharePoint list selected");
                    ClearMappingUiShell();
                    StatusMessage = "Select a SharePoint list before mapping columns.";
                    UpdateHasValidMapping();
                    return;
                }

                List<string> effectivePaths = _wizardData.GetEffectiveImportFilePaths().ToList();
                // A single blank or missing path aborts the whole load. For example, with three
                // paths of which one was deleted, every card is cleared.
                if (effectivePaths.Count == 0 || effectivePaths.Any(p => string.IsNullOrWhiteSpace(p) || !File.Exists(p)))
                {
                    _logger.LogDebug(
                        "Column mapping load skipped: {FileCount} import path(s), missing or invalid file present",
                        effectivePaths.Count);
                    ClearMappingUiShell();
                    StatusMessage = "Select one or more data files before mapping columns.";
                    UpdateHasValidMapping();
                    return;
                }

                _logger.LogDebug(
                    "Column mapping load started: {FileCount} file(s), list={List}",
                    effectivePaths.Count,
                    spList.DisplayName);

                // Paths are normalized before probing, as they are when cards are built. Blank
                // results are dropped, although the check above has already rejected blank raw
                // paths.
                List<string> lockCheckPaths = effectivePaths
                    .Select(WizardData.NormalizeImportFilePath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToList();

                List<string> busyDisplayNames = await _importFileAccessProbe
                    .GetBusyDisplayNamesAsync(lockCheckPaths)
                    .ConfigureAwait(false);
                // On this exit the shell is not cleared, so the cards from the previous load stay
                // visible under the warning until a reload succeeds.
                if (busyDisplayNames.Count > 0)
                {
                    _logger.LogDebug(
                        "Column mapping load blocked: {BusyCount} import file(s) in use ({Files})",
                        busyDisplayNames.Count,
                        string.Join(", ", busyDisplayNames));
                    ExecuteOnUiThread(() =>
                    {
                        ApplyImportFileAccessWarning(busyDisplayNames);
                        StatusMessage = "One or more import files are in use. Close them, then click Reload files.";
                    });
                    UpdateHasValidMapping();
                    return;
                }

                // The shell is rebuilt only after the lock check passes. Each card starts empty
                // and gets its rows in LoadMappingDataForFileAsync.
                ClearMappingUiShell(effectivePaths);

                string? accessToken = await _authenticationService.GetAccessTokenAsync();
                // Without a token the empty cards stay, and HasValidMapping ends false because a
                // card with no rows has no mapped targets.
                if (string.IsNullOrEmpty(accessToken))
                {
                    _logger.LogDebug("Column mapping load stopped: no access token");
                    StatusMessage = "Sign in to load SharePoint columns.";
                    UpdateHasValidMapping();
                    return;
                }

                // Must finish before any file is loaded: row building reads
                // _requiredGraphFieldKeys and the display labels, and validation reads the type
                // metadata.
                await LoadSharePointFieldOptionsAsync(accessToken);
                // Safe to index: effectivePaths was checked to be non-empty and the shell added
                // one card per path. The first card's path becomes the wizard's ExcelFilePath.
                ExecuteOnUiThread(() => { _wizardData.ExcelFilePath = MappingFileItems[0].FullPath; });

                // Files are loaded one after another. A locked or headerless file ends only its
                // own load, but any other exception stops the loop and reaches the catch below.
                foreach (MappingFileListItem fileItem in MappingFileItems)
                    await LoadMappingDataForFileAsync(fileItem).ConfigureAwait(false);

                ExecuteOnUiThread(() =>
                {
                    // The count is taken on the UI thread after every card has been processed,
                    // including cards left empty.
                    StatusMessage = MappingFileItems.Count == 0
                        ? "No import files to map."
                        : $"Column mapping ready for {MappingFileItems.Count} file(s). Review each card below.";
                    _logger.LogDebug(
                        "Column mapping load finished: {FileCount} file card(s), {FieldOptions} SharePoint field option(s)",
                        MappingFileItems.Count,
                        SharePointFieldOptions.Count);
                });
            }
            catch (Exception ex)
            {
                // Cards filled before the failure keep their rows, and the exception message is
                // shown in the status line.
                _logger.LogError(ex, "Failed to load column mapping data");
                ExecuteOnUiThread(() => { StatusMessage = $"Could not load mapping: {ex.Message}"; });
            }
            finally
            {
                // IsLoading is cleared before UpdateHasValidMapping, because that method returns
                // false while loading. IsMappingShellLoading is cleared last, so later row edits
                // persist again.
                ExecuteOnUiThread(() =>
                {
                    IsLoading = false;
                    UpdateHasValidMapping();
                    IsMappingShellLoading = false;
                });
            }
        }

        private async Task LoadSharePointFieldOptionsAsync(string accessToken)
        {
            // Reset first, so a failure in the calls below leaves empty metadata rather than the
            // previous list's types.
            _sharePointMetadataByFieldKey =
                new Dictionary<string, SharePointColumnMetadata>(StringComparer.OrdinalIgnoreCase);

            // Both the column list and the metadata are fetched for the list currently selected in
            // WizardData; the null-forgiving operator relies on LoadMappingDataAsync having
            // checked the selection.
            var listColumns = await _sharePointColumnService.GetListColumnsAsync(
                accessToken,
                _wizardData.SelectedSharePointList!.SiteId,
                _wizardData.SelectedSharePointList!.Id).ConfigureAwait(false);

            _sharePointMetadataByFieldKey = await _sharePointColumnService
                .GetSharePointColumnMetadataByFieldKeyAsync(
                    accessToken,
                    _wizardData.SelectedSharePointList!.SiteId,
                    _wizardData.SelectedSharePointList!.Id)
                .ConfigureAwait(false);

            var mappableColumns = listColumns
                .Where(SharePointImportColumnMapping.IsMappableColumn)
                .ToList();

            var requiredKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only mappable columns count. A required column that IsMappableColumn rejects never
            // becomes a locked row or a validation requirement.
            foreach (var c in mappableColumns.Where(c => c.IsRequired))
                requiredKeys.Add(SharePointImportColumnMapping.GetGraphFieldKey(c));

            var pickItems = new List<SharePointFieldPickItem>
            {
                new() { FieldKey = "", DisplayLabel = "(Do not import)" }
            };
            // Sorting by display name happens before duplicates are removed, so when two columns
            // share a graph key, the one whose display name sorts first supplies the label. The
            // label falls back to the internal Name when the display name is blank.
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in mappableColumns.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                string key = SharePointImportColumnMapping.GetGraphFieldKey(c);
                if (!seenKeys.Add(key))
                    continue;
                pickItems.Add(new SharePointFieldPickItem
                {
                    FieldKey = key,
                    DisplayLabel = string.IsNullOrWhiteSpace(c.DisplayName) ? c.Name : c.DisplayName
                });
            }

            // The lists are built off the UI thread and swapped in here in one dispatch, so bound
            // views never see a half-filled list.
            ExecuteOnUiThread(() =>
            {
                _requiredGraphFieldKeys.Clear();
                foreach (var k in requiredKeys)
                    _requiredGraphFieldKeys.Add(k);

                SharePointFieldOptions.Clear();
                foreach (var item in pickItems)
                    SharePointFieldOptions.Add(item);

                SharePointFieldOptionsRequired.Clear();
                foreach (var item in pickItems)
                {
                    // Excludes only the empty-key "(Do not import)" entry, so this list holds
                    // every mappable key, required or not.
                    if (!string.IsNullOrEmpty(item.FieldKey))
                        SharePointFieldOptionsRequired.Add(item);
                }

                SharePointFieldOptionsOptional.Clear();
                foreach (var item in pickItems)
                {
                    // Keys are trimmed before the lookup. The empty key always passes, which keeps
                    // "(Do not import)" first in the optional list.
                    string k = item.FieldKey?.Trim() ?? string.Empty;
                    if (string.IsNullOrEmpty(k) || !_requiredGraphFieldKeys.Contains(k))
                        SharePointFieldOptionsOptional.Add(item);
                }
            });

            _logger.LogDebug(
                "SharePoint columns for mapping: {Mappable} mappable, {Required} required, {Options} pick item(s)",
                mappableColumns.Count,
                requiredKeys.Count,
                pickItems.Count);
        }

        /// <summary>Loads Excel/CSV headers, resolves saved vs suggested mapping, and appends rows to <paramref name="fileItem"/>.</summary>
        private async Task LoadMappingDataForFileAsync(MappingFileListItem fileItem)
        {
            // Steps in order: check the file, read the headers, infer types, clear the card,
            // choose a source (JSON, then wizard map, then suggestions), and build the rows on the
            // UI thread. Each failure exits early with a status message and leaves the card empty.
            string path = fileItem.FullPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                _logger.LogDebug("Skipping mapping for missing file: {Path}", path);
                ExecuteOnUiThread(() =>
                {
                    UnsubscribeFileRows(fileItem);
                    StatusMessage = "Select a data file before mapping columns.";
                    UpdateHasValidMapping();
                });
                return;
            }

            IReadOnlyList<string> fileHeaders;
            try
            {
                // The extension alone decides the reader, compared case-insensitively: ".csv" goes
                // to the CSV service and anything else to the first Excel sheet.
                if (string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase))
                    fileHeaders = await _fileService.GetCsvColumnHeadersAsync(path).ConfigureAwait(false);
                else
                    fileHeaders = await _excelDataService.GetFirstSheetColumnHeadersAsync(path).ConfigureAwait(false);
            }
            catch (IOException exHeaders)
            {
                _logger.LogWarning(
                    exHeaders,
                    "Import file could not be read (may be in use): {Path}",
                    path);
                ExecuteOnUiThread(() =>
                {
                    ApplyImportFileAccessWarning(new[] { Path.GetFileName(path) });
                    StatusMessage = "One or more import files are in use. Close them, then click Reload files.";
                    UpdateHasValidMapping();
                });
                return;
            }

            if (fileHeaders.Count == 0)
            {
                _logger.LogDebug("No column headers in import file: {File}", Path.GetFileName(path));
                ExecuteOnUiThread(() =>
                {
                    // Clears any earlier rows, so a file that lost its header row shows an empty
                    // card rather than stale rows.
                    UnsubscribeFileRows(fileItem);
                    StatusMessage =
                        $"No column headers found in the source file ({Path.GetFileName(path)}).";
                    UpdateHasValidMapping();
                });
                return;
            }

            IReadOnlyDictionary<string, InferredFileColumnType> inferredByHeader;
            try
            {
                // A second read of the file. It can fail on its own even after the headers were
                // read, so it gets its own busy handling.
                inferredByHeader = await LoadInferredFileTypesForPathAsync(path).ConfigureAwait(false);
            }
            catch (IOException exInfer)
            {
                _logger.LogWarning(
                    exInfer,
                    "Import file could not be read for type inference (may be in use): {Path}",
                    path);
                ExecuteOnUiThread(() =>
                {
                    ApplyImportFileAccessWarning(new[] { Path.GetFileName(path) });
                    StatusMessage = "One or more import files are in use. Close them, then click Reload files.";
                    UpdateHasValidMapping();
                });
                return;
            }

            // Old rows are unsubscribed and cleared, together with the previous inferred types,
            // before the new types are copied in. The order matters because UnsubscribeFileRows
            // also clears InferredTypesByHeader.
            ExecuteOnUiThread(() => UnsubscribeFileRows(fileItem));
            // These types serve both row building and later changes of a row's file column in
            // ApplyFileColumnTypeFromInference.
            foreach (var kv in inferredByHeader)
                fileItem.InferredTypesByHeader[kv.Key] = kv.Value;

            var saved = _wizardData.GetColumnMappingsForImportFile(path);
            // Any non-null map counts as an entry, even an empty one. An empty map stops
            // suggestions and yields rows that all start as "(Do not import)".
            bool hasWizardMappingsEntry = saved != null;

            ColumnMappingFileDocument? persisted = null;
            SharePointListInfo? spList = _wizardData.SelectedSharePointList;
            if (spList != null &&
                !string.IsNullOrWhiteSpace(spList.SiteId) &&
                !string.IsNullOrWhiteSpace(spList.Id))
            {
                string mappingId = ColumnMappingIdHelper.BuildMappingId(path, spList.SiteId, spList.Id);
                // The boolean result is not used; only persisted rows, if any, affect what
                // follows.
                _columnMappingJsonStore.TryRead(mappingId, out persisted);
            }

            Dictionary<string, ColumnMappingRowPersistence>? persistedByHeader = null;
            var persistedRows = persisted?.Rows;
            // A JSON document counts only when it has rows. Headers are trimmed and indexed
            // case-insensitively, blank headers are skipped, and a later row with the same header
            // replaces an earlier one.
            if (persistedRows is { Count: > 0 })
            {
                persistedByHeader = new Dictionary<string, ColumnMappingRowPersistence>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in persistedRows)
                {
                    string key = r.FileColumnHeader?.Trim() ?? string.Empty;
                    if (!string.IsNullOrEmpty(key))
                        persistedByHeader[key] = r;
                }
            }

            // Full suggestions apply when neither JSON nor a wizard map exists. Partial ones apply
            // when JSON exists but the file now has a header it lacks, for example a new "Notes"
            // column added after the last save.
            bool suggestFull = persistedByHeader == null && !hasWizardMappingsEntry;
            bool suggestPartial = persistedByHeader != null &&
                                  fileHeaders.Any(h => !persistedByHeader.ContainsKey(h));
            // Used only in the log line below; the branches further down test the same conditions
            // directly.
            string mappingSource = persistedByHeader != null
                ? "json"
                : (hasWizardMappingsEntry
                    ? "wizard"
                    : "suggestions");
            _logger.LogDebug(
                "Mapping rows for {File}: {Headers} header(s), source={Source}, suggestFull={Full}, suggestPartial={Partial}",
                Path.GetFileName(path),
                fileHeaders.Count,
                mappingSource,
                suggestFull,
                suggestPartial);

            var suggestions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (suggestFull || suggestPartial)
            {
                // The list columns are fetched again here rather than reused from field loading.
                // Without a token, suggestions stay empty and the affected headers start unmapped.
                var accessToken = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
                if (!string.IsNullOrEmpty(accessToken) && spList is not null)
                {
                    var listColumns = await _sharePointColumnService.GetListColumnsAsync(
                        accessToken,
                        spList.SiteId,
                        spList.Id).ConfigureAwait(false);
                    var mappableColumns = listColumns
                        .Where(SharePointImportColumnMapping.IsMappableColumn)
                        .ToList();
                    suggestions = ColumnMappingSuggestionService.BuildSuggestions(mappableColumns, fileHeaders);
                }
            }

            // Priority is JSON first, then the wizard map, then suggestions. Only one branch runs,
            // and each ends with FinishMappingUiForLoadedFile.
            if (persistedByHeader != null)
            {
                ExecuteOnUiThread(() =>
                {
                    // One options collection per card, shared by all of that card's rows and
                    // listing the headers in file order.
                    ObservableCollection<string> fileColumnOptions = BuildFileColumnOptionsCollection(fileHeaders);
                    Dictionary<string, string> headerToTarget =
                        BuildHeaderToTargetFromPersisted(fileHeaders, persistedByHeader, suggestions);
                    Dictionary<string, SharePointColumnType> persistedTypes =
                        BuildPersistedFileColumnTypes(fileHeaders, persistedByHeader);
                    PopulateMappingRowsIntoFile(
                        fileItem,
                        fileColumnOptions,
                        fileHeaders,
                        headerToTarget,
                        persistedTypes);
                    FinishMappingUiForLoadedFile(path, fileItem, "restored from JSON");
                });
                return;
            }

            if (hasWizardMappingsEntry)
            {
                ExecuteOnUiThread(() =>
                {
                    ObservableCollection<string> fileColumnOptions = BuildFileColumnOptionsCollection(fileHeaders);
                    Dictionary<string, string> headerToTarget =
                        BuildHeaderToTargetFromWizard(saved!, fileHeaders);
                    PopulateMappingRowsIntoFile(fileItem, fileColumnOptions, fileHeaders, headerToTarget, null);
                    FinishMappingUiForLoadedFile(path, fileItem, "restored");
                });
                return;
            }

            ExecuteOnUiThread(() =>
            {
                ObservableCollection<string> fileColumnOptions = BuildFileColumnOptionsCollection(fileHeaders);
                Dictionary<string, string> headerToTarget =
                    BuildHeaderToTargetFromSuggestions(fileHeaders, suggestions);
                PopulateMappingRowsIntoFile(fileItem, fileColumnOptions, fileHeaders, headerToTarget, null);
                FinishMappingUiForLoadedFile(path, fileItem, "suggested");
            });
        }

        private static ObservableCollection<string> BuildFileColumnOptionsCollection(IReadOnlyList<string> fileHeaders)
        {
            // Headers are copied in file order, duplicates included.
            var fileColumnOptions = new ObservableCollection<string>();
            foreach (var h in fileHeaders)
                fileColumnOptions.Add(h);
            return fileColumnOptions;
        }

        /// <summary>
        /// A header present in JSON keeps its saved target even when that target is empty, so a
        /// saved "(Do not import)" is never replaced by a guess. Only headers missing from JSON
        /// take suggestions. For example, JSON {Name→Title, Age→null} and suggestions {Age→Years,
        /// City→Town} give Name→Title, Age→"", City→Town.
        /// </summary>
        private static Dictionary<string, string> BuildHeaderToTargetFromPersisted(
            IReadOnlyList<string> fileHeaders,
            Dictionary<string, ColumnMappingRowPersistence> persistedByHeader,
            Dictionary<string, string> suggestions)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in fileHeaders)
            {
                if (persistedByHeader.TryGetValue(h, out var row))
                    map[h] = row.SharePointFieldKey?.Trim() ?? string.Empty;
                else if (suggestions.TryGetValue(h, out var guess) && !string.IsNullOrWhiteSpace(guess))
                    map[h] = guess;
                else
                    map[h] = string.Empty;
            }

            return map;
        }

        /// <summary>
        /// Only headers found in JSON get an entry. Missing headers fall back to the inferred type
        /// when rows are created.
        /// </summary>
        private static Dictionary<string, SharePointColumnType> BuildPersistedFileColumnTypes(
            IReadOnlyList<string> fileHeaders,
            Dictionary<string, ColumnMappingRowPersistence> persistedByHeader)
        {
            var map = new Dictionary<string, SharePointColumnType>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in fileHeaders)
            {
                if (persistedByHeader.TryGetValue(h, out var row))
                    map[h] = row.FileColumnSharePointType;
            }

            return map;
        }

        /// <summary>
        /// Headers with no entry, or a blank one, start as "(Do not import)". Map keys that no
        /// longer match any current header are ignored.
        /// </summary>
        private static Dictionary<string, string> BuildHeaderToTargetFromWizard(
            Dictionary<string, string> wizardSavedMappings,
            IReadOnlyList<string> fileHeaders)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in fileHeaders)
            {
                if (wizardSavedMappings.TryGetValue(h, out var hit))
                    map[h] = string.IsNullOrWhiteSpace(hit) ? string.Empty : hit.Trim();
                else
                    map[h] = string.Empty;
            }

            return map;
        }

        private static Dictionary<string, string> BuildHeaderToTargetFromSuggestions(
            IReadOnlyList<string> fileHeaders,
            Dictionary<string, string> suggestions)
        {
            // Guesses are trimmed, and a blank guess becomes an empty target.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in fileHeaders)
                map[h] = suggestions.TryGetValue(h, out var guess) && !string.IsNullOrWhiteSpace(guess)
                    ? guess!.Trim()
                    : string.Empty;
            return map;
        }

        private void PopulateMappingRowsIntoFile(
            MappingFileListItem fileItem,
            ObservableCollection<string> fileColumnOptions,
            IReadOnlyList<string> fileHeaders,
            Dictionary<string, string> headerToTarget,
            Dictionary<string, SharePointColumnType>? persistedFileColumnSharePointTypes)
        {
            // Each row is registered in _rowToFileItem and subscribed before it joins the card, so
            // edits made through the grid reach OnMappingRowPropertyChanged.
            var rows = CreateMappingRowsForFile(
                fileItem,
                fileHeaders,
                fileColumnOptions,
                headerToTarget,
                persistedFileColumnSharePointTypes);

            foreach (var row in rows)
            {
                SubscribeRow(row, fileItem);
                fileItem.MappingRows.Add(row);
            }
        }

        /// <summary>
        /// Runs on the UI thread inside the branch's dispatch. It persists the card even while
        /// IsMappingShellLoading is set, because that flag gates only the row handler. A freshly
        /// loaded valid card is therefore written to WizardData and to JSON.
        /// </summary>
        private void FinishMappingUiForLoadedFile(string path, MappingFileListItem fileItem, string logKindLabel)
        {
            _logger.LogDebug(
                "Mapping grid ready for {File}: {RowCount} row(s) ({Kind})",
                Path.GetFileName(path),
                fileItem.MappingRows.Count,
                logKindLabel);
            foreach (var r in fileItem.MappingRows)
                ApplySharePointTypeInfoToRow(r);
            PersistFileMappingsToWizard(fileItem);
            UpdateHasValidMapping();
        }

        /// <summary>
        /// Without required keys, every header becomes an optional row. Otherwise one locked row is
        /// built per required key, sorted by label and linked to the first header whose target is
        /// that key, followed by an optional row for each unclaimed header. For example, required
        /// {Title}, headers [Name, Code] and targets {Name→Title} give a locked Title←Name row and
        /// an optional Code row.
        /// </summary>
        private List<ImportColumnMappingRow> CreateMappingRowsForFile(
            MappingFileListItem fileItem,
            IReadOnlyList<string> fileHeaders,
            ObservableCollection<string> fileColumnOptions,
            Dictionary<string, string> headerToSharePointTarget,
            Dictionary<string, SharePointColumnType>? persistedFileColumnSharePointTypes)
        {
            var rows = new List<ImportColumnMappingRow>();
            if (fileHeaders.Count == 0)
                return rows;

            // Without known required fields, every file column becomes an optional row with its guessed target.
            if (_requiredGraphFieldKeys.Count == 0)
            {
                foreach (string header in fileHeaders)
                {
                    headerToSharePointTarget.TryGetValue(header, out string? rawTarget);
                    string trimmedTarget = NormalizeSharePointMappingTarget(rawTarget);
                    var row = NewOptionalMappingRow(
                        fileItem,
                        fileColumnOptions,
                        header,
                        trimmedTarget,
                        persistedFileColumnSharePointTypes);
                    rows.Add(row);
                }

                return rows;
            }

            var claimedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var requiredKey in GetSortedRequiredSharePointFieldKeys())
            {
                string linkedHeader =
                    PickFirstFileHeaderMappedToSharePointTarget(fileHeaders, headerToSharePointTarget, requiredKey)
                    ?? string.Empty;

                // Only the first header targeting a required key is claimed. A second header with
                // the same target gets an optional row whose target is cleared below.
                if (!string.IsNullOrEmpty(linkedHeader))
                    claimedHeaders.Add(linkedHeader);

                // The persisted type is used first, then the inferred type. Unknown applies
                // only when no header is linked.
                SharePointColumnType fileColumnSpType =
                    !string.IsNullOrEmpty(linkedHeader) &&
                    persistedFileColumnSharePointTypes != null &&
                    persistedFileColumnSharePointTypes.TryGetValue(linkedHeader, out var savedFileType)
                        ? savedFileType
                        : !string.IsNullOrEmpty(linkedHeader)
                            ? GetInferredSharePointTypeForHeader(linkedHeader, fileItem)
                            : SharePointColumnType.Unknown;

                // A locked row gets its own empty target options, because its target cannot
                // change; only its file column is editable.
                var reqRow = new ImportColumnMappingRow
                {
                    IsLockedSharePointTarget = true,
                    SelectedSharePointField = requiredKey,
                    SelectedFileColumn = string.IsNullOrEmpty(linkedHeader) ? string.Empty : linkedHeader,
                    SharePointFieldLockedDisplayLabel = LookupSharePointFieldDisplayLabelForGraphKey(requiredKey),
                    SelectedFileColumnSharePointType = fileColumnSpType,
                    FileColumnOptions = fileColumnOptions,
                    SharePointFieldOptions = new ObservableCollection<SharePointFieldPickItem>(),
                    FileColumnTypeOptions = FileColumnSharePointTypeOptions
                };

                rows.Add(reqRow);
            }

            // Optional rows keep file order and skip the headers already linked to locked rows.
            foreach (var header in fileHeaders)
            {
                if (claimedHeaders.Contains(header))
                    continue;

                headerToSharePointTarget.TryGetValue(header, out string? rawTarget);
                string trimmedTarget = NormalizeSharePointMappingTarget(rawTarget);
                string targetPrefill = trimmedTarget;

                // Optional combo lists only Do-not-import + optional keys; a guess that
                // duplicates a required graph key is cleared so the row starts as "(Do not import)".
                if (!string.IsNullOrEmpty(trimmedTarget) &&
                    _requiredGraphFieldKeys.Contains(trimmedTarget))
                {
                    targetPrefill = string.Empty;
                }

                var optionalRow = NewOptionalMappingRow(
                    fileItem,
                    fileColumnOptions,
                    header,
                    targetPrefill,
                    persistedFileColumnSharePointTypes);

                rows.Add(optionalRow);
            }

            return rows;
        }

        private ImportColumnMappingRow NewOptionalMappingRow(
            MappingFileListItem fileItem,
            ObservableCollection<string> fileColumnOptions,
            string fileColumnHeader,
            string sharePointFieldKey,
            Dictionary<string, SharePointColumnType>? persistedFileColumnSharePointTypes)
        {
            // The persisted type wins when JSON has this header. Otherwise the type inferred from
            // the first data row is used.
            SharePointColumnType initialType =
                persistedFileColumnSharePointTypes != null &&
                persistedFileColumnSharePointTypes.TryGetValue(fileColumnHeader, out var savedType)
                    ? savedType
                    : GetInferredSharePointTypeForHeader(fileColumnHeader, fileItem);

            var row = new ImportColumnMappingRow
            {
                IsLockedSharePointTarget = false,
                SharePointFieldLockedDisplayLabel = string.Empty,
                SelectedFileColumn = fileColumnHeader,
                SelectedSharePointField = sharePointFieldKey,
                FileColumnOptions = fileColumnOptions,
                SharePointFieldOptions = SharePointFieldOptionsOptional,
                FileColumnTypeOptions = FileColumnSharePointTypeOptions,
                SelectedFileColumnSharePointType = initialType
            };

            return row;
        }

        private static string NormalizeSharePointMappingTarget(string? rawTarget)
        {
            if (!string.IsNullOrWhiteSpace(rawTarget))
                return rawTarget.Trim();
            return string.Empty;
        }

        private IEnumerable<string> GetSortedRequiredSharePointFieldKeys()
        {
            // Sorted by label, then by key, so two keys with the same label still get a stable
            // order.
            return _requiredGraphFieldKeys
                .OrderBy(key => LookupSharePointFieldDisplayLabelForGraphKey(key), StringComparer.OrdinalIgnoreCase)
                .ThenBy(key => key, StringComparer.OrdinalIgnoreCase);
        }

        private string LookupSharePointFieldDisplayLabelForGraphKey(string graphFieldKey)
        {
            // Searches the list without "(Do not import)" first, then the full list, and falls
            // back to the raw key when no option matches.
            foreach (var item in SharePointFieldOptionsRequired)
            {
                if (string.Equals(item.FieldKey, graphFieldKey, StringComparison.OrdinalIgnoreCase))
                    return item.DisplayLabel;
            }

            foreach (var item in SharePointFieldOptions)
            {
                if (string.Equals(item.FieldKey, graphFieldKey, StringComparison.OrdinalIgnoreCase))
                    return item.DisplayLabel;
            }

            return graphFieldKey;
        }

        private static string PickFirstFileHeaderMappedToSharePointTarget(
            IReadOnlyList<string> headerOrder,
            IReadOnlyDictionary<string, string> headerToTarget,
            string expectedSharePointFieldKey)
        {
            // Headers are scanned in file order, so the leftmost header wins. It returns null when
            // none matches, and both callers replace null with an empty string.
            foreach (var header in headerOrder)
            {
                if (!headerToTarget.TryGetValue(header, out string? rawTarget))
                    continue;

                string normalizedTarget = NormalizeSharePointMappingTarget(rawTarget);
                if (string.IsNullOrEmpty(normalizedTarget))
                    continue;

                if (string.Equals(normalizedTarget, expectedSharePointFieldKey, StringComparison.OrdinalIgnoreCase))
                    return header;
            }

            return null!;
        }

        /// <summary>
        /// Detaches the handler, drops the rows from _rowToFileItem, and empties the card's rows
        /// and its inferred types.
        /// </summary>
        private void UnsubscribeFileRows(MappingFileListItem fileItem)
        {
            foreach (var row in fileItem.MappingRows)
            {
                row.PropertyChanged -= OnMappingRowPropertyChanged;
                _rowToFileItem.Remove(row);
            }

            fileItem.MappingRows.Clear();
            fileItem.InferredTypesByHeader.Clear();
        }

        /// <summary>
        /// Detaches every card's rows and clears the whole map. The cards keep their rows until
        /// ClearMappingUiShell clears MappingFileItems.
        /// </summary>
        private void UnsubscribeAllMappingRows()
        {
            foreach (var f in MappingFileItems)
            {
                foreach (var row in f.MappingRows)
                    row.PropertyChanged -= OnMappingRowPropertyChanged;
            }

            _rowToFileItem.Clear();
        }

        private void SubscribeRow(ImportColumnMappingRow row, MappingFileListItem fileItem)
        {
            _rowToFileItem[row] = fileItem;
            row.PropertyChanged += OnMappingRowPropertyChanged;
        }

        private void OnMappingRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these three properties are edits. SharePointTypeDisplay, MappingTypeWarning and
            // HasRowValidationWarning, which this class writes itself, are ignored here, so those
            // writes do not start another pass.
            if (e.PropertyName is not (
                nameof(ImportColumnMappingRow.SelectedSharePointField) or
                nameof(ImportColumnMappingRow.SelectedFileColumn) or
                nameof(ImportColumnMappingRow.SelectedFileColumnSharePointType)))
                return;

            if (sender is not ImportColumnMappingRow row)
                return;

            // Rows already unsubscribed or cleared may still raise events; without a card entry
            // there is nothing to update.
            if (!_rowToFileItem.TryGetValue(row, out var fileItem))
                return;

            // A new file column replaces the row's type with the type inferred for that header,
            // overwriting any type picked by hand. If that write raises its own change event, a
            // nested pass runs the same steps for the type property.
            if (e.PropertyName == nameof(ImportColumnMappingRow.SelectedFileColumn))
                ApplyFileColumnTypeFromInference(row, fileItem);

            ApplySharePointTypeInfoToRow(row);
            UpdateHasValidMapping();

            // Skipped during a load, because the cards are still being rebuilt;
            // FinishMappingUiForLoadedFile persists each card once it is filled.
            if (!IsMappingShellLoading)
                PersistFileMappingsToWizard(fileItem);
        }

        private void ApplyFileColumnTypeFromInference(
            ImportColumnMappingRow row,
            MappingFileListItem fileItem)
        {
            // A cleared file column resets the type to Unknown. A header without an inferred entry
            // maps from InferredFileColumnType.Unknown.
            string header = row.SelectedFileColumn?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(header))
            {
                row.SelectedFileColumnSharePointType = SharePointColumnType.Unknown;
                return;
            }

            var inferred = fileItem.InferredTypesByHeader.TryGetValue(header, out var t)
                ? t
                : InferredFileColumnType.Unknown;
            row.SelectedFileColumnSharePointType = FileColumnInferenceMapper.InferToSharePointColumnType(inferred);
        }

        private static SharePointColumnType GetInferredSharePointTypeForHeader(
            string header,
            MappingFileListItem fileItem)
        {
            var inferred = fileItem.InferredTypesByHeader.TryGetValue(header, out var t)
                ? t
                : InferredFileColumnType.Unknown;
            return FileColumnInferenceMapper.InferToSharePointColumnType(inferred);
        }

        /// <summary>
        /// Uses only the first data row, so a column whose first value is atypical gets a type that
        /// may not fit the rest of the file.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, InferredFileColumnType>> LoadInferredFileTypesForPathAsync(
            string path)
        {
            if (string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase))
                return await _fileService.GetCsvColumnInferredTypesFromFirstDataRowAsync(path).ConfigureAwait(false);
            return await _excelDataService.GetFirstSheetColumnInferredTypesFromFirstDataRowAsync(path).ConfigureAwait(false);
        }

        /// <summary>
        /// No target clears both texts. A target with metadata shows its type and any notes. A
        /// target without metadata shows "—" plus a fixed note, and the note alone flags the row in
        /// RefreshRowValidationFlags.
        /// </summary>
        private void ApplySharePointTypeInfoToRow(ImportColumnMappingRow row)
        {
            var field = row.SelectedSharePointField?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(field))
            {
                row.SharePointTypeDisplay = string.Empty;
                row.MappingTypeWarning = string.Empty;
                return;
            }

            if (_sharePointMetadataByFieldKey.TryGetValue(field, out var meta))
            {
                row.SharePointTypeDisplay = FormatSharePointColumnType(meta.ColumnType);
                string stateNote = GetMappingTypeWarning(meta.ColumnType);
                string sourceTargetNote = SharePointSourceTypeCompatibility.GetFileVersusTargetMismatchMessage(
                    row.SelectedFileColumnSharePointType,
                    meta.ColumnType);
                row.MappingTypeWarning = CombineMappingNotes(stateNote, sourceTargetNote);
            }
            else
            {
                row.SharePointTypeDisplay = "—";
                row.MappingTypeWarning = "No type metadata from SharePoint (Item content type) for this field.";
            }
        }

        /// <summary>
        /// Either note may be empty. For example, "A" and "B" give "A — B", while "" and "B" give
        /// "B".
        /// </summary>
        private static string CombineMappingNotes(string sharePointNote, string? mismatchNote)
        {
            if (string.IsNullOrEmpty(mismatchNote))
                return sharePointNote;
            if (string.IsNullOrEmpty(sharePointNote))
                return mismatchNote;
            return $"{sharePointNote} — {mismatchNote}";
        }

        private static string FormatSharePointColumnType(SharePointColumnType columnType)
        {
            // Five types get friendly labels; every other value shows its enum name.
            return columnType switch
            {
                SharePointColumnType.User => "Person or group",
                SharePointColumnType.Url => "Hyperlink or picture",
                SharePointColumnType.DateTime => "Date and time",
                SharePointColumnType.ContentApprovalStatus => "Content approval status",
                SharePointColumnType.Unknown => "Unknown (future value)",
                _ => columnType.ToString()
            };
        }

        /// <summary>Optional note; does not block IsValid (user can still choose when required fields are present).</summary>
        private static string GetMappingTypeWarning(SharePointColumnType columnType)
        {
            // These notes flag the row but do not fail IsFileMappingValid.
            return columnType switch
            {
                SharePointColumnType.ContentApprovalStatus => "This column type may not be supported for import.",
                SharePointColumnType.Unknown => "This column type may not be supported for import.",
                SharePointColumnType.Calculated => "Calculated columns are typically read-only; import may not apply.",
                _ => string.Empty
            };
        }

        /// <summary>True when data is loading or the busy overlay is active (column mapping).</summary>
        public bool IsBusyOverlayVisible => IsLoading || IsPreparingUi;

        /// <summary>
        /// Keeps the overlay, validity and reload command in step with every change of IsLoading.
        /// </summary>
        partial void OnIsLoadingChanged(bool value)
        {
            OnPropertyChanged(nameof(IsBusyOverlayVisible));
            UpdateHasValidMapping();
            ReloadImportFilesCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsPreparingUiChanged(bool value)
        {
            OnPropertyChanged(nameof(IsBusyOverlayVisible));
        }

        private void UpdateHasValidMapping()
        {
            // While loading, or with no cards, validity is false and the row and card flags are
            // left as they are.
            if (IsLoading)
            {
                SetHasValidMapping(false);
                return;
            }

            if (MappingFileItems.Count == 0)
            {
                SetHasValidMapping(false);
                return;
            }

            foreach (var fileItem in MappingFileItems)
            {
                // Stops at the first invalid card, but still refreshes the flags of every card
                // before returning.
                if (!IsFileMappingValid(fileItem))
                {
                    SetHasValidMapping(false);
                    RefreshRowValidationFlags();
                    RefreshFileMappingWarningFlags();
                    return;
                }
            }

            SetHasValidMapping(true);
            RefreshRowValidationFlags();
            RefreshFileMappingWarningFlags();
        }

        /// <summary>Yellow card banner when per-row issues exist (incomplete for that file only).</summary>
        private void RefreshFileMappingWarningFlags()
        {
            // Must run after RefreshRowValidationFlags, since it reads HasRowValidationWarning. A
            // card is OK only when it is valid and none of its rows is flagged.
            foreach (var fi in MappingFileItems)
            {
                bool valid = IsFileMappingValid(fi);
                bool anyRowIssue = valid && fi.MappingRows.Any(r => r.HasRowValidationWarning);
                fi.HasMappingWarning = !(valid && !anyRowIssue);
                fi.MappingHeaderStatusMessage = valid && !anyRowIssue ? "Mapping OK" : "Incomplete mapping";
            }
        }

        private void RefreshRowValidationFlags()
        {
            foreach (var fi in MappingFileItems)
                RefreshRowValidationFlags(fi);
        }

        private void RefreshRowValidationFlags(MappingFileListItem fileItem)
        {
            var rows = fileItem.MappingRows;
            // All flags are reset first, and each rule below can only set them, so a row flagged
            // by any rule stays flagged.
            foreach (var r in rows)
                r.HasRowValidationWarning = false;

            if (rows.Count == 0)
                return;

            var mappedRows = rows.Where(r => !string.IsNullOrWhiteSpace(r.SelectedSharePointField)).ToList();
            var mappedTargets = mappedRows.Select(r => r.SelectedSharePointField.Trim()).ToList();

            foreach (var r in rows)
            {
                if (!string.IsNullOrWhiteSpace(r.MappingTypeWarning))
                    r.HasRowValidationWarning = true;
            }

            foreach (var r in mappedRows)
            {
                if (string.IsNullOrWhiteSpace(r.SelectedFileColumn))
                    r.HasRowValidationWarning = true;
            }

            // Mapped rows that share a file column are flagged. For example, A and B both reading
            // header "Name" flag both rows.
            foreach (var g in mappedRows.Where(r => !string.IsNullOrWhiteSpace(r.SelectedFileColumn))
                                        .GroupBy(r => r.SelectedFileColumn.Trim(), StringComparer.OrdinalIgnoreCase)
                                        .Where(g => g.Count() > 1))
            {
                foreach (var r in g)
                    r.HasRowValidationWarning = true;
            }

            // Mapped rows that share a target are flagged. For example, columns Name and Title
            // both sent to key "Title" flag both rows.
            foreach (var g in mappedRows.GroupBy(r => r.SelectedSharePointField.Trim(), StringComparer.OrdinalIgnoreCase)
                                        .Where(g => g.Count() > 1))
            {
                foreach (var r in g)
                    r.HasRowValidationWarning = true;
            }

            // A card with nothing mapped flags every row, including rows left as "(Do not
            // import)".
            if (mappedRows.Count == 0)
            {
                foreach (var r in rows)
                    r.HasRowValidationWarning = true;
                return;
            }

            // A missing required key flags the whole card's rows, not only the locked row that is
            // missing its file column.
            if (_requiredGraphFieldKeys.Count > 0 &&
                !_requiredGraphFieldKeys.All(req => mappedTargets.Contains(req, StringComparer.OrdinalIgnoreCase)))
            {
                foreach (var r in rows)
                    r.HasRowValidationWarning = true;
            }
        }

        /// <summary>
        /// The rules, in order: at least one mapped target; every mapped row has a file column; no
        /// file column is used twice; no target is used twice; every required key is mapped; and no
        /// mapped target with known metadata conflicts with the row's file type. Notes from
        /// GetMappingTypeWarning are not checked here.
        /// </summary>
        private bool IsFileMappingValid(MappingFileListItem fileItem)
        {
            var mappedRows = fileItem.MappingRows.Where(r => !string.IsNullOrWhiteSpace(r.SelectedSharePointField)).ToList();
            var mappedTargets = mappedRows.Select(r => r.SelectedSharePointField.Trim()).ToList();
            if (mappedTargets.Count == 0)
                return false;

            var mappedFileHeaders = mappedRows.Select(r => r.SelectedFileColumn?.Trim() ?? string.Empty)
                                              .Where(s => !string.IsNullOrWhiteSpace(s))
                                              .ToList();
            if (mappedFileHeaders.Count != mappedRows.Count)
                return false;

            if (mappedFileHeaders.Count != mappedFileHeaders.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                return false;
            if (mappedTargets.Count != mappedTargets.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                return false;

            if (_requiredGraphFieldKeys.Count > 0 &&
                !_requiredGraphFieldKeys.All(req => mappedTargets.Contains(req, StringComparer.OrdinalIgnoreCase)))
            {
                return false;
            }

            foreach (var row in mappedRows)
            {
                string key = row.SelectedSharePointField.Trim();
                // Targets without metadata skip the type check, so they never fail a card on type.
                if (!_sharePointMetadataByFieldKey.TryGetValue(key, out var meta))
                    continue;
                if (SharePointSourceTypeCompatibility.IsFileVersusTargetMismatch(
                        row.SelectedFileColumnSharePointType,
                        meta.ColumnType))
                    return false;
            }

            return true;
        }

        private void SetHasValidMapping(bool value)
        {
            // Returns early when the value is unchanged, so only real changes are logged.
            if (HasValidMapping == value)
                return;

            HasValidMapping = value;
            _logger.LogDebug("Column mapping validity (all files): {Valid}", value);
        }

        /// <summary>Saves one file card’s grid back to <see cref="WizardData.ColumnMappingsByImportFilePath"/> (headers → SharePoint field keys; Do-not-import omitted).</summary>
        public void PersistFileMappingsToWizard(MappingFileListItem fileItem)
        {
            string normalized = WizardData.NormalizeImportFilePath(fileItem.FullPath);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            // Only rows with both a file column and a target are kept. A later row with the same
            // header replaces an earlier one.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in fileItem.MappingRows)
            {
                if (string.IsNullOrWhiteSpace(row.SelectedFileColumn) ||
                    string.IsNullOrWhiteSpace(row.SelectedSharePointField))
                    continue;

                map[row.SelectedFileColumn.Trim()] = row.SelectedSharePointField.Trim();
            }

            // Written even when the card is invalid, so the wizard keeps partial progress. The
            // JSON write below is what validity controls.
            _wizardData.SetColumnMappingsForImportFile(normalized, map);

            var spList = _wizardData.SelectedSharePointList;
            if (spList == null ||
                string.IsNullOrWhiteSpace(spList.SiteId) ||
                string.IsNullOrWhiteSpace(spList.Id))
            {
                return;
            }

            // Incomplete grids still seed <see cref="WizardData.ColumnMappingsByImportFilePath"/> for the wizard;
            // only persist JSON when required baseline mapping is satisfied.
            if (!IsFileMappingValid(fileItem))
            {
                _logger.LogDebug(
                    "Skipping column mapping JSON write for {File}: mapping not valid",
                    Path.GetFileName(normalized));
                return;
            }

            string mappingId = ColumnMappingIdHelper.BuildMappingId(
                normalized,
                spList.SiteId,
                spList.Id);

            // Only cards that passed the check above reach here, and each write produces a full
            // document for this file and list.
            var document = new ColumnMappingFileDocument
            {
                Version = 1,
                MappingId = mappingId
            };

            // Every row with a file column is saved, unmapped ones included. On restore,
            // BuildHeaderToTargetFromPersisted then keeps such a header as "(Do not import)"
            // instead of filling it from suggestions.
            foreach (var row in fileItem.MappingRows)
            {
                string fileHeader = row.SelectedFileColumn?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(fileHeader))
                    continue;

                string spKey = row.SelectedSharePointField?.Trim() ?? string.Empty;
                // Unknown marks an unmapped target, or a target with no metadata.
                SharePointColumnType targetType = SharePointColumnType.Unknown;
                if (!string.IsNullOrEmpty(spKey) &&
                    _sharePointMetadataByFieldKey.TryGetValue(spKey, out var meta))
                {
                    targetType = meta.ColumnType;
                }

                document.Rows.Add(new ColumnMappingRowPersistence
                {
                    FileColumnHeader = fileHeader,
                    FileColumnSharePointType = row.SelectedFileColumnSharePointType,
                    // Omit SharePoint target when this row is still "Do not import" so restore does not mark it complete.
                    SharePointFieldKey = string.IsNullOrEmpty(spKey) ? null : spKey,
                    TargetSharePointColumnType = targetType
                });
            }

            _columnMappingJsonStore.Write(mappingId, document);
        }

        /// <summary>Pushes each card’s grid into <see cref="WizardData"/>; incomplete maps are not written to JSON (see <see cref="PersistFileMappingsToWizard"/>).</summary>
        public void ApplyMappingsToWizard()
        {
            // Writes every card, then lets WizardData mirror the legacy mapping; the name says
            // this applies to a single file.
            foreach (var fileItem in MappingFileItems)
                PersistFileMappingsToWizard(fileItem);
            _wizardData.MirrorLegacyColumnMappingsIfSingleFile();
        }

        /// <summary>Re-checks every import path in <see cref="WizardData"/> against its saved map.</summary>
        public async Task<bool> ValidateEveryImportFileAsync()
        {
            // Pushes the cards first, so the maps checked below reflect the grid as it stands now.
            ApplyMappingsToWizard();

            var paths = _wizardData.GetEffectiveImportFilePaths().ToList();
            _logger.LogDebug("Validating column mappings for {FileCount} import file(s)", paths.Count);
            // Headers are re-read from disk, so a file edited after loading is checked against its
            // current columns.
            foreach (var path in paths)
            {
                IReadOnlyList<string> fileHeaders;
                try
                {
                    fileHeaders = await GetFileHeadersAsync(path).ConfigureAwait(false);
                }
                catch (IOException exHdr)
                {
                    _logger.LogDebug(
                        exHdr,
                        "Skipping header re-validation for busy file: {File}",
                        Path.GetFileName(path));
                    // A busy file is skipped rather than failing validation; its map is not
                    // checked.
                    continue;
                }

                var savedMappings = _wizardData.GetColumnMappingsForImportFile(path);
                // A file without a saved map, or one that breaks a rule, ends validation with
                // false at once.
                if (savedMappings == null || !MappingRulesSatisfied(fileHeaders, savedMappings))
                {
                    _logger.LogDebug("Column mapping validation failed for {File}: map={HasMap}, headers={HeaderCount}", Path.GetFileName(path), savedMappings is not null, fileHeaders.Count);
                    return false;
                }
            }

            _logger.LogDebug("Column mapping validation passed for all import files");
            return true;
        }

        private async Task<IReadOnlyList<string>> GetFileHeadersAsync(string path)
        {
            // Same extension rule as the loader: ".csv" reads CSV headers, anything else reads the
            // first Excel sheet.
            if (string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase))
                return await _fileService.GetCsvColumnHeadersAsync(path).ConfigureAwait(false);
            return await _excelDataService.GetFirstSheetColumnHeadersAsync(path).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks map entries only for headers present in the file, and ignores map keys the file
        /// no longer has. It requires a mapped target, no repeated mapped header, no repeated
        /// target, and every required key; it does not check types.
        /// </summary>
        private bool MappingRulesSatisfied(IReadOnlyList<string> fileHeaders, Dictionary<string, string> map)
        {
            var pairs = fileHeaders
                .Select(h => (Header: h, Target: map.TryGetValue(h, out var v) ? v : null!))
                .Where(x => !string.IsNullOrWhiteSpace(x.Target))
                .ToList();

            var mappedTargets = pairs.Select(r => r.Target.Trim()).ToList();
            if (mappedTargets.Count == 0)
                return false;

            var headerKeys = pairs.Select(r => r.Header.Trim()).ToList();
            // Catches a file with two mapped headers that differ only in case. For example, "Name"
            // and "name" both mapped resolve to the same map entry, so the check fails.
            if (headerKeys.Count != headerKeys.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                return false;
            if (mappedTargets.Count != mappedTargets.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                return false;

            if (_requiredGraphFieldKeys.Count > 0 &&
                !_requiredGraphFieldKeys.All(req => mappedTargets.Contains(req, StringComparer.OrdinalIgnoreCase)))
            {
                return false;
            }

            return true;
        }
    }
}
