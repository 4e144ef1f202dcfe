/*
 * Runs a three-step delete wizard (choose a list, filter and pick items, confirm and run) by
 * swapping in one child view model per step from the navigation service, while the choices shared
 * between steps live in DeleteWizardData. Next, back and header navigation each save the current
 * child's state into the wizard data before LoadStep replaces that child. LoadStep unsubscribes
 * the old child, subscribes to the new one and wires its callbacks. UpdateNavigationState
 * recalculates the button flags and the header step markers after every move and whenever a child
 * reports a relevant change. While the execution step is running, back, next and header navigation
 * are blocked and CanResetWizard is cleared.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Delete;
using GarveRa.WPF.Services;
using GarveRa.WPF.ViewModels.Delete;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace GarveRa.WPF.ViewModels;

public partial class DeleteManagerViewModel : ObservableObject, IDiscardableProgress
{
    private readonly ILogger<DeleteManagerViewModel> _logger;
    private readonly INavigationService _navigationService;
    private readonly DeleteWizardData _deleteWizardData;

    public DeleteWizardData DeleteWizardData => _deleteWizardData;

    /// <summary>
    /// The helper receives the step position and the execution VM's completion flags. The lambda
    /// reports whether any wizard choice exists yet: a list, filter text, a filter column, queued
    /// items or a snapshot path.
    /// </summary>
    public bool HasUnsavedProgress => WizardExecutionProgressHelper.HasUnsavedProgress(
        CurrentStep,
        TotalSteps,
        _executionVm?.IsCompleted,
        _executionVm?.IsBannerSuccess,
        () => _deleteWizardData.SelectedList != null
                || !string.IsNullOrEmpty(_deleteWizardData.FilterText)
                || _deleteWizardData.FilterColumnInternalName != null
                || _deleteWizardData.ItemsToDelete.Count > 0
                || _deleteWizardData.LastSnapshotPath != null);

    /// <summary>
    /// Resets straight away, without the confirmation dialog that ResetWizard may show.
    /// </summary>
    public void DiscardProgress()
    {
        PerformResetWizard();
    }

    [ObservableProperty]
    private int _currentStep = 1;

    [ObservableProperty]
    private int _totalSteps = 3;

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
    private string _statusMessage = "Delete Manager";

    /// <summary>
    /// UpdateNavigationState rewrites IsCompleted and IsCurrent on these entries from CurrentStep.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<WizardStepInfo> _steps = [];

    /// <summary>
    /// The highest step reached through NextStep. Header navigation may only jump to steps at or
    /// below it. Only a reset lowers it, back to 1.
    /// </summary>
    [ObservableProperty]
    private int _maxVisitedStep = 1;

    /// <summary>
    /// Follows the execution child's IsExecuting, so reset is unavailable while a deletion runs.
    /// </summary>
    [ObservableProperty]
    private bool _canResetWizard = true;

    /// <summary>
    /// Execution step VM; cleared when leaving step 3 or resetting so a new run gets a fresh instance.
    /// </summary>
    private DeleteExecutionViewModel? _executionVm;

    public DeleteManagerViewModel(
        ILogger<DeleteManagerViewModel> logger,
        INavigationService navigationService,
        DeleteWizardData deleteWizardData)
    {
        _logger = logger;
        _navigationService = navigationService;
        _deleteWizardData = deleteWizardData;

        // The steps must exist before LoadStep runs, because UpdateNavigationState writes the
        // markers into Steps.
        InitializeSteps();
        LoadStep(1);
        UpdateNavigationState();
    }

    private void InitializeSteps()
    {
        Steps.Clear();
        Steps.Add(new WizardStepInfo
        {
            Number = 1,
            Title = "List",
            Description = "Select a list",
            Icon = "\uE614",
            IsCompleted = false
        });
        Steps.Add(new WizardStepInfo
        {
            Number = 2,
            Title = "Filter & Select",
            Description = "Choose items",
            Icon = "\uE67E",
            IsCompleted = false
        });
        Steps.Add(new WizardStepInfo
        {
            Number = 3,
            Title = "Delete",
            Description = "Confirm and run",
            Icon = "\uE005",
            IsLast = true,
            IsCompleted = false
        });
    }

    /// <summary>
    /// Validates the step, saves its state, then advances. For example, on step 2 with items
    /// chosen, the state is saved, CurrentStep becomes 3, step 3 loads and MaxVisitedStep becomes
    /// Math.Max(2, 3) = 3. On step 3 validation passes but nothing advances, because CurrentStep
    /// equals TotalSteps. The method runs synchronously and only awaits a completed task.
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
                MaxVisitedStep = Math.Max(MaxVisitedStep, CurrentStep);
                UpdateNavigationState();
                _logger.LogInformation("Delete Manager wizard advanced to step {Step}", CurrentStep);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete Manager wizard next step failed");
            StatusMessage = "Navigation error.";
        }

        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanNavigateToStep))]
    private void NavigateToStep(int stepNumber)
    {
        try
        {
            // Rechecks the rules, because the command can also be executed without consulting
            // CanExecute first.
            if (stepNumber == CurrentStep || !CanNavigateToStep(stepNumber))
            {
                return;
            }

            // Saves before switching so a jump back keeps the choices made on the step being left.
            PersistCurrentStepStateToWizard();
            CurrentStep = stepNumber;
            LoadStep(CurrentStep);
            UpdateNavigationState();
            _logger.LogInformation("Delete Manager wizard navigated to step {Step}", CurrentStep);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete Manager wizard header navigation failed");
            StatusMessage = "Could not change step.";
        }
    }

    /// <summary>
    /// Allows a step that is in range, is not the current one and is no higher than MaxVisitedStep,
    /// and only while no execution is running. For example, with MaxVisitedStep 3 and the user on
    /// step 1, steps 2 and 3 are allowed.
    /// </summary>
    private bool CanNavigateToStep(int stepNumber)
    {
        if (stepNumber < 1 || stepNumber > TotalSteps || stepNumber == CurrentStep)
        {
            return false;
        }

        if (CurrentStepViewModel is DeleteExecutionViewModel exec && exec.IsExecuting)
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
            // Nothing happens on step 1. MaxVisitedStep stays as it is, so the user can later jump
            // forward again from the header.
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
            _logger.LogError(ex, "Delete Manager wizard previous step failed");
            StatusMessage = "Navigation error.";
        }
    }

    [RelayCommand]
    private async Task ResetWizard()
    {
        // The confirmation dialog is skipped whenever the helper judges the current progress
        // disposable.
        if (!WizardExecutionProgressHelper.ShouldSkipResetConfirmation(
            CurrentStep,
            TotalSteps,
            _executionVm?.IsCompleted,
            _executionVm?.IsBannerSuccess))
        {
            var confirmed = await ConfirmationDialogFactory.ConfirmDiscardAsync(
                "Start a new deletion?",
                "Starting a new deletion will discard the current wizard progress. Continue?",
                "Discard",
                "Keep changes",
                maxWidth: ConfirmationDialogFactory.DefaultDiscardMessageMaxWidth);
            if (!confirmed)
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
            // Dropping the execution VM here makes HasUnsavedProgress and the reset check stop
            // seeing the finished run.
            _executionVm = null;
            // The wizard data is cleared before LoadStep(1), so the step-1 child is prepared only
            // after the clear.
            _deleteWizardData.Reset();
            MaxVisitedStep = 1;
            CurrentStep = 1;
            LoadStep(CurrentStep);

            // Clears every marker and marks only the first step current. UpdateNavigationState
            // then recomputes them from CurrentStep = 1.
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
            _logger.LogError(ex, "Delete Manager wizard reset failed");
            StatusMessage = "Reset failed.";
        }
    }

    private void PersistCurrentStepStateToWizard()
    {
        // Only steps 1 and 2 hold selections to save. The type checks skip saving when the child
        // failed to load or is of another type.
        switch (CurrentStep)
        {
            case 1:
                if (CurrentStepViewModel is DeleteListSelectionViewModel listSelection)
                {
                    listSelection.PersistSelectionToWizard();
                }
                break;
            case 2:
                if (CurrentStepViewModel is DeleteFilterAndSelectViewModel filter)
                {
                    filter.PersistSelectionToWizard();
                }
                break;
        }
    }

    private bool ValidateCurrentStep()
    {
        // Step 3 always passes. A missing or mismatched child, or an unknown step number, fails.
        return CurrentStep switch
        {
            1 => CurrentStepViewModel is DeleteListSelectionViewModel listSelection && listSelection.HasSelectedList,
            2 => CurrentStepViewModel is DeleteFilterAndSelectViewModel filterStep && filterStep.HasAtLeastOneSelected,
            3 => true,
            _ => false
        };
    }

    private void LoadStep(int step)
    {
        try
        {
            // Detaches and cleans up the outgoing child first so it can no longer raise changes or
            // callbacks into this wizard.
            UnsubscribeCurrentStep();

            // Leaving the execution step drops the stored execution VM, so its completion flags no
            // longer affect progress or reset checks.
            if (step != TotalSteps)
            {
                _executionVm = null;
            }

            switch (step)
            {
                case 1:
                    CurrentStepViewModel = _navigationService.GetViewModel<DeleteListSelectionViewModel>();
                    if (CurrentStepViewModel is DeleteListSelectionViewModel listVm)
                    {
                        listVm.PropertyChanged += OnChildPropertyChanged;
                        // The list step's own continue action goes through NextStep, so validation
                        // and saving still apply.
                        listVm.ContinueWizardCommand = NextStepCommand;
                        // The call's result is not awaited, so the step appears while its
                        // preparation goes on.
                        listVm.PrepareWizardStepAsync();
                    }
                    break;
                case 2:
                    CurrentStepViewModel = _navigationService.GetViewModel<DeleteFilterAndSelectViewModel>();
                    if (CurrentStepViewModel is DeleteFilterAndSelectViewModel filterVm)
                    {
                        filterVm.PropertyChanged += OnChildPropertyChanged;
                        filterVm.PrepareWizardStepAsync();
                    }
                    break;
                case 3:
                    CurrentStepViewModel = _navigationService.GetViewModel<DeleteExecutionViewModel>();
                    if (CurrentStepViewModel is DeleteExecutionViewModel execVm)
                    {
                        _executionVm = execVm;
                        execVm.PropertyChanged += OnChildPropertyChanged;
                        execVm.RefreshSummary();

                        // Goes through the command rather than PerformResetWizard, so the
                        // confirmation rules still apply.
                        execVm.RequestStartOver = () =>
                        {
                            ResetWizardCommand.Execute(null);
                        };

                        // Runs on the UI thread and returns to step 2 without saving step 3's
                        // state or changing MaxVisitedStep. If there is no current Application,
                        // the request does nothing.
                        execVm.RequestBackToFilter = () =>
                        {
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                CurrentStep = 2;
                                LoadStep(2);
                                UpdateNavigationState();
                            });
                        };
                    }
                    break;
            }

            // Runs even when a step fails to match its expected type, so the buttons always
            // reflect the step just loaded.
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete Manager wizard failed loading step {Step}", step);
            StatusMessage = $"Error loading step {step}.";
        }
    }

    /// <summary>
    /// Only the list-selection child is disposed. The execution child's callbacks are cleared so an
    /// old instance cannot reset or move this wizard.
    /// </summary>
    private void UnsubscribeCurrentStep()
    {
        if (CurrentStepViewModel is INotifyPropertyChanged npc)
        {
            npc.PropertyChanged -= OnChildPropertyChanged;
        }

        if (CurrentStepViewModel is DeleteListSelectionViewModel listVm)
        {
            listVm.Dispose();
        }

        if (CurrentStepViewModel is DeleteExecutionViewModel execVm)
        {
            execVm.RequestStartOver = null;
            execVm.RequestBackToFilter = null;
        }
    }

    /// <summary>
    /// Children may raise changes from other threads. In that case the handler re-enters itself on
    /// the dispatcher, so the navigation properties are set on the UI thread. When there is no
    /// Application, it runs on the raising thread.
    /// </summary>
    private void OnChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => OnChildPropertyChanged(sender, e));
            return;
        }

        // Only these properties affect validation or the execution lock. Other changes are
        // ignored.
        if (e.PropertyName is nameof(DeleteListSelectionViewModel.HasSelectedList)
            or nameof(DeleteFilterAndSelectViewModel.HasAtLeastOneSelected)
            or nameof(DeleteExecutionViewModel.IsExecuting)
            or nameof(DeleteExecutionViewModel.IsCompleted)
            or nameof(DeleteExecutionViewModel.IsBannerSuccess))
        {
            UpdateNavigationState();
        }

        if (e.PropertyName == nameof(DeleteExecutionViewModel.IsExecuting)
            && sender is DeleteExecutionViewModel exec)
        {
            CanResetWizard = !exec.IsExecuting;
        }
    }

    private void UpdateNavigationState()
    {
        // A running execution blocks both back and next.
        var execLocked = CurrentStepViewModel is DeleteExecutionViewModel execVm && execVm.IsExecuting;
        CanGoBack = CurrentStep > 1 && !execLocked;
        IsOnLastStep = CurrentStep == TotalSteps;
        NextButtonText = CurrentStep == TotalSteps ? "Done" : "Continue";
        // Next is never enabled on the last step, even though the button text there reads "Done".
        // For example, on step 2 of 3 with items chosen, CanGoBack and CanGoNext are both true.
        CanGoNext = CurrentStep < TotalSteps && !execLocked && ValidateCurrentStep();

        // Marker indexes are zero-based while steps start at 1. On step 2, index 0 is completed,
        // index 1 is current and index 2 is neither.
        for (var stepIndex = 0; stepIndex < Steps.Count; stepIndex++)
        {
            var step = Steps[stepIndex];
            step.IsCompleted = stepIndex < CurrentStep - 1;
            step.IsCurrent = stepIndex == CurrentStep - 1;
        }

        // Makes the header step buttons re-evaluate CanNavigateToStep after CurrentStep,
        // MaxVisitedStep or the execution lock change.
        NavigateToStepCommand.NotifyCanExecuteChanged();
    }
}
