/*
 * Gathers the import settings held in the shared wizard data and turns them into the read-only
 * summary shown at the confirmation step. When in-file duplicates are set to be resolved manually,
 * it also loads the duplicate groups so the user can keep one row per group or skip the group. The
 * constructor fills the summary properties and the bullet lists, starts duplicate detection if the
 * policy is Manual, and then marks the import as confirmed. Each group reports its own choice
 * changes to a handler that rewrites the whole decision dictionary in the wizard options and
 * raises BulkAction. The bulk commands suppress those handlers and write once at the end, and a
 * debounced filter narrows which groups are shown.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Services;
using GarveRa.WPF.ViewModels.Wizard;
using GarveRa.WPF;

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// ViewModel for the Import Confirmation step (auto-confirmed on view load).
/// </summary>
public partial class ImportConfirmationViewModel : ObservableObject
{
    /// <summary>
    /// Delay between the last edit of FilterText and the rebuild of FilteredDuplicateGroups. Each
    /// edit restarts the timer, so typing three characters quickly gives one rebuild 250 ms after
    /// the last one.
    /// </summary>
    private static readonly TimeSpan FilterDebounceInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Choices offered by the bulk-action picker. Custom is listed so the getter's Custom result
    /// has a matching entry, but choosing it in the setter applies nothing.
    /// </summary>
    private static readonly IReadOnlyList<InFileDuplicateBulkAction> BulkActionOptionsList =
    [
        InFileDuplicateBulkAction.KeepFirst,
        InFileDuplicateBulkAction.SkipAll,
        InFileDuplicateBulkAction.Custom
    ];

    private readonly ILogger<ImportConfirmationViewModel> _logger;
    private readonly WizardData _wizardData;
    private readonly IImportService _importService;
    /// <summary>
    /// Keeps each wired group together with the exact delegate that was subscribed, so
    /// DetachDuplicateGroupSyncHandlers can unsubscribe that same delegate.
    /// </summary>
    private readonly List<(InFileDuplicateGroupViewModel Group, PropertyChangedEventHandler Handler)> _duplicateGroupDecisionHandlers = [];
    /// <summary>
    /// True while a bulk command changes many groups. It stops the per-group handlers from
    /// rewriting the decisions on every single property change, and the command writes once
    /// afterwards.
    /// </summary>
    private bool _suppressGroupChangePropagation;
    /// <summary>
    /// Created on the constructing thread's dispatcher at Background priority. Its Tick runs there,
    /// so the filter rebuild updates the bound collections on that thread.
    /// </summary>
    private readonly DispatcherTimer _filterDebounceTimer;

    [ObservableProperty]
    private string _selectedListDisplayName = string.Empty;

    [ObservableProperty]
    private string _excelFilePath = string.Empty;

    [ObservableProperty]
    private string _excelFileName = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _selectedColumns = new();

    /// <summary>
    /// The list is replaced as a whole, never changed in place. Only a new assignment raises change
    /// notification and refreshes BusinessKeyColumnsDisplay and BusinessKeyColumnsTooltip.
    /// </summary>
    [ObservableProperty]
    private List<string> _businessKeyColumns = new();

    [ObservableProperty]
    private string _duplicatePolicy = string.Empty;

    [ObservableProperty]
    private string _inFileDuplicateHandling = string.Empty;

    [ObservableProperty]
    private string _missingKeyHandling = string.Empty;

    [ObservableProperty]
    private bool _replaceExistingValues;

    /// <summary>
    /// These defaults only remain when the wizard has no BusinessImportOptions. Otherwise
    /// LoadConfirmationData copies the option values over them.
    /// </summary>
    [ObservableProperty]
    private bool _onlyReplaceIfNotEmpty = true;

    [ObservableProperty]
    private bool _trimWhitespace = true;

    [ObservableProperty]
    private string _textCasing = string.Empty;

    [ObservableProperty]
    private bool _validateAgainstSharePointSchema = true;

    [ObservableProperty]
    private bool _previewMode;

    [ObservableProperty]
    private int _batchSize = 20;

    [ObservableProperty]
    private bool _triggerWorkflows;

    [ObservableProperty]
    private string _importNote = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _requiredFields = new();

    [ObservableProperty]
    private ObservableCollection<KeyValuePair<string, object>> _defaultValues = new();

    /// <summary>
    /// Set to true by the constructor and by ConfirmImport. Nothing in this class sets it back to
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _isConfirmed;

    [ObservableProperty]
    private string _importRowScopeSummary = string.Empty;

    [ObservableProperty]
    private string _preImportValidationBehaviorSummary = string.Empty;

    /// <summary>"Ready to import N row(s) into “List”" or a fallback when counts are unknown.</summary>
    [ObservableProperty]
    private string _confirmationSubtitle = string.Empty;

    /// <summary>"SharePoint list: X"</summary>
    [ObservableProperty]
    private string _confirmationListLine = string.Empty;

    /// <summary>"File(s): name(s)"</summary>
    [ObservableProperty]
    private string _confirmationFilesLine = string.Empty;

    /// <summary>
    /// Holds the full paths, one per line, when more than one file is imported. Holds the single
    /// full path for one file, and stays empty when there is none.
    /// </summary>
    [ObservableProperty]
    private string _confirmationFilesTooltip = string.Empty;

    /// <summary>"Rows selected: N" or "Rows selected: N of M"</summary>
    [ObservableProperty]
    private string _confirmationRowsLine = string.Empty;

    /// <summary>"Business key: Col1, Col2"</summary>
    [ObservableProperty]
    private string _confirmationBusinessKeyLine = string.Empty;

    /// <summary>Short human-readable bullets derived from the import configuration.</summary>
    public ObservableCollection<string> ConfirmationBehaviorLines { get; } = new();

    /// <summary>Consequence bullets that mirror the config (e.g. "Validation will not run before import.").</summary>
    public ObservableCollection<ConfirmationImpactItem> ConfirmationImpactLines { get; } = new();

    /// <summary>
    /// Set only in the constructor, when the wizard options ask for Manual in-file duplicate
    /// handling. PersistManualDecisions checks it as one of its two guards.
    /// </summary>
    [ObservableProperty]
    private bool _isManualPolicyActive;

    /// <summary>
    /// True when the options carry at least one priority file path. ApplyPriorityFileToAllGroups
    /// refuses to run without it.
    /// </summary>
    [ObservableProperty]
    private bool _hasFilePriorityList;

    /// <summary>
    /// Master list from the latest detection run. Every entry has a decision handler wired through
    /// WireDuplicateGroup.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<InFileDuplicateGroupViewModel> _duplicateGroups = new();

    /// <summary>
    /// View of <see cref="DuplicateGroups"/> narrowed by <see cref="FilterText"/>; rebuilt after the
    /// filter debounce elapses or when the groups are loaded.
    /// </summary>
    public BulkObservableCollection<InFileDuplicateGroupViewModel> FilteredDuplicateGroups { get; } = new();

    /// <summary>
    /// This and the next two counts are computed from the collections, so
    /// ApplyFilterToDuplicateGroups raises their change notifications by hand.
    /// </summary>
    public int TotalDuplicateGroupsFound => DuplicateGroups.Count;

    public int DisplayedDuplicateGroupCount => FilteredDuplicateGroups.Count;

    public bool HasDuplicateGroupsFound => DuplicateGroups.Count > 0;

    [ObservableProperty]
    private bool _isLoadingDuplicateGroups;

    [ObservableProperty]
    private string _duplicateGroupsStatusMessage = string.Empty;

    [ObservableProperty]
    private string _filterText = string.Empty;

    private void OnFilterDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so the timer fires once per burst of edits instead of repeating at every
        // interval.
        _filterDebounceTimer.Stop();
        ApplyFilterToDuplicateGroups();
    }

    public IReadOnlyList<InFileDuplicateBulkAction> BulkActionOptions => BulkActionOptionsList;

    /// <summary>
    /// The getter derives the current state from the groups. No groups reads as KeepFirst, all
    /// groups skipped reads as SkipAll, and every group keeping its first row reads as KeepFirst.
    /// Any mix reads as Custom; for example, two groups keeping their first row and one skipped
    /// give Custom.
    /// </summary>
    public InFileDuplicateBulkAction BulkAction
    {
        get
        {
            if (DuplicateGroups.Count == 0)
                return InFileDuplicateBulkAction.KeepFirst;

            // The skip check runs first. A group that is not skipped but has no rows fails the
            // keep-first check below and makes the result Custom.
            if (DuplicateGroups.All(g => g.SkipEntireGroup))
                return InFileDuplicateBulkAction.SkipAll;

            if (DuplicateGroups.All(g =>
                    !g.SkipEntireGroup
                    && g.Rows.Count > 0
                    && string.Equals(g.SelectedRowKey, g.Rows[0].RowKey, StringComparison.Ordinal)))
                return InFileDuplicateBulkAction.KeepFirst;

            return InFileDuplicateBulkAction.Custom;
        }
        set
        {
            // Custom only describes mixed choices, so selecting it changes nothing.
            if (value == InFileDuplicateBulkAction.Custom)
                return;
            // Re-selecting the state already in effect is ignored. For example, choosing KeepFirst
            // with no groups loaded does nothing, because the getter already returns KeepFirst.
            if (value == BulkAction)
                return;

            switch (value)
            {
                case InFileDuplicateBulkAction.KeepFirst:
                    ApplyKeepFirstToAllGroups();
                    break;
                case InFileDuplicateBulkAction.SkipAll:
                    ApplySkipAllToAllGroups();
                    break;
            }

            // The apply methods already raise this. Raising it again makes the binding re-read the
            // computed getter after the switch.
            OnPropertyChanged(nameof(BulkAction));
        }
    }

    /// <summary>
    /// Joined with commas for inline display, while the tooltip below puts one column per line.
    /// Both are empty when no key columns are set.
    /// </summary>
    public string BusinessKeyColumnsDisplay
        => BusinessKeyColumns.Count == 0
            ? string.Empty
            : string.Join(", ", BusinessKeyColumns);

    public string BusinessKeyColumnsTooltip
        => BusinessKeyColumns.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, BusinessKeyColumns);

    /// <summary>
    /// Generated hook for BusinessKeyColumns. It raises notifications for the two properties
    /// derived from the list.
    /// </summary>
    partial void OnBusinessKeyColumnsChanged(List<string> value)
    {
        OnPropertyChanged(nameof(BusinessKeyColumnsDisplay));
        OnPropertyChanged(nameof(BusinessKeyColumnsTooltip));
    }

    /// <summary>
    /// Restarts the debounce timer on every change; the filter is applied once the timer elapses.
    /// </summary>
    partial void OnFilterTextChanged(string value)
    {
        // Clearing FilterText during a duplicate reload also lands here and starts the timer. The
        // direct call to ApplyFilterToDuplicateGroups that follows stops it again.
        _filterDebounceTimer.Stop();
        _filterDebounceTimer.Start();
    }

    public ImportConfirmationViewModel(
        ILogger<ImportConfirmationViewModel> logger,
        WizardData wizardData,
        IImportService importService)
    {
        _logger = logger;
        _wizardData = wizardData;
        _importService = importService;

        // The timer must exist before LoadDuplicateGroupsAsync runs, because that method sets
        // FilterText and so reaches OnFilterTextChanged.
        _filterDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = FilterDebounceInterval
        };
        _filterDebounceTimer.Tick += OnFilterDebounceTick;

        // Any exception here is logged inside LoadConfirmationData, so the constructor still goes
        // on to the duplicate setup and the confirmation.
        LoadConfirmationData();

        // The property pattern is false when the options are null, so no duplicate loading happens
        // without options.
        if (_wizardData.BusinessImportOptions is { InFileDuplicateHandling: InFileDuplicatePolicy.Manual })
        {
            IsManualPolicyActive = true;
            UpdateHasFilePriorityList();
            // Not awaited. The method catches and logs its own failures and reports them through
            // DuplicateGroupsStatusMessage, and the group collections fill in after the
            // constructor has returned.
            _ = LoadDuplicateGroupsAsync();
        }

        // Auto-confirm on view load so the user doesn't need to click a button
        IsConfirmed = true;

        _logger.LogDebug("Import automatically confirmed on view load");
    }

    private void UpdateHasFilePriorityList()
    {
        var priorityPaths = _wizardData.BusinessImportOptions?.InFileDuplicatePriorityFilePaths;
        // False both when the options are null and when the list is empty.
        HasFilePriorityList = priorityPaths is { Count: > 0 };
    }

    /// <summary>
    /// Writes the manual duplicate decisions to the wizard data and detaches the group handlers,
    /// as long as the manual policy is still active.
    /// </summary>
    public void PersistManualDecisions()
    {
        // Checks both the flag from construction and the current wizard option. If the policy is
        // no longer Manual, nothing is written and the handlers stay attached.
        if (!IsManualPolicyActive || _wizardData.BusinessImportOptions?.InFileDuplicateHandling != InFileDuplicatePolicy.Manual)
            return;

        // The decisions are written before detaching. Once the handlers are detached, later edits
        // to the groups no longer reach the wizard.
        WriteManualDecisionsToWizard();
        DetachDuplicateGroupSyncHandlers();
    }

    /// <summary>
    /// Unsubscribes every recorded handler and empties the record. Called before a reload so the
    /// old group objects stop writing decisions.
    /// </summary>
    private void DetachDuplicateGroupSyncHandlers()
    {
        foreach (var (group, handler) in _duplicateGroupDecisionHandlers)
            group.PropertyChanged -= handler;

        _duplicateGroupDecisionHandlers.Clear();
    }

    /// <summary>
    /// Copies the wizard state into the display properties inside a single try. If a step throws,
    /// the properties set before it keep their values and the rest keep their defaults.
    /// </summary>
    private void LoadConfirmationData()
    {
        try
        {
            SelectedListDisplayName = _wizardData.SelectedListName;

            // Three display cases. For two paths ending in x.xlsx and y.xlsx, ExcelFileName
            // becomes "2 files — x.xlsx" and ExcelFilePath lists both full paths on separate
            // lines.
            var effectivePaths = _wizardData.GetEffectiveImportFilePaths().ToList();
            if (effectivePaths.Count == 0)
            {
                ExcelFilePath = string.Empty;
                ExcelFileName = "No file selected";
            }
            else if (effectivePaths.Count == 1)
            {
                ExcelFilePath = effectivePaths[0];
                ExcelFileName = Path.GetFileName(effectivePaths[0]);
            }
            else
            {
                ExcelFilePath = string.Join(Environment.NewLine, effectivePaths);
                ExcelFileName = $"{effectivePaths.Count} files — {Path.GetFileName(effectivePaths[0])}";
            }

            SelectedColumns.Clear();
            // Reset before filling, so both summaries stay empty when the wizard has no options.
            ImportRowScopeSummary = string.Empty;
            PreImportValidationBehaviorSummary = string.Empty;
            if (_wizardData.SelectedColumns != null)
            {
                foreach (var column in _wizardData.SelectedColumns)
                {
                    SelectedColumns.Add(column.DisplayName);
                }
            }

            if (_wizardData.BusinessImportOptions != null)
            {
                var options = _wizardData.BusinessImportOptions;

                // A new list is assigned, which copies the key columns and triggers
                // OnBusinessKeyColumnsChanged.
                BusinessKeyColumns = new List<string>(options.BusinessKeyColumns);
                DuplicatePolicy = GetDisplayName(options.DuplicatePolicy);
                // No live groups exist yet at this point. The summary is just the label for the
                // configured policy.
                InFileDuplicateHandling = BuildInFileDuplicateHandlingSummary(options, liveGroups: null);
                MissingKeyHandling = GetDisplayName(options.MissingKeyHandling);
                ReplaceExistingValues = options.ReplaceExistingValues;
                OnlyReplaceIfNotEmpty = options.OnlyReplaceIfNotEmpty;
                TrimWhitespace = options.TrimWhitespace;
                TextCasing = GetDisplayName(options.TextCasing);
                ValidateAgainstSharePointSchema = options.ValidateAgainstSharePointSchema;
                PreviewMode = options.PreviewMode;
                BatchSize = options.BatchSize;
                TriggerWorkflows = options.TriggerWorkflows;
                ImportNote = options.ImportNote;
                RequiredFields = new ObservableCollection<string>(options.RequiredFields);
                // DefaultValues entries are copied into new pairs with object values, so the
                // collection holds its own entries.
                DefaultValues = new ObservableCollection<KeyValuePair<string, object>>(
                    options.DefaultValues.Select(kvp => new KeyValuePair<string, object>(kvp.Key, kvp.Value)));
                ImportRowScopeSummary = BuildImportRowScopeSummary(options);
                // With a limit of 5 and warnings not allowed, the non-skip branch gives
                // "Pre-import dry run: max error rate 5% — warnings block import."
                PreImportValidationBehaviorSummary = options.SkipPreImportValidationErrors
                    ? "Pre-import dry run: row errors and warning blocks are ignored (structural issues such as missing required columns can still block)."
                    : $"Pre-import dry run: max error rate {options.MaxAllowedErrorRecordPercent}% — warnings {(options.AllowProceedWithWarnings ? "allowed" : "block import")}.";

                // Must run after SelectedListDisplayName and BusinessKeyColumns are set, because
                // it reads both. When options are null, the key line shows "(not configured)".
                BuildBusinessSummaryLines(options, effectivePaths);
            }
            else
            {
                BuildBusinessSummaryLines(null, effectivePaths);
            }

            _logger.LogDebug("Confirmation data loaded successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading confirmation data");
        }
    }

    /// <summary>
    /// Builds a fresh options object carrying only the six fields used to shape values, with the
    /// dictionary and list copied, for duplicate detection. When the wizard has no options, the
    /// values come from a new BusinessImportOptions, and all other fields keep that type's
    /// defaults.
    /// </summary>
    private BusinessImportOptions CreateFieldOptionsSnapshot()
    {
        var options = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
        return new BusinessImportOptions
        {
            TrimWhitespace = options.TrimWhitespace,
            TextCasing = options.TextCasing,
            ReplaceExistingValues = options.ReplaceExistingValues,
            OnlyReplaceIfNotEmpty = options.OnlyReplaceIfNotEmpty,
            DefaultValues = options.DefaultValues.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
            BusinessKeyColumns = new List<string>(options.BusinessKeyColumns)
        };
    }

    /// <summary>
    /// Builds a detection context from the wizard data and asks the import service for duplicate
    /// groups. It then rebuilds the group view models, restores saved decisions, writes the
    /// decisions back and refreshes the filtered view. IsLoadingDuplicateGroups is cleared in the
    /// finally block on every path.
    /// </summary>
    private async Task LoadDuplicateGroupsAsync()
    {
        try
        {
            IsLoadingDuplicateGroups = true;
            DuplicateGroupsStatusMessage = "Loading duplicate groups…";

            var fieldOptions = CreateFieldOptionsSnapshot();
            var (ctx, err) = await InFileDuplicateDetectionContextBuilder.BuildAsync(_wizardData, _importService, fieldOptions);
            // A null context means the builder could not prepare the data. The builder's error is
            // shown, or a generic message when it gives none.
            if (ctx == null)
            {
                DuplicateGroupsStatusMessage = err ?? "Could not load import data for duplicate detection.";
                return;
            }

            var detected = await _importService.DetectInFileDuplicateGroupsAsync(
                ctx.MergedData,
                ctx.FieldOptions,
                ctx.AllColumns,
                ctx.SharePointKeyInternals,
                ctx.OrderedImportPaths);

            // Handlers are detached before the lists are cleared, so the groups being discarded
            // can no longer write decisions.
            DetachDuplicateGroupSyncHandlers();

            DuplicateGroups.Clear();
            FilteredDuplicateGroups.Clear();
            // A fresh detection always starts unfiltered.
            FilterText = string.Empty;

            // Decisions saved on an earlier visit are applied to groups with the same business
            // key.
            var savedDecisions = _wizardData.BusinessImportOptions?.InFileDuplicateManualDecisions;
            foreach (var g in detected)
            {
                var groupVm = new InFileDuplicateGroupViewModel { BusinessKey = g.BusinessKey };
                // Business key pairs Id=7 and Region=North display as "Id=7, Region=North". The
                // raw BusinessKey is used when there are no pairs.
                groupVm.BusinessKeyDisplay = g.BusinessKeyPairs.Count > 0
                    ? string.Join(", ", g.BusinessKeyPairs.Select(kv => kv.Key + "=" + kv.Value))
                    : g.BusinessKey;
                // Computed once per group and shared by every row's preview, so each preview shows
                // only the fields that differ within the group.
                var differingKeys = ComputeDifferingFieldKeys(g.Rows);
                foreach (var r in g.Rows)
                {
                    var diffText = BuildRowDiffPreviewText(r.RawFields, differingKeys);
                    groupVm.Rows.Add(new InFileDuplicateRowDisplayViewModel
                    {
                        RowKey = r.RowKey,
                        SourceFileLabel = GetSourceLabelForDuplicateRow(r),
                        InnerSheetName = r.InnerSheetName,
                        ExcelRowNumber = r.ExcelRowNumber,
                        BusinessKeyDisplay = r.BusinessKeyDisplay,
                        FieldsPreviewText = diffText
                    });
                }

                // SkipGroup restores the skip flag. A kept row is restored only if a row with that
                // key is still present, compared case-insensitively; otherwise the group keeps its
                // defaults. This runs before WireDuplicateGroup, so these assignments do not
                // trigger a write.
                if (savedDecisions != null && savedDecisions.TryGetValue(g.BusinessKey, out var d))
                {
                    if (d.Resolution == InFileDuplicateManualResolution.SkipGroup)
                        groupVm.SkipEntireGroup = true;
                    else if (!string.IsNullOrEmpty(d.KeepRowKey)
                             && groupVm.Rows.Any(r => string.Equals(r.RowKey, d.KeepRowKey, StringComparison.OrdinalIgnoreCase)))
                        groupVm.SelectedRowKey = d.KeepRowKey;
                }

                WireDuplicateGroup(groupVm);
                DuplicateGroups.Add(groupVm);
            }

            DuplicateGroupsStatusMessage = detected.Count == 0
                ? "No duplicate business keys found in the merged import data."
                : $"{detected.Count} duplicate group(s). Use bulk actions or adjust each group. With no row selected, the entire group is skipped.";

            var totalRows = DuplicateGroups.Sum(g => g.Rows.Count);
            _logger.LogDebug("In-file duplicate groups loaded: {GroupCount} group(s), {RowCount} row(s)",
                DuplicateGroups.Count, totalRows);

            // Eagerly populate the filtered view used by the grouped list.
            ApplyFilterToDuplicateGroups();

            // Written once after all groups are built. The dictionary then holds exactly the
            // detected groups, and any group with no selected row is recorded as SkipGroup.
            WriteManualDecisionsToWizard();

            OnPropertyChanged(nameof(BulkAction));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Load duplicate groups on confirmation failed");
            // The collections may be partly filled when detection throws midway. The user sees the
            // exception message.
            DuplicateGroupsStatusMessage = "Could not load duplicate groups: " + ex.Message;
        }
        finally
        {
            IsLoadingDuplicateGroups = false;
        }
    }

    /// <summary>
    /// Subscribes a handler that rewrites the wizard decisions and re-evaluates BulkAction whenever
    /// the group's skip flag or selected row changes.
    /// </summary>
    private void WireDuplicateGroup(InFileDuplicateGroupViewModel groupVm)
    {
        void Handler(object? _, PropertyChangedEventArgs args)
        {
            // Changes to any other property of the group are ignored.
            if (args.PropertyName is not (nameof(InFileDuplicateGroupViewModel.SkipEntireGroup)
                                           or nameof(InFileDuplicateGroupViewModel.SelectedRowKey)))
                return;
            // Set by the bulk commands. They write once themselves after changing every group.
            if (_suppressGroupChangePropagation)
                return;
            // Each single change rebuilds the dictionary from all groups, not just the one that
            // changed.
            WriteManualDecisionsToWizard();
            OnPropertyChanged(nameof(BulkAction));
        }

        groupVm.PropertyChanged += Handler;
        _duplicateGroupDecisionHandlers.Add((groupVm, Handler));
    }

    /// <summary>
    /// Replaces InFileDuplicateManualDecisions with a new dictionary keyed case-insensitively by
    /// business key. For example, a skipped group becomes SkipGroup, a group with row "r2" selected
    /// becomes KeepRow r2, and a group with nothing selected becomes SkipGroup. Keys that differ
    /// only in case collapse into one entry, and the later group wins.
    /// </summary>
    private void WriteManualDecisionsToWizard()
    {
        var options = _wizardData.BusinessImportOptions;
        // Nothing is written unless the options exist and still use Manual handling.
        if (options == null || options.InFileDuplicateHandling != InFileDuplicatePolicy.Manual)
            return;

        var dict = new Dictionary<string, InFileDuplicateGroupDecision>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in DuplicateGroups)
        {
            if (g.SkipEntireGroup || string.IsNullOrEmpty(g.SelectedRowKey))
                dict[g.BusinessKey] = new InFileDuplicateGroupDecision
                {
                    Resolution = InFileDuplicateManualResolution.SkipGroup
                };
            else
                dict[g.BusinessKey] = new InFileDuplicateGroupDecision
                {
                    Resolution = InFileDuplicateManualResolution.KeepRow,
                    KeepRowKey = g.SelectedRowKey
                };
        }

        options.InFileDuplicateManualDecisions = dict;
        _logger.LogDebug("In-file duplicate decisions persisted: {DecisionCount} group(s)", dict.Count);

        // Updates the in-file duplicate summary text after each write.
        RefreshInFileDuplicateSummaryDisplay();
    }

    /// <summary>
    /// Rebuilds <see cref="FilteredDuplicateGroups"/> from <see cref="DuplicateGroups"/> using the
    /// current filter text.
    /// </summary>
    private void ApplyFilterToDuplicateGroups()
    {
        // Stops any pending tick so a direct call is not followed by a second rebuild from the
        // timer.
        _filterDebounceTimer.Stop();

        // The filter is trimmed, so whitespace-only text shows every group.
        var filter = FilterText?.Trim() ?? string.Empty;
        IEnumerable<InFileDuplicateGroupViewModel> source = DuplicateGroups;
        if (!string.IsNullOrEmpty(filter))
        {
            source = source.Where(g => GroupMatchesFilter(g, filter));
        }

        // The filtered view is rebuilt from the master list and keeps its order.
        FilteredDuplicateGroups.ReplaceAll(source);
        OnPropertyChanged(nameof(TotalDuplicateGroupsFound));
        OnPropertyChanged(nameof(DisplayedDuplicateGroupCount));
        OnPropertyChanged(nameof(HasDuplicateGroupsFound));
    }

    /// <summary>
    /// A group matches when its key display or any row's source file label contains the filter,
    /// ignoring case. For example, "north" matches "Id=7, Region=North". Row preview text is not
    /// searched.
    /// </summary>
    private static bool GroupMatchesFilter(InFileDuplicateGroupViewModel group, string filter)
    {
        if (!string.IsNullOrEmpty(group.BusinessKeyDisplay)
            && group.BusinessKeyDisplay.Contains(filter, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var row in group.Rows)
        {
            if (!string.IsNullOrEmpty(row.SourceFileLabel)
                && row.SourceFileLabel.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void RefreshInFileDuplicateSummaryDisplay()
    {
        // Without options there is no policy to describe, so the summary is left as it is.
        if (_wizardData.BusinessImportOptions == null)
            return;
        InFileDuplicateHandling = BuildInFileDuplicateHandlingSummary(
            _wizardData.BusinessImportOptions,
            DuplicateGroups.ToList());
    }

    /// <summary>
    /// Selects each group's first row and clears its skip flag. A group with no rows gets a null
    /// selection and is therefore written as SkipGroup. The try/finally resets the suppression flag
    /// even if a group setter throws.
    /// </summary>
    [RelayCommand]
    private void ApplyKeepFirstToAllGroups()
    {
        _suppressGroupChangePropagation = true;
        try
        {
            foreach (var g in DuplicateGroups)
            {
                g.SkipEntireGroup = false;
                g.SelectedRowKey = g.Rows.FirstOrDefault()?.RowKey;
            }
        }
        finally
        {
            _suppressGroupChangePropagation = false;
        }

        WriteManualDecisionsToWizard();
        OnPropertyChanged(nameof(BulkAction));
    }

    /// <summary>
    /// Marks every group as skipped and clears its selection, then writes all decisions once.
    /// </summary>
    [RelayCommand]
    private void ApplySkipAllToAllGroups()
    {
        _suppressGroupChangePropagation = true;
        try
        {
            foreach (var g in DuplicateGroups)
            {
                g.SkipEntireGroup = true;
                g.SelectedRowKey = null;
            }
        }
        finally
        {
            _suppressGroupChangePropagation = false;
        }

        WriteManualDecisionsToWizard();
        OnPropertyChanged(nameof(BulkAction));
    }

    /// <summary>
    /// For each group, picks the row whose source file appears earliest in the configured priority
    /// list. Groups with no matching row keep their current choice. Because the comparison is
    /// strict, a tie keeps the earlier row. For example, with priority order b.xlsx then a.xlsx,
    /// rows from a.xlsx (rank 1) and b.xlsx (rank 0) give the b.xlsx row.
    /// </summary>
    [RelayCommand]
    private void ApplyPriorityFileToAllGroups()
    {
        if (!HasFilePriorityList)
        {
            DuplicateGroupsStatusMessage = "No file priority configured in Import Options.";
            return;
        }

        // HasFilePriorityList was true only when the options had a non-empty priority list.
        var priority = _wizardData.BusinessImportOptions!.InFileDuplicatePriorityFilePaths;
        var appliedCount = 0;
        var totalGroups = DuplicateGroups.Count;

        _suppressGroupChangePropagation = true;
        try
        {
            foreach (var g in DuplicateGroups)
            {
                InFileDuplicateRowDisplayViewModel? best = null;
                var bestRank = int.MaxValue;
                foreach (var row in g.Rows)
                {
                    var rank = GetPriorityRankForSourceLabel(row.SourceFileLabel, priority);
                    if (rank < int.MaxValue && rank < bestRank)
                    {
                        bestRank = rank;
                        best = row;
                    }
                }

                if (best != null)
                {
                    g.SkipEntireGroup = false;
                    g.SelectedRowKey = best.RowKey;
                    appliedCount++;
                }
            }
        }
        finally
        {
            _suppressGroupChangePropagation = false;
        }

        // Reports how many groups were matched, for example "Priority file matched 3 of 5
        // group(s)".
        DuplicateGroupsStatusMessage = $"Priority file matched {appliedCount} of {totalGroups} group(s). " +
                                       "Others stay unchanged (no matching file = skip group by default).";
        WriteManualDecisionsToWizard();
        OnPropertyChanged(nameof(BulkAction));
    }

    /// <summary>
    /// Lower rank = higher priority (earlier in the ordered list).
    /// </summary>
    private static int GetPriorityRankForSourceLabel(string sourceFileLabel, IReadOnlyList<string> priorityOrdered)
    {
        if (string.IsNullOrWhiteSpace(sourceFileLabel) || priorityOrdered.Count == 0)
            return int.MaxValue;
        for (var i = 0; i < priorityOrdered.Count; i++)
        {
            var p = priorityOrdered[i];
            if (string.IsNullOrWhiteSpace(p))
                continue;
            if (string.Equals(Path.GetFileName(p.Trim()), sourceFileLabel.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return int.MaxValue;
    }

    /// <summary>
    /// Collects every field name across the rows in first-seen order. It then keeps the names whose
    /// value differs, by ordinal comparison, from the first row's value in at least one row. For
    /// example, rows {Name=Ann, City=Oslo} and {Name=Ann, City=Bergen} give ["City"]. A single row
    /// or no rows gives an empty list.
    /// </summary>
    private static List<string> ComputeDifferingFieldKeys(IReadOnlyList<InFileDuplicateRow> rows)
    {
        if (rows == null || rows.Count <= 1)
            return new List<string>();

        var allKeys = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            if (r.RawFields == null)
                continue;
            foreach (var k in r.RawFields.Keys)
            {
                if (seen.Add(k))
                    allKeys.Add(k);
            }
        }

        var result = new List<string>();
        foreach (var key in allKeys)
        {
            string? first = null;
            var any = false;
            var differs = false;
            foreach (var r in rows)
            {
                // A missing field and a null value both count as an empty string, so they compare
                // equal to an empty value.
                var v = r.RawFields != null && r.RawFields.TryGetValue(key, out var x) ? x ?? string.Empty : string.Empty;
                if (!any)
                {
                    first = v;
                    any = true;
                }
                else if (!string.Equals(first, v, StringComparison.Ordinal))
                {
                    differs = true;
                    break;
                }
            }

            if (differs)
                result.Add(key);
        }

        return result;
    }

    /// <summary>
    /// Shows the differing fields as key=value pairs, for example "City=Oslo". It returns
    /// "(identical)" when nothing differs, which also covers single-row groups.
    /// </summary>
    private static string BuildRowDiffPreviewText(IReadOnlyDictionary<string, string?> rowFields, IReadOnlyList<string> differingKeys)
    {
        if (differingKeys == null || differingKeys.Count == 0)
            return "(identical)";
        var parts = new List<string>(differingKeys.Count);
        foreach (var key in differingKeys)
        {
            var v = rowFields != null && rowFields.TryGetValue(key, out var x) ? x ?? string.Empty : string.Empty;
            parts.Add(key + "=" + v);
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Returns the source file name for a duplicate row, falling back to the file name carried in the sheet key.
    /// </summary>
    private static string GetSourceLabelForDuplicateRow(InFileDuplicateRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.SourceFilePath))
            return Path.GetFileName(row.SourceFilePath);

        // The fallback cuts the sheet key at " — " and then drops everything up to the first
        // underscore. For example, "3_Orders.xlsx — Sheet1" gives "Orders.xlsx". When there is no
        // underscore, or it is the last character, the cut prefix is returned whole.
        var sheetKey = row.SheetKey;
        var sep = sheetKey.IndexOf(" — ", StringComparison.Ordinal);
        if (sep >= 0)
            sheetKey = sheetKey[..sep];
        var underscore = sheetKey.IndexOf('_');
        return underscore < 0 || underscore + 1 >= sheetKey.Length ? sheetKey : sheetKey[(underscore + 1)..];
    }

    /// <summary>
    /// Sets the flag and logs. The constructor has already set IsConfirmed, so this repeats that
    /// state.
    /// </summary>
    [RelayCommand]
    private void ConfirmImport()
    {
        try
        {
            IsConfirmed = true;
            _logger.LogInformation("Import confirmed by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error confirming import");
        }
    }

    /// <summary>
    /// Unknown enum values fall back to their name, here and in the other display-name helpers.
    /// </summary>
    private string GetDisplayName(DuplicateRecordPolicy policy)
    {
        return policy switch
        {
            DuplicateRecordPolicy.UpdateExisting => "Update Existing",
            DuplicateRecordPolicy.Skip => "Skip",
            DuplicateRecordPolicy.CreateNew => "Create New",
            _ => policy.ToString()
        };
    }

    private static string BuildInFileDuplicateHandlingSummary(
        BusinessImportOptions options,
        IReadOnlyList<InFileDuplicateGroupViewModel>? liveGroups)
    {
        _ = liveGroups;
        return options.InFileDuplicateHandling switch
        {
            InFileDuplicatePolicy.KeepFirst => "Keep First",
            InFileDuplicatePolicy.SkipAll => "Skip All",
            InFileDuplicatePolicy.KeepByFilePriority => "Keep by File Priority",
            InFileDuplicatePolicy.Manual => "Manual Selection",
            _ => options.InFileDuplicateHandling.ToString()
        };
    }

    private string GetDisplayName(MissingKeyPolicy policy)
    {
        return policy switch
        {
            MissingKeyPolicy.SkipRow => "Skip Row",
            MissingKeyPolicy.InsertAnyway => "Insert Anyway",
            MissingKeyPolicy.FailImport => "Fail Import",
            _ => policy.ToString()
        };
    }

    private string GetDisplayName(TextCasingPolicy policy)
    {
        return policy switch
        {
            TextCasingPolicy.Unchanged => "Unchanged",
            TextCasingPolicy.UpperCase => "Upper Case",
            TextCasingPolicy.LowerCase => "Lower Case",
            TextCasingPolicy.TitleCase => "Title Case",
            _ => policy.ToString()
        };
    }

    /// <summary>
    /// A per-file range map takes precedence over the single range. Its lines follow
    /// ImportSourceFilePathsOrdered, matched after path normalization. If no ordered path matches,
    /// the map entries are listed sorted by key. Otherwise the single range is used with the start
    /// raised to at least 1; for example, start 0 and end 50 give "1–50".
    /// </summary>
    private static string BuildImportRowScopeSummary(BusinessImportOptions options)
    {
        var map = options.ImportRowRangeBySourceFilePath;
        if (map is { Count: > 0 })
        {
            var lines = new List<string>();
            var orderedPaths = options.ImportSourceFilePathsOrdered;
            if (orderedPaths is { Count: > 0 })
            {
                foreach (var rawPath in orderedPaths)
                {
                    var norm = WizardData.NormalizeImportFilePath(rawPath);
                    if (string.IsNullOrWhiteSpace(norm) || !TryGetPerFileRange(map, norm, out var range) || range == null)
                        continue;
                    // The label is taken from the raw path unless the raw path is blank.
                    var label = string.IsNullOrWhiteSpace(rawPath) ? Path.GetFileName(norm) : Path.GetFileName(rawPath);
                    lines.Add(FormatOneFileRowScopeLine(label!, range));
                }
            }

            if (lines.Count == 0)
            {
                foreach (var kv in map.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                {
                    lines.Add(FormatOneFileRowScopeLine(Path.GetFileName(kv.Key), kv.Value));
                }
            }

            return "Import row ranges by file:" + Environment.NewLine + string.Join(Environment.NewLine, lines);
        }

        var singleStart = Math.Max(1, options.ImportRowRangeStartOrdinal);
        if (options.ImportRowRangeEndOrdinal > 0)
        {
            return $"Import row range: {singleStart}–{options.ImportRowRangeEndOrdinal} (inclusive, per worksheet, non-empty rows only).";
        }

        return $"Import row range: {singleStart} through the last non-empty data row in each worksheet.";
    }

    /// <summary>
    /// Tries a direct lookup with the map's own comparer first. It then scans the keys, normalizing
    /// each one and comparing it case-insensitively, and the first match wins. On failure the out
    /// range is null and the result is false.
    /// </summary>
    private static bool TryGetPerFileRange(
        Dictionary<string, PerFileImportRowRange> map,
        string normalizedPath,
        out PerFileImportRowRange range)
    {
        if (map.TryGetValue(normalizedPath, out range) && range != null)
        {
            return true;
        }

        foreach (var kv in map)
        {
            if (string.Equals(
                    WizardData.NormalizeImportFilePath(kv.Key),
                    normalizedPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                range = kv.Value;
                return true;
            }
        }

        range = null!;
        return false;
    }

    /// <summary>
    /// An end of zero or less means open-ended. For example, start 5 and end 20 give "a.xlsx: 5–20
    /// (inclusive, per worksheet block for this file)".
    /// </summary>
    private static string FormatOneFileRowScopeLine(string fileLabel, PerFileImportRowRange range)
    {
        var start = Math.Max(1, range.StartOrdinal);
        var end = range.EndOrdinal;
        string scope = end <= 0
            ? $"{start} through the last non-empty row in each worksheet block for this file"
            : $"{start}–{end} (inclusive, per worksheet block for this file)";
        return fileLabel + ": " + scope;
    }

    /// <summary>
    /// Fills the list, files, rows and business-key lines, then the behavior and impact bullets.
    /// The file lines use file names in the text and full paths in the tooltip.
    /// </summary>
    private void BuildBusinessSummaryLines(BusinessImportOptions? options, IReadOnlyList<string> importPaths)
    {
        var listName = string.IsNullOrWhiteSpace(SelectedListDisplayName) ? "(no list)" : SelectedListDisplayName;
        ConfirmationListLine = $"SharePoint list: {listName}";

        if (importPaths.Count == 0)
        {
            ConfirmationFilesLine = "File(s): (no file selected)";
            ConfirmationFilesTooltip = string.Empty;
        }
        else if (importPaths.Count == 1)
        {
            ConfirmationFilesLine = $"File(s): {Path.GetFileName(importPaths[0])}";
            ConfirmationFilesTooltip = importPaths[0];
        }
        else
        {
            ConfirmationFilesLine = $"File(s): {importPaths.Count} files — "
                + string.Join(", ", importPaths.Select(Path.GetFileName));
            ConfirmationFilesTooltip = string.Join(Environment.NewLine, importPaths);
        }

        // A count of zero or less shows "count unavailable". A differing scanned total adds "of
        // M"; for example, 30 selected of 40 gives "Rows selected: 30 of 40".
        var (rowsSelected, totalScannedRows) = ComputeSelectedRowCounts(options);
        ConfirmationRowsLine = rowsSelected <= 0
            ? "Rows selected: (count unavailable)"
            : totalScannedRows > 0 && totalScannedRows != rowsSelected
                ? $"Rows selected: {rowsSelected} of {totalScannedRows}"
                : $"Rows selected: {rowsSelected}";

        var businessKeyDisplay = BusinessKeyColumns.Count == 0
            ? "(not configured)"
            : string.Join(", ", BusinessKeyColumns);
        ConfirmationBusinessKeyLine = $"Business key: {businessKeyDisplay}";

        ConfirmationSubtitle = rowsSelected > 0
            ? $"Ready to import {rowsSelected} row(s) into “{listName}”"
            : $"Ready to import into “{listName}”";

        BuildBehaviorLines(options);
        BuildImpactLines(options, rowsSelected);
    }

    /// <summary>
    /// Per-file ranges that are open-ended are skipped, because their row count is unknown.
    /// Selected rows add up end − start + 1, and scanned adds up the ends. For example, 1–10 and
    /// 5–20 with a third file open-ended give (26, 30). A single open-ended range gives (0, 0), and
    /// a start past the end adds 0.
    /// </summary>
    private static (int Selected, int Scanned) ComputeSelectedRowCounts(BusinessImportOptions? options)
    {
        if (options is null)
            return (0, 0);

        var map = options.ImportRowRangeBySourceFilePath;
        if (map is { Count: > 0 })
        {
            var selected = 0;
            var scannedAtLeast = 0;
            foreach (var kv in map)
            {
                var start = Math.Max(1, kv.Value.StartOrdinal);
                var end = kv.Value.EndOrdinal;
                if (end <= 0)
                    continue;
                selected += Math.Max(0, end - start + 1);
                scannedAtLeast += end;
            }

            return (selected, scannedAtLeast);
        }

        var rangeStart = Math.Max(1, options.ImportRowRangeStartOrdinal);
        var rangeEnd = options.ImportRowRangeEndOrdinal;
        if (rangeEnd <= 0)
            return (0, 0);
        return (Math.Max(0, rangeEnd - rangeStart + 1), rangeEnd);
    }

    /// <summary>
    /// Rebuilds the bullet list in a fixed order: record duplicates, in-file duplicates, missing
    /// keys, whitespace, casing, overwrite, validation. Null options leave the list empty.
    /// </summary>
    private void BuildBehaviorLines(BusinessImportOptions? options)
    {
        ConfirmationBehaviorLines.Clear();
        if (options is null)
            return;

        ConfirmationBehaviorLines.Add(options.DuplicatePolicy switch
        {
            DuplicateRecordPolicy.UpdateExisting => "Existing SharePoint records with the same business key will be updated.",
            DuplicateRecordPolicy.Skip => "Existing SharePoint records with the same business key will be skipped.",
            DuplicateRecordPolicy.CreateNew => "A new SharePoint record will be created even when a matching key already exists.",
            _ => $"Duplicate handling: {options.DuplicatePolicy}"
        });

        ConfirmationBehaviorLines.Add(options.InFileDuplicateHandling switch
        {
            InFileDuplicatePolicy.KeepFirst => "Duplicate rows in the file will keep the first occurrence.",
            InFileDuplicatePolicy.SkipAll => "All duplicate rows in the file will be skipped.",
            InFileDuplicatePolicy.KeepByFilePriority => "Duplicate rows in the file will be resolved using the configured file priority.",
            InFileDuplicatePolicy.Manual => "Duplicate rows in the file will be resolved manually (see groups below).",
            _ => $"In-file duplicates: {options.InFileDuplicateHandling}"
        });

        ConfirmationBehaviorLines.Add(options.MissingKeyHandling switch
        {
            MissingKeyPolicy.SkipRow => "Rows without a business key will be skipped.",
            MissingKeyPolicy.InsertAnyway => "Rows without a business key will be inserted anyway.",
            MissingKeyPolicy.FailImport => "Rows without a business key will stop the import.",
            _ => $"Missing key handling: {options.MissingKeyHandling}"
        });

        ConfirmationBehaviorLines.Add(options.TrimWhitespace
            ? "Extra spaces in values will be trimmed."
            : "Extra spaces in values will be kept as-is.");

        ConfirmationBehaviorLines.Add(options.TextCasing switch
        {
            TextCasingPolicy.Unchanged => "Text casing will stay unchanged.",
            TextCasingPolicy.UpperCase => "Text values will be converted to UPPER CASE.",
            TextCasingPolicy.LowerCase => "Text values will be converted to lower case.",
            TextCasingPolicy.TitleCase => "Text values will be converted to Title Case.",
            _ => $"Text casing: {options.TextCasing}"
        });

        if (options.ReplaceExistingValues)
        {
            ConfirmationBehaviorLines.Add(options.OnlyReplaceIfNotEmpty
                ? "Existing SharePoint values may be overwritten when the source row has a value."
                : "Existing SharePoint values may be overwritten, including with empty values.");
        }
        else
        {
            ConfirmationBehaviorLines.Add("Existing non-empty SharePoint values will not be overwritten.");
        }

        // This depends on EnablePreImportValidation, while PreImportValidationBehaviorSummary is
        // built from the skip and threshold settings whether or not validation is enabled.
        if (options.EnablePreImportValidation)
        {
            ConfirmationBehaviorLines.Add("The file will be checked before import.");
            if (options.SkipPreImportValidationErrors)
            {
                ConfirmationBehaviorLines.Add("Rows with errors will be skipped; the import will still proceed.");
            }
            else
            {
                ConfirmationBehaviorLines.Add(options.AllowProceedWithWarnings
                    ? "Warnings are allowed. Errors will block the import."
                    : "Both warnings and errors will block the import.");
            }
        }
        else
        {
            ConfirmationBehaviorLines.Add("The file will not be validated before import.");
        }
    }

    /// <summary>
    /// Only the overwrite line is flagged as a warning, and it needs both UpdateExisting and
    /// ReplaceExistingValues. In every other case the preserved-values line is added, including
    /// when DuplicatePolicy is Skip or CreateNew.
    /// </summary>
    private void BuildImpactLines(BusinessImportOptions? options, int rowsSelected)
    {
        ConfirmationImpactLines.Clear();
        if (options is null)
            return;

        if (rowsSelected > 0)
        {
            ConfirmationImpactLines.Add(new ConfirmationImpactItem { Text = $"{rowsSelected} row(s) selected for import." });
        }

        ConfirmationImpactLines.Add(new ConfirmationImpactItem
        {
            Text = options.EnablePreImportValidation
                ? "Validation will run before import."
                : "Validation will not run before import."
        });

        if (options.DuplicatePolicy == DuplicateRecordPolicy.UpdateExisting)
        {
            ConfirmationImpactLines.Add(new ConfirmationImpactItem { Text = "Existing SharePoint records may be updated." });
        }

        if (options.DuplicatePolicy == DuplicateRecordPolicy.UpdateExisting && options.ReplaceExistingValues)
        {
            ConfirmationImpactLines.Add(new ConfirmationImpactItem
            {
                Text = "Existing SharePoint values may be overwritten.",
                IsWarning = true
            });
        }
        else
        {
            ConfirmationImpactLines.Add(new ConfirmationImpactItem { Text = "Existing non-empty values will be preserved." });
        }
    }
}
