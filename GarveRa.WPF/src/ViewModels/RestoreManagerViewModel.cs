/*
 * Runs a two-step restore wizard: step 1 picks a snapshot through RestoreSnapshotListViewModel,
 * and step 2 selects items and runs the restore through RestoreSnapshotItemsViewModel. The
 * navigation commands first save step 1's selection into the shared RestoreWizardData, then swap
 * CurrentStepViewModel through LoadStep, which detaches the old child's events and attaches the
 * new one's. Changes in child properties and in snapshot row selection all lead to
 * UpdateNavigationState, run on the UI dispatcher, which recomputes button state, step header
 * flags and whether header navigation is allowed. Reset clears the shared data and returns to step
 * 1, asking for confirmation unless the helper says it can be skipped.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;
using GarveRa.WPF.ViewModels.Restore;

namespace GarveRa.WPF.ViewModels;

public partial class RestoreManagerViewModel : ObservableObject, IDiscardableProgress
{
    private readonly ILogger<RestoreManagerViewModel> _logger;
    private readonly INavigationService _navigationService;
    private readonly RestoreWizardData _restoreWizardData;

    [ObservableProperty] private object? _currentStepViewModel;
    [ObservableProperty] private int _currentStep = 1;
    [ObservableProperty] private int _totalSteps = 2;
    [ObservableProperty] private bool _canGoNext;
    [ObservableProperty] private bool _canGoBack;
    [ObservableProperty] private string _nextButtonText = "Continue";
    [ObservableProperty] private bool _isOnLastStep;
    [ObservableProperty] private string _statusMessage = "Restore Snapshot";

    /// <summary>
    /// Passes the helper the step position, the step 2 child's completion and banner state (null
    /// when no step 2 view model is held), and a deferred check for a snapshot in the shared data;
    /// DiscardProgress resets without asking.
    /// </summary>
    public bool HasUnsavedProgress => WizardExecutionProgressHelper.HasUnsavedProgress(
        CurrentStep, TotalSteps, _executionVm?.IsCompleted, _executionVm?.IsBannerSuccess,
        () => _restoreWizardData.SelectedSnapshot != null);

    public void DiscardProgress() => PerformResetWizard();

    [ObservableProperty] private ObservableCollection<WizardStepInfo> _steps = new();
    /// <summary>
    /// Highest step reached so far; header navigation only allows steps up to this value, so step 2
    /// can be reached from the header only after Continue has advanced there once.
    /// </summary>
    [ObservableProperty] private int _maxVisitedStep = 1;

    /// <summary>
    /// Set only while step 2 is loaded; LoadStep clears it for any other step and reset clears it,
    /// so the progress and reset checks see null away from the last step.
    /// </summary>
    private RestoreSnapshotItemsViewModel? _executionVm;

    /// <summary>
    /// Turned false while the step 2 child reports IsExecuting true, and back to true when it
    /// stops.
    /// </summary>
    [ObservableProperty] private bool _canResetWizard = true;

    public RestoreManagerViewModel(ILogger<RestoreManagerViewModel> logger, INavigationService navigationService, RestoreWizardData restoreWizardData)
    {
        _logger = logger;
        _navigationService = navigationService;
        _restoreWizardData = restoreWizardData;

        // Steps must exist before LoadStep, because LoadStep's own navigation update writes the
        // header flags into them.
        InitializeSteps();
        LoadStep(1);
        UpdateNavigationState();
    }

    private void InitializeSteps()
    {
        Steps.Clear();
        Steps.Add(new WizardStepInfo { Number = 1, Title = "Snapshot", Description = "Select a snapshot", Icon = "\uE614", IsCompleted = false });
        Steps.Add(new WizardStepInfo { Number = 2, Title = "Restore", Description = "Select items and restore", Icon = "\uE005", IsLast = true, IsCompleted = false });
    }

    [RelayCommand]
    private void NextStep()
    {
        try
        {
            // On step 1 a snapshot must be selected; on step 2 the restore must be completed, and
            // even then nothing advances because the branch below needs CurrentStep below
            // TotalSteps.
            if (!ValidateCurrentStep())
            {
                StatusMessage = "Complete the current step before continuing.";
                return;
            }

            // Runs before CurrentStep changes, because the persist method only acts when step 1 is
            // current and LoadStep replaces CurrentStepViewModel.
            PersistCurrentStepStateToWizard();

            if (CurrentStep < TotalSteps)
            {
                CurrentStep++;
                LoadStep(CurrentStep);
                // For example, moving from step 1 to 2 raises the value from 1 to 2, after which
                // the header can go back to step 1 and forward to step 2 again.
                MaxVisitedStep = Math.Max(MaxVisitedStep, CurrentStep);
                UpdateNavigationState();
                _logger.LogInformation("Restore wizard advanced to step {Step}", CurrentStep);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restore wizard next step failed");
            StatusMessage = "Navigation error.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigateToStep))]
    private void NavigateToStep(int stepNumber)
    {
        try
        {
            // Checked again here because Execute can be called directly, without the command's
            // CanExecute gate.
            if (stepNumber == CurrentStep || !CanNavigateToStep(stepNumber))
            {
                return;
            }

            PersistCurrentStepStateToWizard();
            CurrentStep = stepNumber;
            LoadStep(CurrentStep);
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restore wizard header navigation failed");
            StatusMessage = "Could not change step.";
        }
    }

    private bool CanNavigateToStep(int stepNumber)
    {
        // Rejects out-of-range or current steps. With TotalSteps 2, CurrentStep 1 and
        // MaxVisitedStep 1, step 2 is refused; once step 2 has been visited it is allowed.
        if (stepNumber < 1 || stepNumber > TotalSteps || stepNumber == CurrentStep)
        {
            return false;
        }

        // Any header jump is blocked while the restore is executing.
        if (CurrentStepViewModel is RestoreSnapshotItemsViewModel { IsExecuting: true })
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
            // On step 1 this does nothing; otherwise it saves, moves down one step and reloads.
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
            _logger.LogError(ex, "Restore wizard previous step failed");
            StatusMessage = "Navigation error.";
        }
    }

    [RelayCommand]
    private async Task ResetWizard()
    {
        // The helper decides from the step position and the execution result whether discarding
        // needs no question; otherwise the dialog must be confirmed, and a refusal returns with
        // nothing changed.
        if (!WizardExecutionProgressHelper.ShouldSkipResetConfirmation(
            CurrentStep, TotalSteps, _executionVm?.IsCompleted, _executionVm?.IsBannerSuccess))
        {
            if (!await ConfirmationDialogFactory.ConfirmDiscardAsync(
                "Start a new restore?",
                "Starting a new restore will discard the current wizard progress. Continue?",
                "Discard",
                "Keep changes",
                320d))
            {
                return;
            }
        }

        PerformResetWizard();
    }

    private void PerformResetWizard()
    {
        try
        {
            // Dropped before the shared data is reset, so progress and reset checks cannot see
            // step 2 state from the discarded run.
            _executionVm = null;
            _restoreWizardData.Reset();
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
            _logger.LogError(ex, "Restore wizard reset failed");
            StatusMessage = "Reset failed.";
        }
    }

    private void PersistCurrentStepStateToWizard()
    {
        // Only step 1 holds state that must be copied into the shared wizard data.
        if (CurrentStep == 1 && CurrentStepViewModel is RestoreSnapshotListViewModel step1Vm)
        {
            step1Vm.PersistSelectionToWizard();
        }
    }

    private bool ValidateCurrentStep()
    {
        return CurrentStep switch
        {
            1 => CurrentStepViewModel is RestoreSnapshotListViewModel step1Vm && step1Vm.SelectedSnapshot != null,
            2 => CurrentStepViewModel is RestoreSnapshotItemsViewModel step2Vm && step2Vm.IsCompleted,
            _ => false
        };
    }

    private void LoadStep(int step)
    {
        try
        {
            // Detaches the outgoing child first, so it stops driving this wizard and a handler is
            // not attached twice if the same instance is loaded again.
            UnsubscribeCurrentStep();

            // Only the last step keeps the execution view model; case 2 sets it again.
            if (step != TotalSteps)
            {
                _executionVm = null;
            }

            switch (step)
            {
                case 1:
                    CurrentStepViewModel = _navigationService.GetViewModel<RestoreSnapshotListViewModel>();
                    if (CurrentStepViewModel is RestoreSnapshotListViewModel step1Vm)
                    {
                        step1Vm.PropertyChanged += OnChildPropertyChanged;
                        SubscribeSnapshotRowSelectionChanges(step1Vm);
                        // Called without awaiting, so loading continues while it runs; rows added
                        // later are hooked through the CollectionChanged handler.
                        step1Vm.PrepareWizardStepAsync();
                    }

                    break;

                case 2:
                    CurrentStepViewModel = _navigationService.GetViewModel<RestoreSnapshotItemsViewModel>();
                    if (CurrentStepViewModel is RestoreSnapshotItemsViewModel step2Vm)
                    {
                        _executionVm = step2Vm;
                        step2Vm.PropertyChanged += OnChildPropertyChanged;
                        // Sends the child's start-over request through ResetWizardCommand, so it
                        // gets the same confirmation as the reset button; UnsubscribeCurrentStep
                        // clears it again.
                        step2Vm.RequestStartOver = () =>
                        {
                            ResetWizardCommand.Execute(null);
                        };
                        step2Vm.PrepareWizardStep();
                    }

                    break;
            }

            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restore wizard failed loading step {Step}", step);
            StatusMessage = $"Error loading step {step}.";
        }
    }

    private void SubscribeSnapshotRowSelectionChanges(RestoreSnapshotListViewModel listVm)
    {
        foreach (var row in listVm.SnapshotRows)
        {
            // Removing before adding leaves exactly one subscription per row, even when the same
            // list is prepared again.
            row.PropertyChanged -= OnSnapshotRowSelectionChanged;
            row.PropertyChanged += OnSnapshotRowSelectionChanged;
        }

        // Hooks rows added later, unhooks removed ones, and recomputes navigation after any change
        // to the row set.
        listVm.SnapshotRows.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
            {
                foreach (RestoreSelectableSnapshotRow row in e.NewItems)
                {
                    row.PropertyChanged += OnSnapshotRowSelectionChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (RestoreSelectableSnapshotRow row in e.OldItems)
                {
                    row.PropertyChanged -= OnSnapshotRowSelectionChanged;
                }
            }

            UpdateNavigationState();
        };
    }

    private void OnSnapshotRowSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes affect whether step 1 is valid.
        if (e.PropertyName != nameof(RestoreSelectableSnapshotRow.IsSelected))
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Row events may arrive off the UI thread; Invoke runs the update on the dispatcher
        // synchronously. When no application exists, the update runs directly.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(UpdateNavigationState);
            return;
        }

        UpdateNavigationState();
    }

    private void UnsubscribeCurrentStep()
    {
        if (CurrentStepViewModel is INotifyPropertyChanged npc)
        {
            npc.PropertyChanged -= OnChildPropertyChanged;
        }

        if (CurrentStepViewModel is RestoreSnapshotListViewModel step1Vm)
        {
            foreach (var row in step1Vm.SnapshotRows)
            {
                row.PropertyChanged -= OnSnapshotRowSelectionChanged;
            }
        }

        if (CurrentStepViewModel is RestoreSnapshotItemsViewModel step2Vm)
        {
            step2Vm.RequestStartOver = null;
        }
    }

    private void OnChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // Re-enters with the same arguments on the UI thread, so the checks below always run
            // there.
            dispatcher.Invoke(() => OnChildPropertyChanged(sender, e));
            return;
        }

        // These are the properties that ValidateCurrentStep or the executing check read.
        if (e.PropertyName is nameof(RestoreSnapshotListViewModel.SelectedSnapshot) or nameof(RestoreSnapshotItemsViewModel.IsExecuting) or nameof(RestoreSnapshotItemsViewModel.IsCompleted) or nameof(RestoreSnapshotItemsViewModel.IsBannerSuccess))
        {
            UpdateNavigationState();
        }

        if (e.PropertyName == nameof(RestoreSnapshotItemsViewModel.IsExecuting) && sender is RestoreSnapshotItemsViewModel execVm)
        {
            CanResetWizard = !execVm.IsExecuting;
        }
    }

    private void UpdateNavigationState()
    {
        // A running restore disables Back and Continue, and blocks header navigation through
        // CanNavigateToStep.
        var isStep2Executing = CurrentStepViewModel is RestoreSnapshotItemsViewModel { IsExecuting: true };
        CanGoBack = CurrentStep > 1 && !isStep2Executing;
        IsOnLastStep = CurrentStep == TotalSteps;
        NextButtonText = CurrentStep == TotalSteps ? "Done" : "Continue";
        CanGoNext = CurrentStep < TotalSteps && !isStep2Executing && ValidateCurrentStep();

        for (int i = 0; i < Steps.Count; i++)
        {
            var step = Steps[i];
            // Flags follow CurrentStep: on step 2 the first entry is completed and the second
            // current; on step 1 none are completed.
            step.IsCompleted = i < CurrentStep - 1;
            step.IsCurrent = i == CurrentStep - 1;
        }

        // The header command's CanExecute depends on CurrentStep, MaxVisitedStep and the executing
        // state, none of which the command watches itself, so it must be told to re-query.
        NavigateToStepCommand.NotifyCanExecuteChanged();
    }
}
