/*
 * Backs the business-import options step of a wizard. It exposes import settings as bindable
 * properties, summary texts and commands, and writes them into the shared WizardData as a
 * BusinessImportOptions object. The constructor loads earlier saved options, or seeds defaults
 * from the selected list and its non-system columns, then builds the choice lists and the file
 * priority order. RefreshImportableRowCountAsync merges the selected files through the import
 * service off the UI thread, caches per-file row counts in WizardData, and builds one row-scope
 * card per file. WriteBusinessImportOptionsToWizard is the write path that save, persist and
 * GetBusinessImportOptions share.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telrenor.SharePointImport.Models;
using static GarveRa.WPF.Models.WizardData;

namespace GarveRa.WPF.ViewModels
{
    public partial class BusinessImportOptionsViewModel : ObservableObject
    {
        private readonly ILogger<BusinessImportOptionsViewModel> _logger;
        private readonly WizardData _wizardData;
        private readonly IImportService _importService;

        /// <summary>
        /// Row ranges loaded from saved options, keyed by normalized file path and matched
        /// case-insensitively. They are read only when a row-scope card is created for a path that
        /// had no card before, so a card that already exists keeps its own range.
        /// </summary>
        private readonly Dictionary<string, PerFileImportRowRange> _savedImportRowRangesByNormalizedPath =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Range given to new cards whose path has no saved entry. It is also written out when no
        /// cards exist and no earlier options were saved. A loaded start of 0 or below is raised to
        /// 1, and the end is passed through as loaded.
        /// </summary>
        private int _fallbackImportRowRangeStartOrdinal = 1;
        private int _fallbackImportRowRangeEndOrdinal;

        // Display properties for summary
        public bool ShowFilePriorityPanel => InFileDuplicateHandling == InFileDuplicatePolicy.KeepByFilePriority;

        /// <summary>
        /// Computed on each read. OnTargetListNameChanged raises its change notice so bindings
        /// refresh.
        /// </summary>
        public string ImportTargetSummary =>
            !string.IsNullOrWhiteSpace(TargetListName)
                ? $"You are importing into SharePoint list “{TargetListName}”"
                : "Select a SharePoint list in the previous step.";

        public string ImportFileSummary
        {
            get
            {
                // Asks the wizard for the effective paths on every read, so the text follows file
                // changes once a notice is raised, as the finally block of
                // RefreshImportableRowCountAsync does. Example: three paths give "3 files
                // selected", and one path gives just its file name.
                var paths = _wizardData.GetEffectiveImportFilePaths();
                return paths.Count switch
                {
                    0 => "No file selected",
                    1 => Path.GetFileName(paths[0]),
                    _ => $"{paths.Count} files selected"
                };
            }
        }

        /// <summary>Comma-separated file names when more than one import file is selected.</summary>
        public string ImportFilesListDisplay
        {
            get
            {
                var paths = _wizardData.GetEffectiveImportFilePaths();
                if (paths.Count <= 1)
                {
                    // Empty for zero or one file, the same threshold HasMultipleFiles uses.
                    return string.Empty;
                }

                // Path.GetFileName drops the folders, so two files with the same name in different
                // folders show the same name twice.
                return string.Join(", ", paths.Select(Path.GetFileName));
            }
        }

        public bool HasMultipleFiles => _wizardData.GetEffectiveImportFilePaths().Count > 1;

        public string BusinessKeySummary
        {
            get
            {
                // A null or empty list gives the fallback text.
                var cols = BusinessKeyColumns;
                if (cols != null && cols.Count > 0)
                {
                    return $"Matching records by: {string.Join(", ", BusinessKeyColumns)}";
                }

                return "No business key configured";
            }
        }

        public string DetectedRowsSummary
        {
            get
            {
                // While a count runs, the cards may still hold the previous run's numbers, so a
                // progress text is shown instead of a sum.
                if (IsLoadingRowCount)
                    return "Counting rows…";
                if (RowScopeFileCards.Count == 0)
                    return string.Empty;
                // TotalImportableRows holds the largest sheet block of each file, not the sum of
                // its blocks. Example: a workbook with blocks of 10 and 25 rows adds 25 here,
                // while the status message from RefreshImportableRowCountAsync counts 35.
                var total = RowScopeFileCards.Sum(c => c.TotalImportableRows);
                return RowScopeFileCards.Count == 1
                    ? $"{total} rows detected"
                    : $"{total} rows detected across {RowScopeFileCards.Count} files";
            }
        }

        /// <summary>
        /// The toolkit's source generator turns each backing field below into a public property
        /// with change notices. Setting a property to an equal value raises no notice.
        /// </summary>
        [ObservableProperty]
        private string _targetListName = string.Empty;

        /// <summary>
        /// Replacing the whole list on load or reset raises the change notice, but Add and Remove
        /// on the list itself do not.
        /// </summary>
        [ObservableProperty]
        private List<string> _businessKeyColumns = new List<string>();

        [ObservableProperty]
        private DuplicateRecordPolicy _duplicatePolicy;

        [ObservableProperty]
        private MissingKeyPolicy _missingKeyHandling;

        [ObservableProperty]
        private InFileDuplicatePolicy _inFileDuplicateHandling;

        [ObservableProperty]
        private bool _replaceExistingValues;

        [ObservableProperty]
        private bool _onlyReplaceIfNotEmpty = true;

        [ObservableProperty]
        private bool _trimWhitespace = true;

        [ObservableProperty]
        private TextCasingPolicy _textCasing;

        [ObservableProperty]
        private bool _validateAgainstSharePointSchema = true;

        [ObservableProperty]
        private bool _previewMode;

        [ObservableProperty]
        private bool _enablePreImportValidation = true;

        [ObservableProperty]
        private double _maxAllowedErrorRecordPercent;

        [ObservableProperty]
        private bool _allowProceedWithWarnings = true;

        [ObservableProperty]
        private bool _skipPreImportValidationErrors;

        /// <summary>
        /// Drives the progress text, and each card's slider enabled state through
        /// OnIsLoadingRowCountChanged.
        /// </summary>
        [ObservableProperty]
        private bool _isLoadingRowCount;

        [ObservableProperty]
        private string _rowCountStatusMessage = string.Empty;

        /// <summary>
        /// Holds one card per effective import file, in path order. It is rebuilt on every
        /// row-count refresh and cleared on reset or when a read fails.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ImportFileRowScopeCardViewModel> _rowScopeFileCards = new();

        [ObservableProperty]
        private int _batchSize = 20;

        [ObservableProperty]
        private bool _triggerWorkflows;

        [ObservableProperty]
        private string _importNote = string.Empty;

        [ObservableProperty]
        private ObservableCollection<string> _requiredFields = new ObservableCollection<string>();

        /// <summary>
        /// Values added through the UI are stored as strings in the object slot.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<KeyValuePair<string, object>> _defaultValues = new ObservableCollection<KeyValuePair<string, object>>();

        [ObservableProperty]
        private string _newBusinessKeyColumn = string.Empty;

        [ObservableProperty]
        private string _newRequiredField = string.Empty;

        [ObservableProperty]
        private string _newDefaultValueKey = string.Empty;

        [ObservableProperty]
        private string _newDefaultValueValue = string.Empty;

        /// <summary>
        /// Set only by ValidateConfiguration. GetBusinessImportOptions returns null while it is
        /// false.
        /// </summary>
        [ObservableProperty]
        private bool _hasValidConfiguration;

        /// <summary>
        /// Choice lists for the option selectors, filled in a fixed order by
        /// InitializeEnumCollections.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DuplicateRecordPolicy> _duplicatePolicies = new ObservableCollection<DuplicateRecordPolicy>();

        [ObservableProperty]
        private ObservableCollection<MissingKeyPolicy> _missingKeyPolicies = new ObservableCollection<MissingKeyPolicy>();

        [ObservableProperty]
        private ObservableCollection<InFileDuplicatePolicy> _inFileDuplicatePolicies = new ObservableCollection<InFileDuplicatePolicy>();

        /// <summary>
        /// Ordered file list for KeepByFilePriority. The order of the rows here is what gets saved
        /// as the priority order.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ImportFilePriorityRowViewModel> _filePriorityList = new ObservableCollection<ImportFilePriorityRowViewModel>();

        [ObservableProperty]
        private ObservableCollection<TextCasingPolicy> _textCasingPolicies = new ObservableCollection<TextCasingPolicy>();

        public BusinessImportOptionsViewModel(
            ILogger<BusinessImportOptionsViewModel> logger,
            WizardData wizardData,
            IImportService importService)
        {
            _logger = logger;
            _wizardData = wizardData;
            _importService = importService;

            // Load existing configuration if available
            if (_wizardData.BusinessImportOptions != null)
            {
                // Saved options win over the wizard selections. Otherwise only the list name and
                // the business key columns are seeded, and every other field keeps its initializer
                // value.
                LoadFromBusinessImportOptions(_wizardData.BusinessImportOptions);
            }
            else
            {
                // Initialize with defaults from wizard data
                TargetListName = _wizardData.SelectedListName;
                if (_wizardData.SelectedColumns != null)
                {
                    // Every non-system selected column becomes a business key, by its display
                    // name.
                    BusinessKeyColumns = _wizardData.SelectedColumns
                        .Where(c => !c.IsSystemColumn)
                        .Select(c => c.DisplayName)
                        .ToList();
                }
            }

            // Wire up property change handlers for validation
            this.PropertyChanged += OnPropertyChanged;

            // The change handler is attached after loading, so the assignments above did not run
            // ValidateConfiguration through it; the explicit call below covers that.
            InitializeEnumCollections();
            // Runs after loading, so the saved priority order wins even if setting
            // InFileDuplicateHandling during the load already built the list in plain file order.
            InitializeFilePriorityListFromOptions(_wizardData.BusinessImportOptions);
            ValidateConfiguration();
        }

        /// <summary>
        /// Rebuilds the priority list. Saved paths that are still among the effective files come
        /// first, in their saved order, then each remaining effective file follows in effective
        /// order. Both sides are normalized and blank entries are dropped. Example: saved [B, Z]
        /// with effective [A, B, C] gives B, A, C, and Z is dropped because it is no longer
        /// selected.
        /// </summary>
        private void InitializeFilePriorityListFromOptions(BusinessImportOptions? options)
        {
            FilePriorityList.Clear();
            var effective = _wizardData.GetEffectiveImportFilePaths()
                .Select(GarveRa.WPF.Models.WizardData.NormalizeImportFilePath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            var savedPaths = (options?.InFileDuplicatePriorityFilePaths ?? new List<string>())
                .Select(GarveRa.WPF.Models.WizardData.NormalizeImportFilePath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in savedPaths)
            {
                // The case-insensitive lookup returns the effective spelling, so list rows use the
                // current path text rather than the saved text.
                var match = effective.FirstOrDefault(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));

                // The shared set stops a path that was saved twice, or saved and also effective,
                // from appearing more than once.
                if (match != null && added.Add(match))
                {
                    FilePriorityList.Add(new ImportFilePriorityRowViewModel { FilePath = match });
                }
            }

            foreach (var path in effective)
            {
                if (added.Add(path))
                {
                    FilePriorityList.Add(new ImportFilePriorityRowViewModel { FilePath = path });
                }
            }
        }

        /// <summary>
        /// Moves the entry one place up. A null entry, an entry not in the list (index -1) or the
        /// first entry (index 0) leaves the list unchanged.
        /// </summary>
        [RelayCommand]
        private void MoveFilePriorityUp(ImportFilePriorityRowViewModel? entry)
        {
            if (entry == null)
            {
                return;
            }

            var i = FilePriorityList.IndexOf(entry);
            if (i <= 0)
            {
                return;
            }

            FilePriorityList.Move(i, i - 1);
        }

        /// <summary>
        /// Works like the up command. An entry that is not found or is already last is left alone;
        /// with three entries, index 2 is last, so nothing moves.
        /// </summary>
        [RelayCommand]
        private void MoveFilePriorityDown(ImportFilePriorityRowViewModel? entry)
        {
            if (entry == null)
            {
                return;
            }

            var i = FilePriorityList.IndexOf(entry);
            if (i < 0 || i >= FilePriorityList.Count - 1)
            {
                return;
            }

            FilePriorityList.Move(i, i + 1);
        }

        /// <summary>
        /// Raises the notice for the computed summary, which has no backing field of its own.
        /// </summary>
        partial void OnTargetListNameChanged(string value)
        {
            OnPropertyChanged(nameof(ImportTargetSummary));
        }

        /// <summary>
        /// Fires only when the whole list is replaced, so the list commands raise the summary
        /// notice themselves.
        /// </summary>
        partial void OnBusinessKeyColumnsChanged(List<string> value)
        {
            OnPropertyChanged(nameof(BusinessKeySummary));
        }

        partial void OnInFileDuplicateHandlingChanged(InFileDuplicatePolicy value)
        {
            OnPropertyChanged(nameof(ShowFilePriorityPanel));
            // When the policy switches to KeepByFilePriority, the current order is fed back in as
            // if it were saved. The user's order is kept, and files added or removed since the
            // last build are reconciled.
            if (value == InFileDuplicatePolicy.KeepByFilePriority)
            {
                var options = new BusinessImportOptions
                {
                    InFileDuplicatePriorityFilePaths = FilePriorityList
                        .Select(f => GarveRa.WPF.Models.WizardData.NormalizeImportFilePath(f.FilePath))
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .ToList()
                };
                InitializeFilePriorityListFromOptions(options);
            }

            ValidateConfiguration();
        }

        /// <summary>
        /// The extension check ignores case, so ".CSV" also counts. It selects the status wording
        /// and the per-card row-count status.
        /// </summary>
        private static bool IsCsvImportFile(string filePath) =>
            string.Equals(Path.GetExtension(filePath), ".csv", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Cards re-check their slider enabled state whenever loading starts or stops.
        /// </summary>
        partial void OnIsLoadingRowCountChanged(bool value)
        {
            NotifyRowScopeCardsSliderEnabled();
            OnPropertyChanged(nameof(DetectedRowsSummary));
        }

        private void NotifyRowScopeCardsSliderEnabled()
        {
            foreach (var card in RowScopeFileCards)
            {
                card.NotifySliderEnabledChanged();
            }
        }

        /// <summary>
        /// Counts importable rows per selected file and rebuilds the row-scope cards. Counts come
        /// from the WizardData cache when it matches the current normalized paths. Otherwise they
        /// come from a full merge through the import service, and the result replaces the cache.
        /// Any exception is logged, shown as the status message and clears the cards, and the
        /// finally block always ends loading and refreshes the file summaries.
        /// </summary>
        public async Task RefreshImportableRowCountAsync()
        {
            IsLoadingRowCount = true;
            RowCountStatusMessage = string.Empty;
            try
            {
                var paths = _wizardData.GetEffectiveImportFilePaths().ToList();
                // One missing or blank path is enough to drop every card, not just the card for
                // that file.
                if (paths.Count == 0 ||
                    paths.Any(static p => string.IsNullOrWhiteSpace(p) || !File.Exists(p)))
                {
                    RowScopeFileCards.Clear();
                    RowCountStatusMessage = "Select one or more Excel or CSV files in the Upload File step to choose a row range.";
                    return;
                }

                List<string> normalizedPaths = paths.Select(GarveRa.WPF.Models.WizardData.NormalizeImportFilePath).ToList();
                IReadOnlyDictionary<int, int> rowsByFileIndex;
                int unionSourceRows;
                int blockCount;

                var rowScopeCache = _wizardData.ImportRowScopeCache;
                // Counts are reused only when the cache was built for these same normalized paths;
                // otherwise the files are merged again.
                if (rowScopeCache is not null && rowScopeCache.Matches(normalizedPaths))
                {
                    rowsByFileIndex = rowScopeCache.MaxRowsByFileIndex;
                    unionSourceRows = rowScopeCache.TotalRowsAllBlocks;
                    blockCount = rowScopeCache.BlockCount;
                }
                else
                {
                    var maps = _wizardData.GetColumnMappingsByPathForImportService();
                    // Parsing, row-scope reads, and remap work are synchronous and CPU/disk-bound — run off the UI thread.
                    var mergedRows = await Task.Run(() => _importService.ImportMergeMappedSourceFilesAsync(paths, maps));

                    // Largest sheet block row count per source file.
                    var rowCounts = new Dictionary<int, int>();
                    // Each merge entry is one sheet block. The zero-based file index parsed from
                    // its key is later looked up by position in paths, which is how counts reach
                    // the cards.
                    foreach (var mergeResultEntry in mergedRows)
                    {
                        // Keys without a parsable file index are left out of the per-file counts
                        // but still count toward the totals below.
                        if (!ImportSourceMergeUtilities.TryGetFileIndexZeroBasedFromMergedSheetKey(mergeResultEntry.Key, out var fileIndex))
                        {
                            continue;
                        }

                        var blockRowCount = mergeResultEntry.Value.Items.Count;
                        // Keeps the largest block of each file. Example: blocks of 10 and 25 rows
                        // for file 0 leave rowCounts[0] = 25.
                        rowCounts[fileIndex] = rowCounts.TryGetValue(fileIndex, out var prev)
                            ? Math.Max(prev, blockRowCount)
                            : blockRowCount;
                    }

                    // The totals span every block, parsed key or not. With blocks of 10 and 25
                    // rows this is 35, and blockCount is 2.
                    unionSourceRows = mergedRows.Values.Sum(static v => v.Items.Count);
                    blockCount = mergedRows.Count;
                    rowsByFileIndex = rowCounts;
                    // The cache keeps the paths and counts, so a later refresh with the same files
                    // skips the merge.
                    _wizardData.ImportRowScopeCache = new ImportRowScopeCache(
                        normalizedPaths,
                        rowCounts,
                        unionSourceRows,
                        blockCount);
                }

                // Cards are keyed by normalized path, so a refresh keeps the range already set on
                // a file's card. Two cards with the same normalized path make ToDictionary throw,
                // and the catch below handles that.
                var existingByPath = RowScopeFileCards.Where(static c => !string.IsNullOrWhiteSpace(c.FilePath))
                    .ToDictionary(c => GarveRa.WPF.Models.WizardData.NormalizeImportFilePath(c.FilePath!), static c => c, StringComparer.OrdinalIgnoreCase);
                RowScopeFileCards.Clear();
                for (var i = 0; i < paths.Count; i++)
                {
                    var path = paths[i];
                    var normalized = GarveRa.WPF.Models.WizardData.NormalizeImportFilePath(path);
                    // A file with no counted block gets 0 rows.
                    var sourceRows = rowsByFileIndex.TryGetValue(i, out var rc) ? rc : 0;
                    var reusedExistingRow = existingByPath.TryGetValue(normalized, out var priorCard);

                    if (!reusedExistingRow || priorCard is null)
                    {
                        priorCard = new ImportFileRowScopeCardViewModel();
                    }

                    // Owner, path and counts are refreshed on reused and new cards alike.
                    priorCard.Owner = this;
                    priorCard.FilePath = path;
                    priorCard.TotalImportableRows = sourceRows;
                    // The slider maximum never drops below 1, so a file with 0 rows still gets a
                    // maximum of 1.
                    priorCard.RowRangeSliderMaximum = Math.Max(1, sourceRows);
                    priorCard.SetRowCountStatus(IsCsvImportFile(path));

                    // A reused card keeps its current range and only re-checks it against the new
                    // row total. Only new cards take saved or fallback ordinals.
                    if (reusedExistingRow)
                    {
                        priorCard.ReclampAfterTotalRowsChanged();
                    }
                    else
                    {
                        // A saved per-file range takes precedence over the fallback. A saved start
                        // of 0 or below becomes 1, while the end ordinal is passed through
                        // unchanged.
                        var start = Math.Max(1, _fallbackImportRowRangeStartOrdinal);
                        var end = _fallbackImportRowRangeEndOrdinal;
                        if (_savedImportRowRangesByNormalizedPath.TryGetValue(normalized, out var savedRow))
                        {
                            start = savedRow.StartOrdinal > 0 ? savedRow.StartOrdinal : 1;
                            end = savedRow.EndOrdinal;
                        }

                        priorCard.ApplyInitialOrdinals(start, end);
                    }

                    RowScopeFileCards.Add(priorCard);
                }

                // DefaultIfEmpty keeps Max from throwing when no block had a parsable file index,
                // and that case is reported as zero rows.
                var maxSourceRows = rowsByFileIndex.Values.DefaultIfEmpty(0).Max();

                // The message has four cases: zero rows, several files or sheet blocks, a single
                // CSV, or a single workbook with one block. Example: one workbook with blocks of
                // 10 and 25 rows takes the second case and reports 35 rows across 2 sheet blocks.
                if (maxSourceRows == 0)
                {
                    RowCountStatusMessage = paths.Count > 1
                        ? "No non-empty data rows in the selected files."
                        : IsCsvImportFile(paths[0])
                            ? "No non-empty data rows in the CSV."
                            : "No non-empty data rows in the workbook.";
                }
                else if (paths.Count > 1 || blockCount > 1)
                {
                    RowCountStatusMessage =
                        $"{unionSourceRows} non-empty data row(s) total across {blockCount} sheet block(s). Row scope is set independently per file below.";
                }
                else if (IsCsvImportFile(paths[0]))
                {
                    RowCountStatusMessage = $"{maxSourceRows} non-empty data row(s) in the CSV.";
                }
                else
                {
                    RowCountStatusMessage =
                        $"{maxSourceRows} non-empty data row(s) in the sheet(s); range applies per sheet block in that file.";
                }
            }
            catch (Exception ex)
            {
                // Failures in the merge or while building cards end here. The cards are cleared so
                // that no partial set stays on screen.
                _logger.LogError(ex, "Failed to count importable rows for options");
                RowCountStatusMessage = $"Could not read the file: {ex.Message}";
                RowScopeFileCards.Clear();
            }
            finally
            {
                // Setting this to false also updates the cards' slider state. The other notices
                // refresh summaries that read the wizard's file list directly.
                IsLoadingRowCount = false;
                OnPropertyChanged(nameof(ImportFileSummary));
                OnPropertyChanged(nameof(ImportFilesListDisplay));
                OnPropertyChanged(nameof(HasMultipleFiles));
                OnPropertyChanged(nameof(DetectedRowsSummary));
            }
        }

        /// <summary>
        /// Blank text and exact duplicates are ignored. The check is case-sensitive, because
        /// List.Contains uses default string equality.
        /// </summary>
        [RelayCommand]
        private void AddBusinessKeyColumn()
        {
            if (!string.IsNullOrWhiteSpace(NewBusinessKeyColumn) && !BusinessKeyColumns.Contains(NewBusinessKeyColumn))
            {
                // Changing the list in place does not raise a change event for BusinessKeyColumns,
                // so BusinessKeySummary is refreshed here explicitly.
                BusinessKeyColumns.Add(NewBusinessKeyColumn);
                OnPropertyChanged(nameof(BusinessKeySummary));
                NewBusinessKeyColumn = string.Empty;
                ValidateConfiguration();
            }
        }

        /// <summary>
        /// A name that is not in the list does nothing, so no notice or validation runs.
        /// </summary>
        [RelayCommand]
        private void RemoveBusinessKeyColumn(string columnName)
        {
            if (BusinessKeyColumns.Contains(columnName))
            {
                BusinessKeyColumns.Remove(columnName);
                OnPropertyChanged(nameof(BusinessKeySummary));
                ValidateConfiguration();
            }
        }

        /// <summary>
        /// Follows the same rules as business keys: blank names and names already present are
        /// ignored, with a case-sensitive check.
        /// </summary>
        [RelayCommand]
        private void AddRequiredField()
        {
            if (!string.IsNullOrWhiteSpace(NewRequiredField) && !RequiredFields.Contains(NewRequiredField))
            {
                RequiredFields.Add(NewRequiredField);
                NewRequiredField = string.Empty;
                ValidateConfiguration();
            }
        }

        [RelayCommand]
        private void RemoveRequiredField(string fieldName)
        {
            if (RequiredFields.Contains(fieldName))
            {
                RequiredFields.Remove(fieldName);
                ValidateConfiguration();
            }
        }

        /// <summary>
        /// Key and value must both be non-blank. Existing keys are not checked, so the same key can
        /// be added twice; saving then hits ToDictionary with a repeated key, which throws, and the
        /// callers log it.
        /// </summary>
        [RelayCommand]
        private void AddDefaultValue()
        {
            if (!string.IsNullOrWhiteSpace(NewDefaultValueKey) && !string.IsNullOrWhiteSpace(NewDefaultValueValue))
            {
                DefaultValues.Add(new KeyValuePair<string, object>(NewDefaultValueKey, NewDefaultValueValue));
                NewDefaultValueKey = string.Empty;
                NewDefaultValueValue = string.Empty;
                ValidateConfiguration();
            }
        }

        /// <summary>
        /// Removal matches on both the key and the value.
        /// </summary>
        [RelayCommand]
        private void RemoveDefaultValue(KeyValuePair<string, object> defaultValue)
        {
            if (DefaultValues.Contains(defaultValue))
            {
                DefaultValues.Remove(defaultValue);
                ValidateConfiguration();
            }
        }

        /// <summary>
        /// Success is logged only when the write did not throw. A failure is logged and leaves the
        /// earlier saved options in place.
        /// </summary>
        [RelayCommand]
        private void SaveConfiguration()
        {
            try
            {
                WriteBusinessImportOptionsToWizard();
                _logger.LogInformation("Business import options saved successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving business import options");
            }
        }

        /// <summary>Syncs the UI model into <see cref="WizardData.BusinessImportOptions"/> without clearing the validation alert.</summary>
        public void PersistCurrentSettingsToWizardData()
        {
            try
            {
                WriteBusinessImportOptionsToWizard();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error persisting business import options to wizard");
            }
        }

        /// <summary>
        /// Builds a new options object from the current UI state and puts it on WizardData only as
        /// the last step, so an exception during the build leaves the earlier options untouched.
        /// Row ranges, the priority list and the manual decisions each follow their own rules
        /// below.
        /// </summary>
        private void WriteBusinessImportOptionsToWizard()
        {
            // BusinessKeyColumns is passed as the same list instance, while RequiredFields and
            // DefaultValues are copied. The ordered source paths are normalized and blank ones are
            // dropped.
            var options = new BusinessImportOptions
            {
                TargetListName = TargetListName,
                BusinessKeyColumns = BusinessKeyColumns,
                DuplicatePolicy = DuplicatePolicy,
                MissingKeyHandling = MissingKeyHandling,
                InFileDuplicateHandling = InFileDuplicateHandling,
                ReplaceExistingValues = ReplaceExistingValues,
                OnlyReplaceIfNotEmpty = OnlyReplaceIfNotEmpty,
                TrimWhitespace = TrimWhitespace,
                TextCasing = TextCasing,
                ValidateAgainstSharePointSchema = ValidateAgainstSharePointSchema,
                PreviewMode = PreviewMode,
                EnablePreImportValidation = EnablePreImportValidation,
                MaxAllowedErrorRecordPercent = MaxAllowedErrorRecordPercent,
                AllowProceedWithWarnings = AllowProceedWithWarnings,
                SkipPreImportValidationErrors = SkipPreImportValidationErrors,
                ImportRowRangeBySourceFilePath = new Dictionary<string, PerFileImportRowRange>(StringComparer.OrdinalIgnoreCase),
                BatchSize = BatchSize,
                TriggerWorkflows = TriggerWorkflows,
                ImportNote = ImportNote,
                RequiredFields = RequiredFields.ToList(),
                DefaultValues = DefaultValues.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                ImportSourceFilePathsOrdered = _wizardData.GetEffectiveImportFilePaths()
                    .Select(GarveRa.WPF.Models.WizardData.NormalizeImportFilePath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToList()
            };

            // With cards present, each card's range is saved under its normalized path, and the
            // first card's range also becomes the single range. Example: cards for A (1 to 50) and
            // B (10 to 20) save both entries, with 1 to 50 as the single range.
            if (RowScopeFileCards.Count > 0)
            {
                foreach (var card in RowScopeFileCards)
                {
                    var norm = GarveRa.WPF.Models.WizardData.NormalizeImportFilePath(card.FilePath);
                    if (string.IsNullOrWhiteSpace(norm))
                        continue;
                    options.ImportRowRangeBySourceFilePath[norm] = new PerFileImportRowRange
                    {
                        StartOrdinal = card.ImportRowRangeStartOrdinal,
                        EndOrdinal = card.ImportRowRangeEndOrdinal
                    };
                }

                var first = RowScopeFileCards[0];
                options.ImportRowRangeStartOrdinal = first.ImportRowRangeStartOrdinal;
                options.ImportRowRangeEndOrdinal = first.ImportRowRangeEndOrdinal;
            }
            else if (_wizardData.BusinessImportOptions is { } previousRowScope)
            {
                // No cards exist, for example before counting ran or after a read failure, so the
                // previously saved ranges are carried forward. A start of 0 or below becomes 1,
                // and per-file entries are copied into new objects.
                options.ImportRowRangeStartOrdinal = previousRowScope.ImportRowRangeStartOrdinal > 0
                    ? previousRowScope.ImportRowRangeStartOrdinal
                    : 1;
                options.ImportRowRangeEndOrdinal = previousRowScope.ImportRowRangeEndOrdinal;

                if (previousRowScope.ImportRowRangeBySourceFilePath is { Count: > 0 } previousOverrides)
                {
                    foreach (var kv in previousOverrides)
                    {
                        options.ImportRowRangeBySourceFilePath[kv.Key] = new PerFileImportRowRange
                        {
                            StartOrdinal = kv.Value.StartOrdinal,
                            EndOrdinal = kv.Value.EndOrdinal
                        };
                    }
                }
            }
            else
            {
                // Nothing was saved before and no cards exist, so the range comes from the
                // fallback fields.
                options.ImportRowRangeStartOrdinal = _fallbackImportRowRangeStartOrdinal;
                options.ImportRowRangeEndOrdinal = _fallbackImportRowRangeEndOrdinal;
            }

            // The priority order is saved only for KeepByFilePriority. Other policies save an
            // empty list.
            if (InFileDuplicateHandling == InFileDuplicatePolicy.KeepByFilePriority)
            {
                options.InFileDuplicatePriorityFilePaths = FilePriorityList
                    .Select(f => WizardData.NormalizeImportFilePath(f.FilePath))
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToList();
            }
            else
            {
                options.InFileDuplicatePriorityFilePaths = new List<string>();
            }

            // Manual in-file duplicate decisions are kept only while Manual is selected. Any
            // other policy saves an empty, case-insensitive dictionary.
            if (InFileDuplicateHandling == InFileDuplicatePolicy.Manual &&
                _wizardData.BusinessImportOptions?.InFileDuplicateManualDecisions is { Count: > 0 } manual)
            {
                // The decisions come from the options saved before this write and are copied into
                // a new case-insensitive dictionary. No code in this class edits them.
                options.InFileDuplicateManualDecisions = new Dictionary<string, InFileDuplicateGroupDecision>(
                    manual, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                options.InFileDuplicateManualDecisions =
                    new Dictionary<string, InFileDuplicateGroupDecision>(StringComparer.OrdinalIgnoreCase);
            }

            // Replaced last, only after every step above has succeeded.
            _wizardData.BusinessImportOptions = options;
        }

        /// <summary>
        /// Restores every option to its default and drops the saved and fallback row ranges and all
        /// cards. It rebuilds the priority list in plain file order, then starts a row recount
        /// without awaiting it. With no saved ranges left, the recount creates new cards from the 1
        /// to 0 fallback.
        /// </summary>
        [RelayCommand]
        private void ResetToDefaults()
        {
            TargetListName = _wizardData.SelectedListName;
            BusinessKeyColumns.Clear();
            if (_wizardData.SelectedColumns != null)
            {
                BusinessKeyColumns = _wizardData.SelectedColumns
                    .Where(c => !c.IsSystemColumn)
                    .Select(c => c.DisplayName)
                    .ToList();
            }

            DuplicatePolicy = DuplicateRecordPolicy.Skip;
            MissingKeyHandling = MissingKeyPolicy.SkipRow;
            // Hides the file priority panel through the change handler when the policy was
            // different before.
            InFileDuplicateHandling = InFileDuplicatePolicy.SkipAll;
            ReplaceExistingValues = false;
            OnlyReplaceIfNotEmpty = true;
            TrimWhitespace = true;
            TextCasing = TextCasingPolicy.Unchanged;
            ValidateAgainstSharePointSchema = true;
            PreviewMode = false;
            EnablePreImportValidation = true;
            MaxAllowedErrorRecordPercent = 0;
            AllowProceedWithWarnings = true;
            SkipPreImportValidationErrors = false;
            _savedImportRowRangesByNormalizedPath.Clear();
            _fallbackImportRowRangeStartOrdinal = 1;
            _fallbackImportRowRangeEndOrdinal = 0;
            RowScopeFileCards.Clear();
            BatchSize = 20;
            TriggerWorkflows = false;
            ImportNote = string.Empty;
            RequiredFields.Clear();
            DefaultValues.Clear();
            InitializeFilePriorityListFromOptions(null);

            ValidateConfiguration();
            // Not awaited. The recount finishes in the background and reports errors through its
            // own status message.
            _ = RefreshImportableRowCountAsync();
        }

        /// <summary>
        /// Copies saved options into the properties. Row ranges go into the case-insensitive map
        /// under normalized keys, with blank keys skipped. The single range becomes the fallback,
        /// with a start of 0 or below raised to 1. Lists are copied, so edits here leave the saved
        /// object's collections unchanged.
        /// </summary>
        private void LoadFromBusinessImportOptions(BusinessImportOptions options)
        {
            TargetListName = options.TargetListName;
            BusinessKeyColumns = new List<string>(options.BusinessKeyColumns);
            DuplicatePolicy = options.DuplicatePolicy;
            MissingKeyHandling = options.MissingKeyHandling;
            // Setting this runs OnInFileDuplicateHandlingChanged when the value differs, which may
            // build the priority list before the constructor builds it again from the saved paths.
            InFileDuplicateHandling = options.InFileDuplicateHandling;
            ReplaceExistingValues = options.ReplaceExistingValues;
            OnlyReplaceIfNotEmpty = options.OnlyReplaceIfNotEmpty;
            TrimWhitespace = options.TrimWhitespace;
            TextCasing = options.TextCasing;
            ValidateAgainstSharePointSchema = options.ValidateAgainstSharePointSchema;
            PreviewMode = options.PreviewMode;
            EnablePreImportValidation = options.EnablePreImportValidation;
            MaxAllowedErrorRecordPercent = options.MaxAllowedErrorRecordPercent;
            AllowProceedWithWarnings = options.AllowProceedWithWarnings;
            SkipPreImportValidationErrors = options.SkipPreImportValidationErrors;
            _savedImportRowRangesByNormalizedPath.Clear();
            if (options.ImportRowRangeBySourceFilePath is { Count: > 0 } rowRanges)
            {
                foreach (var kv in rowRanges)
                {
                    // Keys are normalized again, so lookups in RefreshImportableRowCountAsync
                    // match however the path was stored.
                    var norm = GarveRa.WPF.Models.WizardData.NormalizeImportFilePath(kv.Key);
                    if (string.IsNullOrWhiteSpace(norm))
                        continue;
                    _savedImportRowRangesByNormalizedPath[norm] = new PerFileImportRowRange
                    {
                        StartOrdinal = kv.Value.StartOrdinal,
                        EndOrdinal = kv.Value.EndOrdinal
                    };
                }
            }

            _fallbackImportRowRangeStartOrdinal = options.ImportRowRangeStartOrdinal > 0 ? options.ImportRowRangeStartOrdinal : 1;
            _fallbackImportRowRangeEndOrdinal = options.ImportRowRangeEndOrdinal;
            BatchSize = options.BatchSize;
            TriggerWorkflows = options.TriggerWorkflows;
            ImportNote = options.ImportNote;
            RequiredFields = new ObservableCollection<string>(options.RequiredFields);
            DefaultValues = new ObservableCollection<KeyValuePair<string, object>>(options.DefaultValues.Select(kvp => new KeyValuePair<string, object>(kvp.Key, kvp.Value)));
        }

        /// <summary>
        /// Runs for every change notice this object raises, computed summaries included, so
        /// validation stays current after any edit.
        /// </summary>
        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Avoid infinite loop - don't validate when validation status changes
            if (e.PropertyName != nameof(HasValidConfiguration))
            {
                ValidateConfiguration();
            }
        }

        /// <summary>
        /// Only a non-blank target list name is required, and the other settings are not checked.
        /// </summary>
        private void ValidateConfiguration()
        {
            // Basic validation
            HasValidConfiguration = !string.IsNullOrWhiteSpace(TargetListName);
        }

        public BusinessImportOptions? GetBusinessImportOptions()
        {
            // With an invalid configuration, or when saving fails, this returns null. Otherwise it
            // saves first and returns the options that were just written.
            if (!HasValidConfiguration)
            {
                return null;
            }

            try
            {
                WriteBusinessImportOptionsToWizard();
                _logger.LogInformation("Business import options saved successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving business import options");
                return null;
            }

            return _wizardData.BusinessImportOptions;
        }

        /// <summary>
        /// Fills the choice lists in a fixed order. Clearing first keeps repeat calls from adding
        /// duplicate entries.
        /// </summary>
        private void InitializeEnumCollections()
        {
            DuplicatePolicies.Clear();
            DuplicatePolicies.Add(DuplicateRecordPolicy.Skip);
            DuplicatePolicies.Add(DuplicateRecordPolicy.CreateNew);
            DuplicatePolicies.Add(DuplicateRecordPolicy.UpdateExisting);

            MissingKeyPolicies.Clear();
            MissingKeyPolicies.Add(MissingKeyPolicy.SkipRow);
            MissingKeyPolicies.Add(MissingKeyPolicy.InsertAnyway);
            MissingKeyPolicies.Add(MissingKeyPolicy.FailImport);

            InFileDuplicatePolicies.Clear();
            InFileDuplicatePolicies.Add(InFileDuplicatePolicy.SkipAll);
            InFileDuplicatePolicies.Add(InFileDuplicatePolicy.KeepFirst);
            InFileDuplicatePolicies.Add(InFileDuplicatePolicy.KeepByFilePriority);
            InFileDuplicatePolicies.Add(InFileDuplicatePolicy.Manual);

            TextCasingPolicies.Clear();
            TextCasingPolicies.Add(TextCasingPolicy.Unchanged);
            TextCasingPolicies.Add(TextCasingPolicy.UpperCase);
            TextCasingPolicies.Add(TextCasingPolicy.LowerCase);
            TextCasingPolicies.Add(TextCasingPolicy.TitleCase);
        }
    }
}
