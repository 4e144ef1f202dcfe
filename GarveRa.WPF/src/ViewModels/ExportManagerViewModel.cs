/*
 * Runs a three-step export wizard: pick a list, review columns and rows, then run the export. Each
 * step's child view model comes from the navigation service, is placed in CurrentStepViewModel,
 * and drives the navigation flags. A move between steps first asks the outgoing child to persist
 * its selection. LoadStep then detaches the old child and wires up the new one, and
 * UpdateNavigationState recomputes buttons, header flags and command availability. Child
 * PropertyChanged events are marshalled to the UI dispatcher before they re-trigger those updates.
 * Applying a user template writes ExportWizardData directly, prepares step 2 ahead of time, and
 * then jumps to step 2 or the last step.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Export;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using GarveRa.WPF.ViewModels.Export;
using GarveRa.WPF.ViewModels.Templates;
using GarveRa.Licensing.Contracts;
using LicenseService = GarveRa.Services.Services.Licensing.ILicenseService;
using SubscriptionEntitlementSource = GarveRa.Services.Services.Licensing.ISubscriptionEntitlementSource;

namespace GarveRa.WPF.ViewModels;

public partial class ExportManagerViewModel : ObservableObject, IDiscardableProgress, IDisposable
{
    private readonly ILogger<ExportManagerViewModel> _logger;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Selection state shared by all steps; template application writes it directly, and Reset
    /// clears it on start over.
    /// </summary>
    private readonly ExportWizardData _wizardData;
    private readonly IWizardTemplateService _wizardTemplateService;
    private readonly ISharePointListsService _sharePointListsService;
    private readonly LicenseService _licenseService;
    private readonly SubscriptionEntitlementSource _subscriptionEntitlementSource;
    /// <summary>
    /// Makes Dispose idempotent so the entitlement handler is removed at most once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Built in the constructor with ApplyExportTemplateAsync as its callback, so a template picked
    /// in the drawer is applied by this view model.
    /// </summary>
    public ExportTemplatesDrawerViewModel TemplatesDrawer { get; }

    /// <summary>True when subscription grants user export templates.</summary>
    [ObservableProperty]
    private bool _areUserTemplatesEnabled;

    /// <summary>
    /// Step numbers are 1-based; the matching header entry is Steps[CurrentStep - 1].
    /// </summary>
    [ObservableProperty]
    private int _currentStep = 1;

    [ObservableProperty]
    private int _totalSteps = 3;

    /// <summary>
    /// Typed as object because it holds one of three unrelated child view model types; callers
    /// pattern-match on it to pick behaviour.
    /// </summary>
    [ObservableProperty]
    private object? _currentStepViewModel;

    [ObservableProperty]
    private bool _canGoNext;

    [ObservableProperty]
    private bool _canGoBack;

    [ObservableProperty]
    private bool _isOnLastStep;

    [ObservableProperty]
    private string _nextButtonText = "Continue";

    [ObservableProperty]
    private string _statusMessage = "Export";

    [ObservableProperty]
    private ObservableCollection<WizardStepInfo> _steps = [];

    /// <summary>Highest step index the user may navigate to directly from the step header (no duplicate API loads).</summary>
    [ObservableProperty]
    private int _maxVisitedStep = 1;

    /// <summary>False while an export is running so Start over cannot clear data mid-flight.</summary>
    [ObservableProperty]
    private bool _canResetWizard = true;

    [ObservableProperty]
    private bool _isApplyingTemplate;

    /// <summary>Loading indicator copy shown while a user template is being applied.</summary>
    [ObservableProperty]
    private string _templateLoadingMessage = "Loading template data…";

    /// <summary>
    /// Holds the step-3 view model only while step 3 is loaded, because LoadStep clears it for
    /// other steps. ResetWizard and HasUnsavedProgress read its completion flags, and null means no
    /// finished export to consider.
    /// </summary>
    private ExportExecutionViewModel? _executionVm;

    /// <summary>The wizard's selection state.</summary>
    public ExportWizardData ExportWizardData => _wizardData;

    public ExportManagerViewModel(
        ILogger<ExportManagerViewModel> logger,
        INavigationService navigationService,
        ExportWizardData wizardData,
        IWizardTemplateService wizardTemplateService,
        ISharePointListsService sharePointListsService,
        LicenseService licenseService,
        SubscriptionEntitlementSource subscriptionEntitlementSource,
        ILogger<ExportTemplatesDrawerViewModel> templatesDrawerLogger,
        IAuthenticationService authenticationService,
        ISharePointColumnService sharePointColumnService)
    {
        _logger = logger;
        _navigationService = navigationService;
        _wizardData = wizardData;
        _wizardTemplateService = wizardTemplateService;
        _sharePointListsService = sharePointListsService;
        _licenseService = licenseService;
        _subscriptionEntitlementSource = subscriptionEntitlementSource;
        // The source keeps a reference to this handler until Dispose removes it.
        _subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChanged;
        RefreshAreUserTemplatesEnabled();

        TemplatesDrawer = new ExportTemplatesDrawerViewModel(
            _wizardTemplateService,
            _sharePointListsService,
            authenticationService,
            sharePointColumnService,
            templatesDrawerLogger,
            ApplyExportTemplateAsync);

        // Steps are filled before the first LoadStep so UpdateNavigationState has header entries
        // to flag.
        InitializeSteps();
        LoadStep(1);
        UpdateNavigationState();
    }

    /// <summary>
    /// Only detaches the entitlement handler; child view models and the drawer are left as they
    /// are.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _subscriptionEntitlementSource.Changed -= OnSubscriptionEntitlementsChanged;
    }

    private void RefreshAreUserTemplatesEnabled() =>
        AreUserTemplatesEnabled = _licenseService.IsFeatureEnabled(AppFeature.UserTemplates);

    /// <summary>
    /// Entitlement changes may arrive on any thread. On the UI thread the refresh runs inline;
    /// otherwise it is queued to the dispatcher. With no Application.Current, both paths do
    /// nothing.
    /// </summary>
    private void OnSubscriptionEntitlementsChanged(object? sender, EventArgs e)
    {
        if (Application.Current?.Dispatcher.CheckAccess() ?? false)
        {
            RefreshAreUserTemplatesEnabled();
            return;
        }

        _ = Application.Current?.Dispatcher.InvokeAsync(RefreshAreUserTemplatesEnabled);
    }

    [RelayCommand]
    private async Task OpenTemplatesDrawerAsync()
    {
        // Re-checks the license at call time rather than trusting the possibly stale
        // AreUserTemplatesEnabled flag.
        if (!_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
        {
            return;
        }

        await TemplatesDrawer.OpenAsync();
    }

    private async Task ApplyExportTemplateAsync(ExportTemplate? template)
    {
        // A null template or a disabled feature returns quietly, without touching
        // IsApplyingTemplate or StatusMessage.
        if (template is null || !_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
        {
            return;
        }

        try
        {
            // The target list is resolved only against the already cached lists. A miss returns
            // before the loading flag is set and only updates the status.
            var list = WizardTemplateSnapshots.TryResolveSharePointList(_sharePointListsService, template.TargetList);
            if (list is null)
            {
                StatusMessage = $"Template list was not found in the cached lists ({template.TargetList.ListDisplayName}). Refresh the lists and try again.";
                return;
            }

            IsApplyingTemplate = true;
            StatusMessage = $"Applying template '{template.Name}'…";

            // Wizard data is changed on the dispatcher. Reset runs first so item ids or other
            // leftovers from earlier work do not mix with the template. Blank column names are
            // dropped; for example, "Title", " ", "Status" becomes ["Title", "Status"].
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _wizardData.Reset();
                _wizardData.SelectedList = list;
                _wizardData.SelectedColumnNames = [.. template.SelectedColumns
                    .Select(c => c.InternalName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))];
                _wizardData.Format = template.Format;
                // Whitespace-only filter column names are stored as null rather than as blank
                // strings.
                _wizardData.FilterColumnInternalName = string.IsNullOrWhiteSpace(template.FilterColumnInternalName)
                    ? null
                    : template.FilterColumnInternalName;
                _wizardData.FilterColumnDisplayName = string.IsNullOrWhiteSpace(template.FilterColumnDisplayName)
                    ? null
                    : template.FilterColumnDisplayName;
                _wizardData.FilterText = template.FilterText;
                // The filter is applied on load only when the template carries non-blank filter
                // text.
                _wizardData.ApplyFilterSelectionOnLoad = !string.IsNullOrWhiteSpace(template.FilterText);

                // Dropping the execution reference stops HasUnsavedProgress and ResetWizard from
                // seeing an earlier completed export.
                _executionVm = null;
            });

            // Step 2 is prepared here, before any navigation, so its CanContinue result can decide
            // which step to open.
            var columnsVm = _navigationService.GetViewModel<ExportColumnsAndRowsViewModel>();
            TemplateLoadingMessage = "Loading list items and columns…";

            // Forwards the step's progress text to the overlay. The message is read before queuing
            // so the dispatched update shows the value seen at event time.
            void OnColumnsLoadingMessageChanged(object? s, PropertyChangedEventArgs e)
            {
                if (e.PropertyName != nameof(ExportColumnsAndRowsViewModel.LoadingProgressMessage))
                {
                    return;
                }

                var message = columnsVm.LoadingProgressMessage;
                _ = Application.Current?.Dispatcher.InvokeAsync(() => TemplateLoadingMessage = message);
            }

            // Subscribed only while preparation runs; the finally block detaches it even when
            // preparation throws.
            columnsVm.PropertyChanged += OnColumnsLoadingMessageChanged;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the property updates
                // below happen where the UI expects them.
                await columnsVm.PrepareWizardStepAsync().ConfigureAwait(true);
            }
            finally
            {
                columnsVm.PropertyChanged -= OnColumnsLoadingMessageChanged;
            }

            // Nothing matched, so the user lands on step 2 with MaxVisitedStep 2, which keeps the
            // header from jumping to the export step.
            if (!columnsVm.CanContinue)
            {
                CurrentStep = 2;
                MaxVisitedStep = 2;
                LoadStep(2);
                UpdateNavigationState();
                StatusMessage = $"Template '{template.Name}' applied, but no rows or columns matched. Adjust the selection, then continue to export.";
                return;
            }

            // The jump below bypasses NextStep, so the prepared step-2 selection is persisted here
            // instead.
            columnsVm.PersistSelectionToWizard();

            // Opening the last step and marking it visited lets the header reach any step
            // afterwards.
            CurrentStep = TotalSteps;
            MaxVisitedStep = TotalSteps;
            LoadStep(TotalSteps);
            UpdateNavigationState();
            StatusMessage = $"Template '{template.Name}' applied. Review the export and start when ready.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Apply export template failed");
            StatusMessage = "Could not apply export template.";
        }
        finally
        {
            IsApplyingTemplate = false;
        }
    }

    /// <summary>
    /// Entry order must match step numbers, because UpdateNavigationState and PerformResetWizard
    /// index Steps by CurrentStep - 1.
    /// </summary>
    private void InitializeSteps()
    {
        Steps.Clear();
        Steps.Add(new WizardStepInfo { Number = 1, Title = "List", Description = "Select a list", Icon = "\uE614", IsCompleted = false });
        Steps.Add(new WizardStepInfo { Number = 2, Title = "Review", Description = "Review columns and rows", Icon = "\uE67E", IsCompleted = false });
        Steps.Add(new WizardStepInfo { Number = 3, Title = "Export", Description = "Format and destination", Icon = "\uE6A8", IsLast = true, IsCompleted = false });
    }

    [RelayCommand]
    private void NextStep()
    {
        try
        {
            // On step 3, validation passes and persistence does nothing, but the increment below
            // is skipped, so Next on the last step changes nothing.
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
                // MaxVisitedStep only grows here. Going 1→2→3 and back to 1 keeps it at 3, so the
                // header can still jump forward.
                MaxVisitedStep = Math.Max(MaxVisitedStep, CurrentStep);

                UpdateNavigationState();
                _logger.LogInformation("Export wizard advanced to step {Step}", CurrentStep);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export wizard next step failed");
            StatusMessage = "Navigation error.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigateToStep))]
    private void NavigateToStep(int stepNumber)
    {
        try
        {
            if (stepNumber == CurrentStep)
            {
                return;
            }

            // Re-checked because a command can be executed without its CanExecute being consulted.
            if (!CanNavigateToStep(stepNumber))
            {
                return;
            }

            // Unlike NextStep, header navigation persists the current step without validating it.
            PersistCurrentStepStateToWizard();
            CurrentStep = stepNumber;
            LoadStep(CurrentStep);
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export wizard header navigation failed");
            StatusMessage = "Could not change step.";
        }
    }

    /// <summary>
    /// A target is allowed only if it is in 1..TotalSteps, is not the current step, no export is
    /// running, and it is not beyond MaxVisitedStep. For example, on step 1 with MaxVisitedStep 2,
    /// step 2 is allowed and step 3 is not.
    /// </summary>
    private bool CanNavigateToStep(int stepNumber)
    {
        if (stepNumber < 1 || stepNumber > TotalSteps || stepNumber == CurrentStep)
        {
            return false;
        }

        if (CurrentStepViewModel is ExportExecutionViewModel exec && exec.IsExecuting)
        {
            return false;
        }

        return stepNumber <= MaxVisitedStep;
    }

    [RelayCommand]
    private void PreviousStep()
    {
        try
        {
            // Going back needs no validation; the current selection is still persisted before
            // leaving.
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
            _logger.LogError(ex, "Export wizard previous step failed");
            StatusMessage = "Navigation error.";
        }
    }

    [RelayCommand]
    private async Task ResetWizard()
    {
        // The helper decides from the step and the export's completion state whether the prompt is
        // skipped. Otherwise, answering "Keep changes" leaves everything untouched.
        if (!WizardExecutionProgressHelper.ShouldSkipResetConfirmation(CurrentStep, TotalSteps, _executionVm?.IsCompleted, _executionVm?.IsBannerSuccess)
            && !await ConfirmationDialogFactory.ConfirmDiscardAsync(
                header: "Start a new export?",
                message: "Starting a new export will discard the current wizard progress. Continue?",
                okText: "Discard",
                cancelText: "Keep changes"))
        {
            return;
        }

        PerformResetWizard();
    }

    /// <summary>
    /// Clears the data before LoadStep(1), so the list-selection step prepares against empty wizard
    /// data. The header flags are reset here and then recomputed by UpdateNavigationState.
    /// </summary>
    private void PerformResetWizard()
    {
        try
        {
            _executionVm = null;
            _wizardData.Reset();
            // Dropping to 1 stops the header from jumping to steps whose data was just cleared.
            MaxVisitedStep = 1;
            CurrentStep = 1;
            LoadStep(CurrentStep);
            foreach (var step in Steps)
            {
                step.IsCompleted = false;
                step.IsCurrent = false;
            }
            if (Steps.Count > 0)
            {
                Steps[0].IsCurrent = true;
            }
            StatusMessage = "Wizard reset.";
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export wizard reset failed");
            StatusMessage = "Reset failed.";
        }
    }

    private void PersistCurrentStepStateToWizard()
    {
        // Only steps 1 and 2 hold selections to persist; the execution step has nothing to save
        // here.
        switch (CurrentStepViewModel)
        {
            case ExportListSelectionViewModel listSelection:
                listSelection.PersistSelectionToWizard();
                break;
            case ExportColumnsAndRowsViewModel columnsVm:
                columnsVm.PersistSelectionToWizard();
                break;
        }
    }

    /// <summary>
    /// Passes the selection check as a delegate, so the helper decides whether it needs to be
    /// evaluated at all.
    /// </summary>
    public bool HasUnsavedProgress => WizardExecutionProgressHelper.HasUnsavedProgress(
        CurrentStep,
        TotalSteps,
        _executionVm?.IsCompleted,
        _executionVm?.IsBannerSuccess,
        () => _wizardData.SelectedList is not null || _wizardData.SelectedItemIds is not null || _wizardData.SelectedColumnNames is not null);

    /// <summary>
    /// Resets at once with no confirmation dialog, unlike ResetWizardCommand.
    /// </summary>
    public void DiscardProgress() => PerformResetWizard();

    private bool ValidateCurrentStep()
    {
        // The export step always counts as valid; any step number outside 1–3 is invalid.
        return CurrentStep switch
        {
            1 => CurrentStepViewModel is ExportListSelectionViewModel { HasSelectedList: true },
            2 => CurrentStepViewModel is ExportColumnsAndRowsViewModel { CanContinue: true },
            3 => true,
            _ => false
        };
    }

    private void LoadStep(int step)
    {
        try
        {
            // The old child is detached first so its events stop driving navigation. A
            // list-selection child is disposed at this point.
            UnsubscribeCurrentStep();

            // Leaving the last step drops the execution reference that HasUnsavedProgress reads.
            if (step != TotalSteps)
            {
                _executionVm = null;
            }

            switch (step)
            {
                case 1:
                {
                    var vm = _navigationService.GetViewModel<ExportListSelectionViewModel>();
                    CurrentStepViewModel = vm;
                    vm.PropertyChanged += OnChildPropertyChanged;
                    // Gives step 1 the parent's Next command so the child can advance the wizard
                    // itself.
                    vm.ContinueWizardCommand = NextStepCommand;
                    // Preparation is not awaited, so LoadStep returns before it finishes;
                    // CanGoNext catches up later through PropertyChanged.
                    _ = vm.PrepareWizardStepAsync();
                    break;
                }
                case 2:
                {
                    var vm = _navigationService.GetViewModel<ExportColumnsAndRowsViewModel>();
                    CurrentStepViewModel = vm;
                    vm.PropertyChanged += OnChildPropertyChanged;
                    _ = vm.PrepareWizardStepAsync();
                    break;
                }
                case 3:
                {
                    var vm = _navigationService.GetViewModel<ExportExecutionViewModel>();
                    CurrentStepViewModel = vm;
                    _executionVm = vm;
                    vm.PropertyChanged += OnChildPropertyChanged;
                    // Rebuilds the summary from the wizard data persisted by the earlier steps.
                    vm.RefreshSummary();
                    // Start over goes through ResetWizardCommand, so the discard confirmation
                    // still applies.
                    vm.RequestStartOver = () => ResetWizardCommand.Execute(null);
                    vm.SaveTemplatePanel.ViewTemplateRequested = name => TemplatesDrawer.OpenAsync(name);
                    // The drawer's draft provider and creation callback are rebound each time the
                    // editor opens, so they target the execution view model loaded most recently.
                    vm.SaveTemplatePanel.OpenEditorRequested = () =>
                    {
                        TemplatesDrawer.DraftProvider = () => vm.BuildTemplateDraft();
                        TemplatesDrawer.TemplateCreated = name => vm.SaveTemplatePanel.MarkSavedFromDrawer(name);
                        TemplatesDrawer.OpenForNewAsync();
                    };
                    break;
                }
            }

            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            // The caller has already changed CurrentStep, so a failed load leaves the new step
            // number with the previous or partly set child.
            _logger.LogError(ex, "Export wizard failed loading step {Step}", step);
            StatusMessage = $"Error loading step {step}.";
        }
    }

    private void UnsubscribeCurrentStep()
    {
        if (CurrentStepViewModel is INotifyPropertyChanged notify)
        {
            notify.PropertyChanged -= OnChildPropertyChanged;
        }

        if (CurrentStepViewModel is ExportListSelectionViewModel listSelection)
        {
            listSelection.Dispose();
        }

        if (CurrentStepViewModel is ExportExecutionViewModel execution)
        {
            // Clears the start-over callback so a detached execution view model cannot reset the
            // wizard.
            execution.RequestStartOver = null;
        }
    }

    private void OnChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        void Refresh()
        {
            // Only properties that affect Next, Back or header availability trigger a recompute.
            if (e.PropertyName is nameof(ExportListSelectionViewModel.HasSelectedList) or
                nameof(ExportColumnsAndRowsViewModel.CanContinue) or
                nameof(ExportExecutionViewModel.IsExecuting) or
                nameof(ExportExecutionViewModel.IsCompleted) or
                nameof(ExportExecutionViewModel.IsBannerSuccess))
            {
                UpdateNavigationState();
            }

            if (e.PropertyName == nameof(ExportExecutionViewModel.IsExecuting) &&
                sender is ExportExecutionViewModel exec)
            {
                // Blocks Start over for exactly as long as the export reports it is executing.
                CanResetWizard = !exec.IsExecuting;
            }
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so the raising thread waits until the UI update finishes.
            // Without an Application, the refresh runs inline on the caller's thread.
            dispatcher.Invoke(Refresh);
        }
        else
        {
            Refresh();
        }
    }

    private void UpdateNavigationState()
    {
        // A running export disables both Back and Next, whatever the step validation says.
        var executing = CurrentStepViewModel is ExportExecutionViewModel { IsExecuting: true };
        CanGoBack = CurrentStep > 1 && !executing;
        IsOnLastStep = CurrentStep == TotalSteps;
        // With three steps, the button reads "Continue" on step 1, "Continue to export" on step 2
        // and "Done" on step 3.
        NextButtonText = CurrentStep == TotalSteps
            ? "Done"
            : CurrentStep == TotalSteps - 1
                ? "Continue to export"
                : "Continue";
        // CanGoNext is false on the last step even though validation passes there.
        CanGoNext = CurrentStep < TotalSteps && !executing && ValidateCurrentStep();

        for (int i = 0; i < Steps.Count; i++)
        {
            var stepInfo = Steps[i];
            // For example, with CurrentStep 2, Steps[0] is completed, Steps[1] is current and
            // Steps[2] is neither.
            stepInfo.IsCompleted = i < CurrentStep - 1;
            stepInfo.IsCurrent = i == CurrentStep - 1;
        }

        // Header buttons re-query CanNavigateToStep, since the step, MaxVisitedStep or execution
        // state may have changed.
        NavigateToStepCommand.NotifyCanExecuteChanged();
    }
}
