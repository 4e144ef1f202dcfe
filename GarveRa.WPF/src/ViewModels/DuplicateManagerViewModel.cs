/*
 * Drives a four-step deduplication wizard (list selection, business key mapping, scan and review,
 * execution) and exposes the current step, its view model and the navigation flags the shell binds
 * to. LoadStep fetches each step's view model from the navigation service after
 * UnsubscribeCurrentStep has released the outgoing one, and hooks the new one to
 * OnChildPropertyChanged so its validity and busy flags flow into UpdateNavigationState. Data
 * shared across steps lives in the injected DuplicateWizardData; Next, Previous and header
 * navigation copy edits from steps 1 and 2 into it before leaving. A template chosen in the
 * embedded drawer refills that data and jumps straight to step 3 to start a scan. Template use is
 * gated by the UserTemplates license feature, which is re-read whenever subscription entitlements
 * change.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Licensing.Contracts;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using GarveRa.WPF.ViewModels.Duplicates;
using GarveRa.WPF.ViewModels.Templates;

namespace GarveRa.WPF.ViewModels;

public partial class DuplicateManagerViewModel : ObservableObject, IDisposable, IDiscardableProgress
{
    private readonly ILogger<DuplicateManagerViewModel> _logger;
    private readonly INavigationService _navigationService;
    private readonly DuplicateWizardData _duplicateWizardData;
    private readonly IWizardTemplateService _wizardTemplateService;
    private readonly ISharePointListsService _sharePointListsService;
    private readonly ILicenseService _licenseService;
    private readonly ISubscriptionEntitlementSource _subscriptionEntitlementSource;
    /// <summary>
    /// Makes Dispose idempotent, so the entitlement handler is detached only once.
    /// </summary>
    private bool _disposed;

    [ObservableProperty]
    private object? _currentStepViewModel;

    [ObservableProperty]
    private bool _canGoNext;

    [ObservableProperty]
    private bool _canGoBack;

    [ObservableProperty]
    private bool _isOnLastStep;

    [ObservableProperty]
    private bool _areUserTemplatesEnabled;

    /// <summary>Right-side deduplication templates drawer (embedded VM).</summary>
    public Templates.DeduplicationTemplatesDrawerViewModel TemplatesDrawer { get; }

    /// <summary>
    /// Holds the step-4 view model only while step 4 is loaded through LoadStep. It is cleared when
    /// any other step loads and on reset, so progress and reset checks see null outside step 4.
    /// </summary>
    private DuplicateExecutionViewModel? _executionVm;

    public DuplicateWizardData DuplicateWizardData => _duplicateWizardData;

    /// <summary>
    /// One-based step index, kept within 1..TotalSteps; the matching Steps entry is at index
    /// CurrentStep - 1.
    /// </summary>
    [ObservableProperty]
    private int _currentStep = 1;

    /// <summary>
    /// Must match the four entries added by InitializeSteps and the four cases in LoadStep and
    /// ValidateCurrentStep, because step TotalSteps is treated as the execution step.
    /// </summary>
    [ObservableProperty]
    private int _totalSteps = 4;

    [ObservableProperty]
    private string _nextButtonText = "Continue";

    [ObservableProperty]
    private string _statusMessage = "Duplicate Manager";

    [ObservableProperty]
    private ObservableCollection<WizardStepInfo> _steps = new();

    /// <summary>
    /// Highest step reached through Next or a template apply; header navigation can only target
    /// steps up to this value, and only reset or a failed template apply lowers it.
    /// </summary>
    [ObservableProperty]
    private int _maxVisitedStep = 1;

    /// <summary>False while scanning or deduplicating — reset is disabled to avoid corrupt state.</summary>
    [ObservableProperty]
    private bool _canResetWizard = true;

    /// <summary>
    /// Wires the license gate and the templates drawer, then builds the step list and loads step 1.
    /// Steps must be filled before LoadStep, because LoadStep's UpdateNavigationState marks the
    /// current entry in Steps.
    /// </summary>
    public DuplicateManagerViewModel(
        ILogger<DuplicateManagerViewModel> logger,
        INavigationService navigationService,
        DuplicateWizardData duplicateWizardData,
        IWizardTemplateService wizardTemplateService,
        ISharePointListsService sharePointListsService,
        ILicenseService licenseService,
        ISubscriptionEntitlementSource subscriptionEntitlementSource,
        ILogger<Templates.DeduplicationTemplatesDrawerViewModel> templatesDrawerLogger)
    {
        _logger = logger;
        _navigationService = navigationService;
        _duplicateWizardData = duplicateWizardData;
        _wizardTemplateService = wizardTemplateService;
        _sharePointListsService = sharePointListsService;
        _licenseService = licenseService;
        _subscriptionEntitlementSource = subscriptionEntitlementSource;
        // The entitlement source keeps a reference to this handler until Dispose removes it.
        _subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChanged;
        RefreshAreUserTemplatesEnabled();

        // The drawer receives ApplyDeduplicationTemplateAsync as its apply callback, so choosing a
        // template in the drawer runs the template flow below.
        TemplatesDrawer = new Templates.DeduplicationTemplatesDrawerViewModel(
            _wizardTemplateService,
            _sharePointListsService,
            templatesDrawerLogger,
            ApplyDeduplicationTemplateAsync);

        InitializeSteps();
        LoadStep(1);
        UpdateNavigationState();
    }

    private void RefreshAreUserTemplatesEnabled()
        => AreUserTemplatesEnabled = _licenseService.IsFeatureEnabled(AppFeature.UserTemplates);

    private void OnSubscriptionEntitlementsChanged(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread, so the bound flag is updated on the dispatcher.
        // If Application.Current is null, the comparison is false and the null-conditional call
        // does nothing, so the refresh is skipped.
        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
            RefreshAreUserTemplatesEnabled();
        else
            _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(RefreshAreUserTemplatesEnabled);
    }

    /// <summary>
    /// Only detaches the entitlement handler; the current step view model and the drawer are left
    /// as they are.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _subscriptionEntitlementSource.Changed -= OnSubscriptionEntitlementsChanged;
    }

    /// <summary>
    /// Delegates to the shared helper with the step position and the execution outcome, which is
    /// null when no execution view model is held. The lambda reports whether the wizard data holds
    /// anything: selected lists, key mappings, groups, a snapshot path or resolution results.
    /// </summary>
    public bool HasUnsavedProgress =>
        WizardExecutionProgressHelper.HasUnsavedProgress(
            CurrentStep,
            TotalSteps,
            _executionVm?.IsCompleted,
            _executionVm?.IsBannerSuccess,
            () => _duplicateWizardData.SelectedLists.Count > 0
                  || _duplicateWizardData.BusinessKeyColumnsByList.Count > 0
                  || _duplicateWizardData.Groups.Count > 0
                  || _duplicateWizardData.LastSnapshotPath != null
                  || _duplicateWizardData.LastResolutionResults.Count > 0);

    /// <summary>
    /// Resets directly, without the confirmation dialog that ResetWizard may show.
    /// </summary>
    public void DiscardProgress() => PerformResetWizard();

    [RelayCommand]
    private async Task OpenTemplatesDrawerAsync()
    {
        // Checked at open time as well, since the bound enabled flag can lag an entitlement change
        // that is still queued on the dispatcher.
        if (!_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
            return;
        await TemplatesDrawer.OpenAsync(null);
    }

    private async Task ApplyDeduplicationTemplateAsync(DeduplicationTemplate template)
    {
        // Re-checked here because the drawer calls this delegate directly. A null template is
        // ignored.
        if (!_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
            return;
        if (template == null)
            return;
        await ApplyDeduplicationTemplateCoreAsync(template).ConfigureAwait(false);
    }

    private async Task ApplyDeduplicationTemplateCoreAsync(DeduplicationTemplate template)
    {
        try
        {
            // Each list reference in the template is resolved against the cached SharePoint lists.
            // The first one that cannot be found aborts before any wizard data is touched and
            // returns the user to step 1, with header navigation limited to step 1.
            var selected = new List<SharePointListInfo>();
            foreach (var listRef in template.SelectedLists)
            {
                var resolved = WizardTemplateSnapshots.TryResolveSharePointList(_sharePointListsService, listRef);
                if (resolved == null)
                {
                    StatusMessage = $"Template list was not found in the cached lists ({listRef.ListDisplayName}). Open Lists and refresh, then try again.";
                    CurrentStep = 1;
                    MaxVisitedStep = 1;
                    LoadStep(1);
                    UpdateNavigationState();
                    return;
                }

                selected.Add(resolved);
            }

            // Keys are list ids compared case-insensitively, so two ids differing only in case
            // collapse into one entry, and the later one wins. Each column snapshot is converted
            // back to a ColumnInfo.
            var mappings = new Dictionary<string, IReadOnlyList<Telrenor.SharePointImport.Models.ColumnInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in template.BusinessKeyColumnsByListId)
                mappings[kv.Key] = kv.Value.Select(WizardTemplateSnapshots.ToColumnInfo).ToList();

            // Replaces the selection and key mappings and copies the template's scan options into
            // the existing options object. Every result of an earlier scan or execution is cleared
            // so step 3 starts from an empty state.
            _duplicateWizardData.SelectedLists = selected;
            _duplicateWizardData.BusinessKeyColumnsByList = mappings;
            template.ScanOptions.ApplyTo(_duplicateWizardData.ScanOptions);
            _duplicateWizardData.Groups = new List<DuplicateGroup>();
            _duplicateWizardData.TotalGroupsFound = 0;
            _duplicateWizardData.DeletionConfirmed = false;
            _duplicateWizardData.LastSnapshotPath = null;
            _duplicateWizardData.LastApplyErrorMessage = string.Empty;
            _duplicateWizardData.LastResolutionResults = Array.Empty<DuplicateResolutionResult>();
            // Template group resolutions are kept only when there is at least one; otherwise the
            // pending value is null.
            _duplicateWizardData.PendingGroupResolutions = template.GroupResolutions.Count > 0
                ? template.GroupResolutions
                : null;

            // Step 3 is loaded by hand here instead of through LoadStep so that
            // PrepareWizardStepAsync can be awaited before the scan starts; LoadStep starts it
            // without awaiting. The outgoing step is still released first. MaxVisitedStep becomes
            // at least 3, so steps 1 to 3 are reachable from the header afterwards.
            UnsubscribeCurrentStep();
            CurrentStep = 3;
            MaxVisitedStep = Math.Max(MaxVisitedStep, 3);
            CurrentStepViewModel = _navigationService.GetViewModel<DuplicateScanReviewViewModel>();
            if (CurrentStepViewModel is DuplicateScanReviewViewModel scanReviewViewModel)
            {
                scanReviewViewModel.PropertyChanged += OnChildPropertyChanged;
                await scanReviewViewModel.PrepareWizardStepAsync();
                // The scan starts only if the command currently allows it; otherwise the view
                // stays on step 3 without scanning.
                if (scanReviewViewModel.SearchDuplicatesCommand.CanExecute(null))
                    scanReviewViewModel.SearchDuplicatesCommand.Execute(null);
            }

            StatusMessage = "Template applied. Scanning for duplicates…";
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            // Wizard data assigned before the failure is not rolled back; the error is only logged
            // and shown.
            _logger.LogError(ex, "Apply deduplication template failed");
            StatusMessage = "Could not apply deduplication template.";
        }
    }

    /// <summary>
    /// Numbers 1 to 4 must line up with the step switches in LoadStep and ValidateCurrentStep; only
    /// the fourth entry is flagged as the last one.
    /// </summary>
    private void InitializeSteps()
    {
        Steps.Clear();
        Steps.Add(new WizardStepInfo { Number = 1, Title = "Lists", Description = "Select lists", Icon = "\ue614", IsCompleted = false });
        Steps.Add(new WizardStepInfo { Number = 2, Title = "Business Keys", Description = "Map business keys", Icon = "\ue67a", IsCompleted = false });
        Steps.Add(new WizardStepInfo { Number = 3, Title = "Scan & Review", Description = "Find and review duplicates", Icon = "\ue67e", IsCompleted = false });
        Steps.Add(new WizardStepInfo { Number = 4, Title = "Deduplicate", Description = "Execute and review results", Icon = "\ue005", IsLast = true, IsCompleted = false });
    }

    /// <summary>
    /// Validates, persists step edits, then advances one step. On the last step, validation
    /// requires a completed execution, and the CurrentStep &lt; TotalSteps check then stops any
    /// move, so nothing changes. The command has no CanExecute, so it relies on these checks rather
    /// than on CanGoNext.
    /// </summary>
    [RelayCommand]
    private async Task NextStep()
    {
        try
        {
            if (!ValidateCurrentStep())
            {
                StatusMessage = "Complete the current step before continuing.";
                return;
            }

            PersistCurrentStepStateToWizard();

            if (CurrentStep < TotalSteps)
            {
                CurrentStep++;
                LoadStep(CurrentStep);
                // Updated after loading so the step just reached becomes available in the header.
                // For example, moving from 2 to 3 with MaxVisitedStep 2 makes it 3.
                MaxVisitedStep = Math.Max(MaxVisitedStep, CurrentStep);
                UpdateNavigationState();
                _logger.LogInformation("Duplicate wizard advanced to step {Step}", CurrentStep);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Duplicate wizard next step failed");
            StatusMessage = "Navigation error.";
        }

        // Nothing in this method is awaited, so it always completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Header jump. Unlike NextStep, it does not validate the current step and does not raise
    /// MaxVisitedStep; it only persists edits from steps 1 and 2 and loads the target.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNavigateToStep))]
    private void NavigateToStep(int stepNumber)
    {
        try
        {
            if (stepNumber == CurrentStep || !CanNavigateToStep(stepNumber))
                return;

            PersistCurrentStepStateToWizard();
            CurrentStep = stepNumber;
            LoadStep(CurrentStep);
            UpdateNavigationState();
            _logger.LogInformation("Duplicate wizard navigated to step {Step}", CurrentStep);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Duplicate wizard header navigation failed");
            StatusMessage = "Could not change step.";
        }
    }

    /// <summary>
    /// A target qualifies only if it is in 1..TotalSteps, is not the current step, no scan or
    /// execution is running, and it is no higher than MaxVisitedStep. For example, with
    /// MaxVisitedStep 3 on step 3, steps 1 and 2 are allowed and step 4 is not.
    /// </summary>
    private bool CanNavigateToStep(int stepNumber)
    {
        if (stepNumber < 1 || stepNumber > TotalSteps || stepNumber == CurrentStep)
            return false;
        if (CurrentStepViewModel is DuplicateScanReviewViewModel scanReviewVm && scanReviewVm.IsScanning)
            return false;
        if (CurrentStepViewModel is DuplicateExecutionViewModel executionVm && executionVm.IsExecuting)
            return false;
        return stepNumber <= MaxVisitedStep;
    }

    /// <summary>
    /// Runs regardless of CanGoBack and does nothing on step 1. Persisting first means going back
    /// from step 2 keeps the mapping edits in the wizard data.
    /// </summary>
    [RelayCommand]
    private void PreviousStep()
    {
        try
        {
            if (CurrentStep > 1)
            {
                PersistCurrentStepStateToWizard();
                CurrentStep--;
                LoadStep(CurrentStep);
                UpdateNavigationState();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Duplicate wizard previous step failed");
            StatusMessage = "Navigation error.";
        }
    }

    /// <summary>
    /// Asks for confirmation unless the helper decides, from the step position and the execution
    /// outcome, that the prompt can be skipped. Declining leaves everything untouched.
    /// </summary>
    [RelayCommand]
    private async Task ResetWizard()
    {
        if (!WizardExecutionProgressHelper.ShouldSkipResetConfirmation(
                CurrentStep,
                TotalSteps,
                _executionVm?.IsCompleted,
                _executionVm?.IsBannerSuccess))
        {
            if (!await ConfirmationDialogFactory.ConfirmDiscardAsync(
                    "Start a new deduplication?",
                    "Starting a new deduplication will discard the current wizard progress. Continue?",
                    "Discard",
                    "Keep changes",
                    320))
            {
                return;
            }
        }

        PerformResetWizard();
    }

    /// <summary>
    /// Drops the execution view model and clears the wizard data before loading step 1, so the
    /// freshly loaded step-1 view model sees empty data. The step flags are cleared and the first
    /// step is marked current before UpdateNavigationState recomputes all flags.
    /// </summary>
    private void PerformResetWizard()
    {
        try
        {
            _executionVm = null;

            _duplicateWizardData.Reset();
            MaxVisitedStep = 1;
            CurrentStep = 1;
            LoadStep(CurrentStep);
            foreach (var step in Steps)
            {
                step.IsCompleted = false;
                step.IsCurrent = false;
            }

            if (Steps.Count > 0)
                Steps[0].IsCurrent = true;

            StatusMessage = "Wizard reset.";
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Duplicate wizard reset failed");
            StatusMessage = "Reset failed.";
        }
    }

    /// <summary>
    /// Only steps 1 and 2 hold edits that must be copied into the wizard data. Nothing happens if
    /// the current view model is not the expected type.
    /// </summary>
    private void PersistCurrentStepStateToWizard()
    {
        switch (CurrentStep)
        {
            case 1:
                if (CurrentStepViewModel is DuplicateListSelectionViewModel listSelectionVm)
                    listSelectionVm.PersistSelectionToWizard();
                break;
            case 2:
                if (CurrentStepViewModel is DuplicateBusinessKeyMappingViewModel mappingVm)
                    mappingVm.PersistToWizard();
                break;
        }
    }

    /// <summary>
    /// Gates both NextStep and CanGoNext. For step 3 without a scan-review view model, it falls
    /// back to the wizard data: at least one group, and every KeepSelected group needs a chosen
    /// item. For example, one KeepSelected group with no item to keep fails. Step 4 is valid only
    /// after execution completes, and any other step number is never valid.
    /// </summary>
    private bool ValidateCurrentStep()
    {
        switch (CurrentStep)
        {
            case 1:
                return CurrentStepViewModel is DuplicateListSelectionViewModel listSelectionVm && listSelectionVm.SelectedLists.Count > 0;
            case 2:
                return CurrentStepViewModel is DuplicateBusinessKeyMappingViewModel mappingVm && mappingVm.ValidateMappingUniformity();
            case 3:
                if (CurrentStepViewModel is DuplicateScanReviewViewModel scanReviewVm)
                    return scanReviewVm.IsStepValid;
                return _duplicateWizardData.Groups.Count > 0 &&
                       _duplicateWizardData.Groups.All(g =>
                           g.ResolutionAction != DuplicateResolutionAction.KeepSelected || g.SelectedItemToKeep != null);
            case 4:
                return CurrentStepViewModel is DuplicateExecutionViewModel executionVm && executionVm.IsCompleted;
            default:
                return false;
        }
    }

    /// <summary>
    /// Releases the outgoing view model, fetches the one for the requested step, subscribes to it
    /// and starts its PrepareWizardStepAsync without awaiting. Loading therefore returns at once,
    /// and later flag changes arrive through OnChildPropertyChanged. Errors are logged and shown,
    /// but CurrentStep, already set by the caller, is kept.
    /// </summary>
    private void LoadStep(int step)
    {
        try
        {
            UnsubscribeCurrentStep();
            // The execution view model reference is kept only while the last step is loaded.
            if (step != TotalSteps)
                _executionVm = null;
            switch (step)
            {
                case 1:
                    CurrentStepViewModel = _navigationService.GetViewModel<DuplicateListSelectionViewModel>();
                    if (CurrentStepViewModel is DuplicateListSelectionViewModel listSelectionVm)
                    {
                        listSelectionVm.PropertyChanged += OnChildPropertyChanged;
                        _ = listSelectionVm.PrepareWizardStepAsync();
                    }
                    break;
                case 2:
                    CurrentStepViewModel = _navigationService.GetViewModel<DuplicateBusinessKeyMappingViewModel>();
                    if (CurrentStepViewModel is DuplicateBusinessKeyMappingViewModel mappingVm)
                    {
                        mappingVm.PropertyChanged += OnChildPropertyChanged;
                        _ = mappingVm.PrepareWizardStepAsync();
                    }
                    break;
                case 3:
                    CurrentStepViewModel = _navigationService.GetViewModel<DuplicateScanReviewViewModel>();
                    if (CurrentStepViewModel is DuplicateScanReviewViewModel scanReviewVm)
                    {
                        scanReviewVm.PropertyChanged += OnChildPropertyChanged;
                        _ = scanReviewVm.PrepareWizardStepAsync();
                    }
                    break;
                case 4:
                    CurrentStepViewModel = _navigationService.GetViewModel<DuplicateExecutionViewModel>();
                    if (CurrentStepViewModel is DuplicateExecutionViewModel executionVm)
                    {
                        // Step 4 gets its callbacks wired: start-over goes through
                        // ResetWizardCommand, so the confirmation logic applies, and the template
                        // panel opens the drawer either at a named template or in new-template
                        // mode.
                        _executionVm = executionVm;
                        executionVm.PropertyChanged += OnChildPropertyChanged;
                        executionVm.RefreshSummary();
                        executionVm.RequestStartOver = () => ResetWizardCommand.Execute(null);
                        executionVm.SaveTemplatePanel.ViewTemplateRequested = name => _ = TemplatesDrawer.OpenAsync(name);
                        executionVm.SaveTemplatePanel.OpenEditorRequested = () =>
                        {
                            // The drawer builds its draft from this execution view model and
                            // reports a created template's name back to the save panel.
                            TemplatesDrawer.DraftProvider = () => executionVm.BuildTemplateDraft();
                            TemplatesDrawer.TemplateCreated = name => executionVm.SaveTemplatePanel.MarkSavedFromDrawer(name);
                            _ = TemplatesDrawer.OpenForNewAsync();
                        };
                        // Back-to-review may be requested off the UI thread, so it runs
                        // synchronously on the dispatcher. It skips persistence and leaves
                        // MaxVisitedStep unchanged.
                        executionVm.RequestBackToReview = () =>
                        {
                            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                            {
                                CurrentStep = 3;
                                LoadStep(3);
                                UpdateNavigationState();
                            });
                        };
                    }
                    break;
            }
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Duplicate wizard failed loading step {Step}", step);
            StatusMessage = $"Error loading step {step}.";
        }
    }

    /// <summary>
    /// Must run before CurrentStepViewModel is replaced, because it works on the outgoing instance.
    /// The scan-review and list-selection view models are disposed. The execution view model only
    /// has its start-over and back-to-review callbacks cleared, so a released instance cannot reset
    /// or move the wizard.
    /// </summary>
    private void UnsubscribeCurrentStep()
    {
        if (CurrentStepViewModel is System.ComponentModel.INotifyPropertyChanged notifyPropertyChanged)
            notifyPropertyChanged.PropertyChanged -= OnChildPropertyChanged;

        if (CurrentStepViewModel is DuplicateScanReviewViewModel scanReviewVm)
            scanReviewVm.Dispose();

        if (CurrentStepViewModel is DuplicateListSelectionViewModel listSelectionVm)
            listSelectionVm.Dispose();

        if (CurrentStepViewModel is DuplicateExecutionViewModel executionVm)
        {
            executionVm.RequestStartOver = null;
            executionVm.RequestBackToReview = null;
        }
    }

    private void OnChildPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Children may raise changes from background work, so the handler re-enters itself on the
        // UI thread with a blocking Invoke before touching bound state.
        if (System.Windows.Application.Current?.Dispatcher is { } appDispatcher &&
            !appDispatcher.CheckAccess())
        {
            appDispatcher.Invoke(() => OnChildPropertyChanged(sender, e));
            return;
        }

        // Only these properties affect navigation, so other changes skip the recompute.
        if (e.PropertyName is "SelectedLists" or "ScanCompleted" or "IsMappingValid" or "IsStepValid" or "IsExecuting" or "IsCompleted" or "IsScanning" or "ScanFailed" or "IsBannerSuccess")
            UpdateNavigationState();

        // While a scan or an execution is running, reset is disabled, following that child's busy
        // flag.
        if (e.PropertyName == "IsExecuting" && sender is DuplicateExecutionViewModel execVm)
            CanResetWizard = !execVm.IsExecuting;

        if (e.PropertyName == "IsScanning" && sender is DuplicateScanReviewViewModel scanVm)
            CanResetWizard = !scanVm.IsScanning;
    }

    /// <summary>
    /// Recomputes every navigation flag from the current step and its view model. For example, on
    /// step 3 while scanning, Back and Next are both disabled and the Next button reads Continue;
    /// on step 4 it reads Done and Next stays disabled.
    /// </summary>
    private void UpdateNavigationState()
    {
        bool hasPendingAsync = CurrentStepViewModel is DuplicateScanReviewViewModel sr && sr.IsScanning;
        bool isExecuting = CurrentStepViewModel is DuplicateExecutionViewModel ex && ex.IsExecuting;
        CanGoBack = CurrentStep > 1 && !hasPendingAsync && !isExecuting;
        IsOnLastStep = CurrentStep == TotalSteps;

        if (CurrentStep == TotalSteps)
            NextButtonText = "Done";
        else
            NextButtonText = "Continue";

        CanGoNext = CurrentStep < TotalSteps && !hasPendingAsync && !isExecuting && ValidateCurrentStep();

        // The step indicator is derived from position alone. With CurrentStep 3, entries 0 and 1
        // are completed, entry 2 is current and entry 3 is neither.
        for (int i = 0; i < Steps.Count; i++)
        {
            var s = Steps[i];
            s.IsCompleted = i < CurrentStep - 1;
            s.IsCurrent = i == CurrentStep - 1;
        }

        // Header buttons query CanNavigateToStep again, because the current step, busy flags or
        // MaxVisitedStep may have changed.
        NavigateToStepCommand.NotifyCanExecuteChanged();
    }
}
