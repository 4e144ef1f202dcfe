/*
 * Runs a seven-step import wizard over one shared WizardData. Each step gets its own child view
 * model from the navigation service, and this class recomputes the button and step-header state
 * whenever a watched child property changes. Moving forward goes through NextStep, which validates
 * the visible step and commits its result to WizardData. Moving back, or clicking a step header,
 * copies the visible step's state without validating it. Applying a saved import template fills
 * WizardData in one pass and jumps to the upload step or the last step. Subscription entitlement
 * changes switch the templates feature on or off, and Dispose detaches that handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using GarveRa.WPF.Models;
using GarveRa.Licensing.Contracts;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using GarveRa.WPF.ViewModels.Templates;

namespace GarveRa.WPF.ViewModels
{
	public partial class ImportViewModel : ObservableObject, IDisposable, IDiscardableProgress
	{
		private readonly ILogger<ImportViewModel> _logger;
		private readonly INavigationService _navigationService;
		private readonly ISharePointListsService _sharePointListsService;
		private readonly IWizardTemplateService _wizardTemplateService;
		private readonly ILicenseService _licenseService;
		private readonly ISubscriptionEntitlementSource _subscriptionEntitlementSource;
		/// <summary>
		/// Lets Dispose run more than once without detaching the entitlement handler twice.
		/// </summary>
		private bool _disposed;
		/// <summary>
		/// The store every step writes into through this class; in the shown code only
		/// PerformResetWizard clears it.
		/// </summary>
		private readonly WizardData _wizardData;
		/// <summary>
		/// Set only while the last step is loaded. LoadStep nulls it for any other step and
		/// PerformResetWizard nulls it too, so HasUnsavedProgress and ResetWizard pass null
		/// execution flags when not on the import step.
		/// </summary>
		private ImportExecutionViewModel? _executionVm;

		public WizardData WizardData => _wizardData;

		[ObservableProperty]
		private int _currentStep = 1;

		[ObservableProperty]
		private int _totalSteps = 7;

		[ObservableProperty]
		private object? _currentStepViewModel;

		[ObservableProperty]
		private string _nextButtonText = "Continue";

		[ObservableProperty]
		private string _statusMessage = "Welcome to the Import Wizard";

		[ObservableProperty]
		private ObservableCollection<WizardStepInfo> _steps = new();

		[ObservableProperty]
		private bool _canGoNext;

		[ObservableProperty]
		private bool _canGoBack;

		[ObservableProperty]
		private bool _canFinish;

		[ObservableProperty]
		private bool _isOnLastStep;

		[ObservableProperty]
		private bool _canResetWizard = true;

		/// <summary>Highest step index the user has reached; used to allow clicking step headers to go back.</summary>
		[ObservableProperty]
		private int _maxVisitedStep = 1;

		[ObservableProperty]
		private bool _areUserTemplatesEnabled;

		public ImportTemplatesDrawerViewModel TemplatesDrawer { get; }

		/// <summary>
		/// Constructor order matters: Steps must exist before UpdateNavigationState marks them, and
		/// TemplatesDrawer must exist before any step wiring refers to it.
		/// </summary>
		public ImportViewModel(
			ILogger<ImportViewModel> logger,
			INavigationService navigationService,
			ISharePointListsService sharePointListsService,
			IWizardTemplateService wizardTemplateService,
			ILicenseService licenseService,
			ISubscriptionEntitlementSource subscriptionEntitlementSource,
			WizardData wizardData,
			ILogger<ImportTemplatesDrawerViewModel> templatesDrawerLogger)
		{
			_logger = logger;
			_navigationService = navigationService;
			_sharePointListsService = sharePointListsService;
			_wizardTemplateService = wizardTemplateService;
			_licenseService = licenseService;
			_subscriptionEntitlementSource = subscriptionEntitlementSource;
			_wizardData = wizardData;
			// After sign-in completes, subscription entitlements may arrive on a background thread after the UI was built.
			_subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChanged;
			// The handler is attached before the first read, so a change that lands between the
			// two is still picked up by a later refresh.
			RefreshAreUserTemplatesEnabled();
			// The drawer receives ApplyImportTemplateAsync as a callback, so choosing a template
			// in the drawer fills this wizard.
			TemplatesDrawer = new ImportTemplatesDrawerViewModel(
				_wizardTemplateService,
				_sharePointListsService,
				templatesDrawerLogger,
				ApplyImportTemplateAsync);
			InitializeSteps();
			// CurrentStepViewModel is still null here, so LoadStep has no previous child to
			// detach.
			LoadStep(1);
			UpdateNavigationState();
		}

		private void RefreshAreUserTemplatesEnabled()
		{
			AreUserTemplatesEnabled = _licenseService.IsFeatureEnabled(AppFeature.UserTemplates);
		}

		/// <summary>
		/// Entitlement events may be raised off the UI thread. The refresh runs inline on the
		/// dispatcher thread and is queued otherwise. With no Application, both branches do
		/// nothing.
		/// </summary>
		private void OnSubscriptionEntitlementsChanged(object? sender, EventArgs e)
		{
			if (Application.Current?.Dispatcher.CheckAccess() == true)
			{
				RefreshAreUserTemplatesEnabled();
			}
			else
			{
				// Queued and not awaited, so AreUserTemplatesEnabled updates after this handler
				// returns.
				_ = Application.Current?.Dispatcher.InvokeAsync(RefreshAreUserTemplatesEnabled);
			}
		}

		/// <summary>
		/// Detaches only the entitlement handler; the current child view model keeps its
		/// PropertyChanged subscription.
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

		/// <summary>True when the user has chosen a list, files, or started import (before completion).</summary>
		public bool HasUnsavedProgress =>
			WizardExecutionProgressHelper.HasUnsavedProgress(
				CurrentStep,
				TotalSteps,
				_executionVm?.IsCompleted,
				_executionVm?.IsBannerSuccess,
				() => _wizardData.SelectedSharePointList != null
					|| _wizardData.SelectedColumns.Count > 0
					|| _wizardData.GetEffectiveImportFilePaths().Count > 0
					|| _wizardData.ColumnMappingsByImportFilePath.Count > 0
					|| _wizardData.BusinessImportOptions != null);

		/// <summary>
		/// Resets straight away, skipping the confirmation dialog that ResetWizard may show.
		/// </summary>
		public void DiscardProgress() => PerformResetWizard();

		[RelayCommand]
		private async Task OpenTemplatesDrawerAsync()
		{
			// The license is checked again at call time instead of trusting
			// AreUserTemplatesEnabled, so a flag that has not refreshed yet cannot open the
			// drawer.
			if (!_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
			{
				return;
			}

			await TemplatesDrawer.OpenAsync(null);
		}

		private async Task ApplyImportTemplateAsync(ImportTemplate template)
		{
			if (!_licenseService.IsFeatureEnabled(AppFeature.UserTemplates))
			{
				return;
			}

			if (template == null)
			{
				return;
			}

			// The core method has no real await, so its whole body, including the step jump, runs
			// synchronously on the caller's thread before this await resumes.
			await ApplyImportTemplateCoreAsync(template).ConfigureAwait(false);
		}

		/// <summary>
		/// Resolves the template's target list, normalizes and deduplicates its file paths, and
		/// splits them into files that exist and files that do not. It then overwrites WizardData
		/// and jumps to a step that depends on the outcome. Example: with C:\a.csv, c:\A.csv, a
		/// blank path and D:\gone.csv, and assuming normalization leaves them unchanged, the blank
		/// is dropped and the two a.csv entries collapse into one. If gone.csv is absent, existing
		/// = [C:\a.csv] and missing = [D:\gone.csv], so the user lands on step 3.
		/// </summary>
		private async Task ApplyImportTemplateCoreAsync(ImportTemplate template)
		{
			try
			{
				var list = WizardTemplateSnapshots.TryResolveSharePointList(_sharePointListsService, template.TargetList);
				// WizardData is left untouched on this path. The wizard returns to step 1 and
				// MaxVisitedStep drops to 1, so the headers cannot jump past list selection.
				if (list == null)
				{
					StatusMessage = "Template target list was not found in the cached lists. Open Select List and refresh, then try again.";
					CurrentStep = 1;
					MaxVisitedStep = 1;
					LoadStep(1);
					UpdateNavigationState();
					return;
				}

				var paths = template.ImportFilePaths
					.Select(WizardData.NormalizeImportFilePath)
					.Where(path => !string.IsNullOrWhiteSpace(path))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToList();

				// Existence is checked once, when the template is applied. A file that appears
				// later is not added until the user selects it on step 3.
				var existing = paths.Where(File.Exists).ToList();
				var missing = paths.Where(path => !File.Exists(path)).ToList();

				WizardData.SelectedSharePointList = list;
				WizardData.SelectedListName = list.DisplayName;
				WizardData.SelectedColumns = template.SelectedColumns
					.Select(WizardTemplateSnapshots.ToColumnInfo)
					.ToList();
				WizardData.BusinessImportOptions = WizardTemplateSnapshots.CloneBusinessImportOptions(template.BusinessImportOptions);
				// Only files present on disk are stored. Missing ones are reported in the status
				// message but never enter WizardData.
				WizardData.ReplaceImportFilePaths(existing);

				// Mappings are copied only for keys that normalize to one of the stored existing
				// paths, compared case-insensitively like the Distinct above. Mappings for missing
				// files are dropped.
				foreach (var fileMapping in template.ColumnMappingsByImportFilePath)
				{
					var normalizedKey = WizardData.NormalizeImportFilePath(fileMapping.Key);
					if (!string.IsNullOrWhiteSpace(normalizedKey)
						&& existing.Any(path => string.Equals(path, normalizedKey, StringComparison.OrdinalIgnoreCase)))
					{
						WizardData.SetColumnMappingsForImportFile(normalizedKey, fileMapping.Value);
					}
				}

				if (missing.Count > 0)
				{
					StatusMessage = $"Template applied. Files not found ({missing.Count}): {string.Join("; ", missing)}. Upload files on step 3.";
					CurrentStep = 3;
					// Math.Max keeps any higher step the user already reached clickable in the
					// headers.
					MaxVisitedStep = Math.Max(MaxVisitedStep, 3);
					LoadStep(3);
				}
				else
				{
					StatusMessage = "Template applied. Review the Import step and start when ready.";
					// Every step is marked visited, so any header can be clicked to review what
					// the template filled in.
					CurrentStep = TotalSteps;
					MaxVisitedStep = TotalSteps;
					LoadStep(TotalSteps);
				}

				UpdateNavigationState();
			}
			catch (Exception ex)
			{
				// Steps are not rolled back, so any WizardData fields assigned before the
				// exception keep their new values.
				_logger.LogError(ex, "Apply import template failed");
				StatusMessage = "Could not apply import template.";
			}

			// Already complete, so nothing yields here; the method stays effectively synchronous.
			await Task.CompletedTask;
		}

		/// <summary>
		/// Builds the seven header entries. Number must equal index + 1, and only the last entry
		/// sets IsLast.
		/// </summary>
		private void InitializeSteps()
		{
			Steps.Clear();
			Steps.Add(new WizardStepInfo
			{
				Number = 1,
				Title = "Select List",
				Description = "Select target list",
				Icon = "\xE614",
				IsCompleted = false
			});
			Steps.Add(new WizardStepInfo
			{
				Number = 2,
				Title = "Business Key",
				Description = "Choose business key to import",
				Icon = "\xE67A",
				IsCompleted = false
			});
			Steps.Add(new WizardStepInfo
			{
				Number = 3,
				Title = "Upload File",
				Description = "Select files to import",
				Icon = "\xE907",
				IsCompleted = false
			});
			Steps.Add(new WizardStepInfo
			{
				Number = 4,
				Title = "Mapping",
				Description = "Map file columns to SharePoint fields",
				Icon = "\xE71B",
				IsCompleted = false
			});
			Steps.Add(new WizardStepInfo
			{
				Number = 5,
				Title = "Options",
				Description = "Configure import settings",
				Icon = "\xE600",
				IsCompleted = false
			});
			Steps.Add(new WizardStepInfo
			{
				Number = 6,
				Title = "Review",
				Description = "Review and confirm import settings",
				Icon = "\xE10B",
				IsCompleted = false
			});
			Steps.Add(new WizardStepInfo
			{
				Number = 7,
				Title = "Import",
				Description = "Execute the import process",
				Icon = "\xE005",
				IsLast = true,
				IsCompleted = false
			});
			_logger.LogDebug("Initialized {Count} steps", Steps.Count);
		}

		[RelayCommand]
		private async Task NextStep()
		{
			try
			{
				// Mapping needs an async per-file check that ValidateCurrentStep cannot await, so
				// it runs first. ApplyMappingsToWizard runs before the check, so even mappings
				// that fail validation are written to WizardData.
				if (CurrentStep == 4 && CurrentStepViewModel is ImportMappingViewModel mappingVm)
				{
					mappingVm.ApplyMappingsToWizard();
					if (!await mappingVm.ValidateEveryImportFileAsync())
					{
						StatusMessage = "Complete column mapping for every import file (required fields, unique targets).";
						return;
					}
				}

				// ValidateCurrentStep both gates the move and commits the step's result into
				// WizardData. For example, a valid step 2 stores the selected columns here.
				if (ValidateCurrentStep())
				{
					// Manual decisions on the review step are saved before leaving it, because
					// step 6 has no data commit in ValidateCurrentStep.
					if (CurrentStep == 6 && CurrentStepViewModel is ImportConfirmationViewModel confirmationVm)
					{
						confirmationVm.PersistManualDecisions();
					}

					// On the last step the Next button doubles as restart or retry.
					// ValidateCurrentStep returns IsCompleted there, so this branch is reached
					// only after the import has finished in some way.
					if (CurrentStep == TotalSteps)
					{
						// Last step - check if we can restart (import completed)
						if (CurrentStepViewModel is ImportExecutionViewModel executionVm)
						{
							// A successful import resets straight away, without the confirmation
							// ResetWizard may ask for.
							if (executionVm.IsCompleted && !executionVm.ImportFailed)
							{
								// Import completed successfully - restart the wizard
								StatusMessage = "Import completed successfully. Restarting wizard...";
								_logger.LogInformation("Import completed successfully, restarting wizard");
								PerformResetWizard();
								return;
							}
							else if (executionVm.ImportFailed)
							{
								// Import failed - allow user to retry or go back
								StatusMessage = "Import failed. You can retry the import or go back to previous steps to modify settings.";
								_logger.LogInformation("Import failed, allowing retry");
								return;
							}
						}
					}

					if (CurrentStep < TotalSteps)
					{
						// LoadStep must see the new value, and MaxVisitedStep is raised afterwards
						// so the header for this step becomes clickable.
						CurrentStep++;
						LoadStep(CurrentStep);
						MaxVisitedStep = Math.Max(MaxVisitedStep, CurrentStep);
						UpdateNavigationState();
						_logger.LogInformation("Advanced to step {Step}", CurrentStep);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error navigating to next step");
				StatusMessage = "Error navigating to next step";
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

				// Checked again inside the method so that a direct call obeys the same rules as
				// the command's CanExecute.
				if (!CanNavigateToStep(stepNumber))
				{
					return;
				}

				// The visible step is saved before CurrentStep changes, because the save switches
				// on CurrentStep. It is not validated, so partial input survives the jump.
				PersistCurrentStepStateToWizard();
				CurrentStep = stepNumber;
				LoadStep(CurrentStep);
				UpdateNavigationState();
				_logger.LogInformation("Wizard navigated to step {Step} from step header", CurrentStep);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error navigating to step {Step}", stepNumber);
				StatusMessage = "Error changing wizard step";
			}
		}

		/// <summary>
		/// Allows a jump only to another in-range step that has already been reached, and never
		/// while an import is running. Example: with MaxVisitedStep 5 and CurrentStep 3, steps 1,
		/// 2, 4 and 5 are allowed, while 3, 6 and 7 are not.
		/// </summary>
		private bool CanNavigateToStep(int stepNumber)
		{
			if (stepNumber < 1 || stepNumber > TotalSteps || stepNumber == CurrentStep)
			{
				return false;
			}

			if (CurrentStepViewModel is ImportExecutionViewModel exec && exec.IsExecuting)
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
				if (CurrentStep > 1)
				{
					// Saved before the decrement, for the same reason as in NavigateToStep.
					// MaxVisitedStep is not lowered, so the user can jump forward again from the
					// headers.
					PersistCurrentStepStateToWizard();
					CurrentStep--;
					LoadStep(CurrentStep);
					UpdateNavigationState();
					_logger.LogInformation("Returned to step {Step}", CurrentStep);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error navigating to previous step");
				StatusMessage = "Error navigating to previous step";
			}
		}

		/// <summary>Copies the visible child view model into <see cref="WizardData"/> so back/forward restores state without revalidating.</summary>
		private void PersistCurrentStepStateToWizard()
		{
			// Each case requires both the step number and the matching view model type, so a step
			// whose view model failed to load saves nothing. Step 7 has no case.
			switch (CurrentStep)
			{
				case 1 when CurrentStepViewModel is SharePointListSelectionViewModel listVm:
					// An empty selection does not clear the list already stored in WizardData.
					if (listVm.SelectedList != null)
					{
						WizardData.SelectedSharePointList = listVm.SelectedList;
						WizardData.SelectedListName = listVm.SelectedList.DisplayName;
					}

					break;
				case 2 when CurrentStepViewModel is ColumnSelectionViewModel columnVm:
					WizardData.SelectedColumns = columnVm.GetSelectedColumns();
					break;
				case 3 when CurrentStepViewModel is FileSelectionViewModel fileVm:
					// While the file list is still being prepared, the stored paths are kept.
					// Otherwise they are replaced, and cleared when no files are selected.
					if (!fileVm.IsPreparingFileList)
					{
						WizardData.ReplaceImportFilePaths(
							fileVm.HasSelectedFiles
								? fileVm.GetOrderedFilePaths()
								: Array.Empty<string>());
					}

					break;
				case 4 when CurrentStepViewModel is ImportMappingViewModel mappingVm:
					// Skipped while mappings are loading, so the stored mappings are left as they
					// are.
					if (!mappingVm.IsLoading)
					{
						mappingVm.ApplyMappingsToWizard();
					}

					break;
				case 5 when CurrentStepViewModel is BusinessImportOptionsViewModel optionsVm:
					optionsVm.PersistCurrentSettingsToWizardData();
					break;
				case 6 when CurrentStepViewModel is ImportConfirmationViewModel confirmVm:
					confirmVm.PersistManualDecisions();
					break;
			}
		}

		[RelayCommand]
		private async Task ResetWizard()
		{
			// The helper decides from the step and the execution flags whether the confirmation
			// can be skipped; otherwise the user must accept discarding progress.
			if (!WizardExecutionProgressHelper.ShouldSkipResetConfirmation(
				    CurrentStep,
				    TotalSteps,
				    _executionVm?.IsCompleted,
				    _executionVm?.IsBannerSuccess))
			{
				var confirmed = await ConfirmationDialogFactory.ConfirmDiscardAsync(
					"Start a new import?",
					"Starting a new import will discard the current wizard progress. Continue?",
					"Discard",
					"Keep changes",
					320d);
				if (!confirmed)
				{
					return;
				}
			}

			PerformResetWizard();
		}

		/// <summary>
		/// Clears the execution view model and WizardData, returns to step 1 through LoadStep, and
		/// refreshes navigation. Afterwards step 1 is the only current header and none is
		/// completed. Any exception is logged and reported in the status message instead of being
		/// thrown.
		/// </summary>
		private void PerformResetWizard()
		{
			try
			{
				_executionVm = null;
				_wizardData.Reset();
				MaxVisitedStep = 1;
				CurrentStep = 1;
				LoadStep(CurrentStep);
				UpdateNavigationState();
				
				// Reset all step completion status
				foreach (var step in Steps)
				{
					step.IsCompleted = false;
					step.IsCurrent = false;
				}
				
				// Set first step as current
				if (Steps.Count > 0)
					Steps[0].IsCurrent = true;
				
				StatusMessage = "Wizard reset successfully";
				_logger.LogInformation("Wizard reset to step 1");
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error resetting wizard");
				StatusMessage = "Error resetting wizard";
			}
		}

		/// <summary>
		/// Detaches this class from the outgoing child view model, then fetches the view model for
		/// the target step, subscribes to it and runs that step's setup. Only the step-1 list view
		/// model is disposed when it is replaced. An unknown step number logs a warning and leaves
		/// CurrentStepViewModel pointing at the old, already-detached instance.
		/// </summary>
		private void LoadStep(int step)
		{
			try
			{
				// Unsubscribe from previous view model's property changed events to prevent memory leaks
				if (CurrentStepViewModel is SharePointListSelectionViewModel prevList)
				{
					prevList.PropertyChanged -= OnChildViewModelPropertyChanged;
					prevList.Dispose();
				}
				else if (CurrentStepViewModel is ColumnSelectionViewModel prevColumn)
				{
					prevColumn.PropertyChanged -= OnChildViewModelPropertyChanged;
				}
				else if (CurrentStepViewModel is FileSelectionViewModel prevFile)
				{
					prevFile.PropertyChanged -= OnChildViewModelPropertyChanged;
				}
				else if (CurrentStepViewModel is ImportMappingViewModel prevMapping)
				{
					prevMapping.PropertyChanged -= OnChildViewModelPropertyChanged;
				}
				else if (CurrentStepViewModel is BusinessImportOptionsViewModel prevOptions)
				{
					prevOptions.PropertyChanged -= OnChildViewModelPropertyChanged;
				}
				else if (CurrentStepViewModel is ImportConfirmationViewModel prevConfirmation)
				{
					prevConfirmation.PropertyChanged -= OnChildViewModelPropertyChanged;
				}
				else if (CurrentStepViewModel is ImportExecutionViewModel prevExecution)
				{
					prevExecution.PropertyChanged -= OnChildViewModelPropertyChanged;
				}

				// Keeps _executionVm only while the import step is shown, so its flags stop
				// counting once the user leaves that step.
				if (step != TotalSteps)
				{
					_executionVm = null;
				}

				_logger.LogInformation("Loading Wizard step {Step}", step);
				switch (step)
				{
					case 1:
						try
						{
							CurrentStepViewModel = _navigationService.GetViewModel<SharePointListSelectionViewModel>();
							_logger.LogDebug("Loaded SharePointListSelectionViewModel for step 1");
							if (CurrentStepViewModel is SharePointListSelectionViewModel listVm)
							{
								listVm.PropertyChanged += OnChildViewModelPropertyChanged;
								// Lets the list view move the wizard forward through the same
								// NextStep command, with the same validation.
								listVm.ContinueWizardCommand = NextStepCommand;
								// Not awaited, so LoadStep returns before the list step finishes
								// preparing.
								listVm.PrepareWizardStepAsync();
							}
							if (CurrentStepViewModel == null)
							{
								_logger.LogError("Failed to load SharePointListSelectionViewModel - CurrentStepViewModel is null");
								StatusMessage = "Error loading SharePoint List Selection";
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Exception occurred while loading SharePointListSelectionViewModel");
							StatusMessage = "Error loading SharePoint List Selection";
						}

						break;
					case 2:
						try
						{
							CurrentStepViewModel = _navigationService.GetViewModel<ColumnSelectionViewModel>();
							_logger.LogDebug("Loaded ColumnSelectionViewModel for step 2");
							if (CurrentStepViewModel is ColumnSelectionViewModel columnVm)
							{
								columnVm.PropertyChanged += OnChildViewModelPropertyChanged;
								// Passes on the list chosen in step 1, if any, so the column step
								// has something to show.
								if (_wizardData.SelectedSharePointList != null)
								{
									columnVm.SetSelectedList(_wizardData.SelectedSharePointList);
								}
							}
							if (CurrentStepViewModel == null)
							{
								_logger.LogError("Failed to load ColumnSelectionViewModel - CurrentStepViewModel is null");
								StatusMessage = "Error loading Column Selection";
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Exception occurred while loading ColumnSelectionViewModel");
							StatusMessage = "Error loading Column Selection";
						}

						break;
					case 3:
						try
						{
							CurrentStepViewModel = _navigationService.GetViewModel<FileSelectionViewModel>();
							_logger.LogDebug("Loaded FileSelectionViewModel for step 3");
							if (CurrentStepViewModel is FileSelectionViewModel fileVm)
							{
								fileVm.PropertyChanged += OnChildViewModelPropertyChanged;
							}
							if (CurrentStepViewModel == null)
							{
								_logger.LogError("Failed to load FileSelectionViewModel - CurrentStepViewModel is null");
								StatusMessage = "Error loading File Selection";
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Exception occurred while loading FileSelectionViewModel");
							StatusMessage = "Error loading File Selection";
						}

						break;
					case 4:
						try
						{
							CurrentStepViewModel = _navigationService.GetViewModel<ImportMappingViewModel>();
							_logger.LogDebug("Loaded ImportMappingViewModel for step 4");
							if (CurrentStepViewModel is ImportMappingViewModel mappingVm)
							{
								mappingVm.PropertyChanged += OnChildViewModelPropertyChanged;
								// Started without waiting. IsLoading stays true until it finishes,
								// and during that time ValidateCurrentStep rejects step 4; the
								// IsLoading change then refreshes navigation through the property
								// handler.
								_ = mappingVm.LoadMappingDataAsync();
							}
							if (CurrentStepViewModel == null)
							{
								_logger.LogError("Failed to load ImportMappingViewModel - CurrentStepViewModel is null");
								StatusMessage = "Error loading column mapping";
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Exception occurred while loading ImportMappingViewModel");
							StatusMessage = "Error loading column mapping";
						}

						break;
					case 5:
						try
						{
							CurrentStepViewModel = _navigationService.GetViewModel<BusinessImportOptionsViewModel>();
							_logger.LogDebug("Loaded BusinessImportOptionsViewModel for step 5");
							if (CurrentStepViewModel is BusinessImportOptionsViewModel optionsVm)
							{
								optionsVm.PropertyChanged += OnChildViewModelPropertyChanged;
							}
							if (CurrentStepViewModel == null)
							{
								_logger.LogError("Failed to load BusinessImportOptionsViewModel - CurrentStepViewModel is null");
								StatusMessage = "Error loading Business Import Options";
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Exception occurred while loading BusinessImportOptionsViewModel");
							StatusMessage = "Error loading Business Import Options";
						}

						break;
					case 6:
						try
						{
							CurrentStepViewModel = _navigationService.GetViewModel<ImportConfirmationViewModel>();
							_logger.LogDebug("Loaded ImportConfirmationViewModel for step 6");
							if (CurrentStepViewModel is ImportConfirmationViewModel confirmationVm)
							{
								confirmationVm.PropertyChanged += OnChildViewModelPropertyChanged;
							}
							if (CurrentStepViewModel == null)
							{
								_logger.LogError("Failed to load ImportConfirmationViewModel - CurrentStepViewModel is null");
								StatusMessage = "Error loading Import Confirmation";
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Exception occurred while loading ImportConfirmationViewModel");
							StatusMessage = "Error loading Import Confirmation";
						}

						break;
					case 7:
						try
						{
							CurrentStepViewModel = _navigationService.GetViewModel<ImportExecutionViewModel>();
							_logger.LogDebug("Loaded ImportExecutionViewModel for step 7");
							if (CurrentStepViewModel is ImportExecutionViewModel executionVm)
							{
								_executionVm = executionVm;
								// Connects the save-template panel to the shared drawer. Viewing
								// opens the drawer on the named template. Creating a template
								// first sets the drawer's draft source to this execution view
								// model and its completion callback to the panel, then opens the
								// editor.
								executionVm.SaveTemplatePanel.ViewTemplateRequested = name => TemplatesDrawer.OpenAsync(name);
								executionVm.SaveTemplatePanel.OpenEditorRequested = () =>
								{
									TemplatesDrawer.DraftProvider = () => executionVm.BuildTemplateDraft();
									TemplatesDrawer.TemplateCreated = name => executionVm.SaveTemplatePanel.MarkSavedFromDrawer(name);
									_ = TemplatesDrawer.OpenForNewAsync();
								};
								executionVm.PropertyChanged += OnChildViewModelPropertyChanged;
								// Restarting from the panel goes through ResetWizard, including
								// its possible confirmation, rather than straight to
								// PerformResetWizard.
								executionVm.RestartWizardCommand = ResetWizardCommand;
								// The readiness run fills the pre-import validation and analysis
								// that the Start button waits for.
								_ = executionVm.RunPreImportValidationWhenReadyAsync();
							}
							if (CurrentStepViewModel == null)
							{
								_logger.LogError("Failed to load ImportExecutionViewModel - CurrentStepViewModel is null");
								StatusMessage = "Error loading Import Execution";
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Exception occurred while loading ImportExecutionViewModel");
							StatusMessage = "Error loading Import Execution";
						}

						break;
					default:
						_logger.LogWarning("Unknown Wizard step number: {Step}", step);
						break;
				}

				_logger.LogDebug("CurrentStepViewModel type: {Type}", CurrentStepViewModel?.GetType().Name ?? "null");
			}
			catch (Exception ex)
			{
				// Catches failures outside the per-step handlers, such as one thrown while
				// detaching or disposing the previous view model.
				_logger.LogError(ex, "Error loading step view model for step {Step}", step);
				StatusMessage = $"Error loading Wizard step {step}";
			}
		}

		/// <summary>
		/// Doubles as the step's commit. When the step is valid, its result is written into
		/// WizardData. UpdateNavigationState calls this, so every navigation refresh rewrites the
		/// current step's data, not only a click on Next. A step whose view model is not the
		/// expected type is always invalid, as is any exception.
		/// </summary>
		private bool ValidateCurrentStep()
		{
			try
			{
				switch (CurrentStep)
				{
					case 1:
						if (CurrentStepViewModel is SharePointListSelectionViewModel listVm)
						{
							if (listVm.SelectedList != null)
							{
								WizardData.SelectedSharePointList = listVm.SelectedList;
								WizardData.SelectedListName = listVm.SelectedList.DisplayName;
								return true;
							}
						}
						return false;
					case 2:
						if (CurrentStepViewModel is ColumnSelectionViewModel columnVm)
						{
							var selectedColumns = columnVm.GetSelectedColumns();
							if (selectedColumns.Count > 0)
							{
								WizardData.SelectedColumns = selectedColumns;
								return true;
							}
						}
						return false;

					case 3:
						if (CurrentStepViewModel is FileSelectionViewModel fileVm)
						{
							// While the file list is being prepared, the step counts as valid only
							// if WizardData already holds import paths, for example ones set by a
							// template.
							if (fileVm.IsPreparingFileList)
							{
								return WizardData.GetEffectiveImportFilePaths().Count > 0;
							}

							if (fileVm.HasSelectedFiles)
							{
								WizardData.ReplaceImportFilePaths(fileVm.GetOrderedFilePaths());
							}

							return fileVm.HasSelectedFiles;
						}
						return false;
					case 4:
						if (CurrentStepViewModel is ImportMappingViewModel mappingVm)
						{
							if (mappingVm.IsLoading)
							{
								return false;
							}

							if (mappingVm.HasValidMapping)
							{
								mappingVm.ApplyMappingsToWizard();
								return true;
							}
						}
						return false;
					case 5:
						if (CurrentStepViewModel is BusinessImportOptionsViewModel optionsVm)
						{
							// A null options object means the step is not yet configured; nothing
							// is stored.
							var importOptions = optionsVm.GetBusinessImportOptions();
							if (importOptions != null)
							{
								WizardData.BusinessImportOptions = importOptions;
								return true;
							}
						}
						return false;
					case 6:
						if (CurrentStepViewModel is ImportConfirmationViewModel confirmationVm)
						{
							return confirmationVm.IsConfirmed;
						}
						return false;
					case 7:
						if (CurrentStepViewModel is ImportExecutionViewModel executionVm)
						{
							// The import step counts as valid once the run has finished, whether
							// it succeeded or not; UpdateNavigationState tells the two apart.
							return executionVm.IsCompleted;
						}
						return false;
					default:
						return false;
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error validating step {Step}", CurrentStep);
				return false;
			}
		}

		/// <summary>
		/// Child view models may raise changes off the UI thread. Invoke is synchronous, so the
		/// raising thread blocks until navigation state has been updated on the dispatcher. With no
		/// Application, the update runs on the calling thread.
		/// </summary>
		private void OnChildViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			var disp = Application.Current?.Dispatcher;
			if (disp != null && !disp.CheckAccess())
			{
				disp.Invoke(() => ApplyChildViewModelPropertyChanged(e, sender));
				return;
			}

			ApplyChildViewModelPropertyChanged(e, sender);
		}

		private void ApplyChildViewModelPropertyChanged(PropertyChangedEventArgs e, object? sender)
		{
			// Matching is by property name only, so the same name raised by any child triggers a
			// refresh. For example, an IsLoading change from any child view model counts, not just
			// one from the mapping step.
			if (e.PropertyName == nameof(SharePointListSelectionViewModel.SelectedList) ||
				e.PropertyName == nameof(ColumnSelectionViewModel.HasSelectedColumns) ||
				e.PropertyName == nameof(FileSelectionViewModel.IsPreparingFileList) ||
				e.PropertyName == nameof(FileSelectionViewModel.HasSelectedFiles) ||
				e.PropertyName == nameof(ImportMappingViewModel.HasValidMapping) ||
				e.PropertyName == nameof(ImportMappingViewModel.IsLoading) ||
				e.PropertyName == nameof(BusinessImportOptionsViewModel.HasValidConfiguration) ||
				e.PropertyName == nameof(BusinessImportOptionsViewModel.InFileDuplicateHandling) ||
				e.PropertyName == nameof(ImportConfirmationViewModel.IsConfirmed) ||
				e.PropertyName == nameof(ImportExecutionViewModel.IsCompleted) ||
				e.PropertyName == nameof(ImportExecutionViewModel.IsBannerSuccess) ||
				e.PropertyName == nameof(ImportExecutionViewModel.Outcome) ||
				e.PropertyName == nameof(ImportExecutionViewModel.CanStartImport) ||
				e.PropertyName == nameof(ImportExecutionViewModel.IsExecuting))
			{
				UpdateNavigationState();
			}

			// Reset is disabled while an import is running and enabled again when IsExecuting
			// turns false. Outside its initial true value, CanResetWizard changes only here.
			if (e.PropertyName == nameof(ImportExecutionViewModel.IsExecuting) &&
				sender is ImportExecutionViewModel execVm)
			{
				CanResetWizard = !execVm.IsExecuting;
			}
		}

		/// <summary>
		/// Derives every button flag, the Next button text and the header markers from CurrentStep,
		/// ValidateCurrentStep and the execution view model. It must run after each step change or
		/// relevant child change, because nothing else updates these properties.
		/// </summary>
		private void UpdateNavigationState()
		{
			var executionVm = CurrentStepViewModel as ImportExecutionViewModel;
			var isExecuting = executionVm?.IsExecuting ?? false;

			// Going back is blocked while an import is running, which matches the header rule in
			// CanNavigateToStep.
			CanGoBack = CurrentStep > 1 && !isExecuting;
			IsOnLastStep = CurrentStep == TotalSteps;

			// Import complete only when success banner (not on failed last attempt)
			var isMigrationCompleted = CurrentStep == TotalSteps && executionVm?.IsCompleted == true && executionVm.ImportFailed != true;
			var isMigrationFailed = CurrentStep == TotalSteps && executionVm?.ImportFailed == true;

			// Calling ValidateCurrentStep here also commits the current step's data, as described
			// on that method.
			CanGoNext = ValidateCurrentStep();

			CanFinish = CurrentStep == TotalSteps && ValidateCurrentStep() && isMigrationCompleted;

			// Last-step button text: "Restart Wizard" after a success, "Retry Import" after a
			// failure, and "Finish" before or during the run.
			if (CurrentStep == TotalSteps)
			{
				if (isMigrationCompleted)
				{
					NextButtonText = "Restart Wizard";
				}
				else if (isMigrationFailed)
				{
					NextButtonText = "Retry Import";
				}
				else
				{
					NextButtonText = "Finish";
				}
			}
			else
			{
				NextButtonText = "Continue";
			}

			// Update step completion status based on current step and validation
			for (int i = 0; i < Steps.Count; i++)
			{
				var step = Steps[i];
				// Example: with CurrentStep 4, indices 0 to 2 are completed, index 3 is current,
				// and indices 4 to 6 are neither.
				step.IsCompleted = i < (CurrentStep - 1); // Steps before current are completed
				step.IsCurrent = i == (CurrentStep - 1);  // Current step
				
				// On the last step the header turns completed only after a successful import, and
				// stays current after a failure or while the run has not finished.
				if (i == Steps.Count - 1 && CurrentStep == TotalSteps)
				{
					// Last step - mark as completed if import is finished
					if (isMigrationCompleted)
					{
						step.IsCompleted = true;
						step.IsCurrent = false;
					}
					else if (isMigrationFailed)
					{
						// Import failed - show as current but not completed
						step.IsCompleted = false;
						step.IsCurrent = true;
					}
				}
			}

			// CanNavigateToStep depends on CurrentStep, MaxVisitedStep and IsExecuting, so the
			// header command is told to re-query it after each refresh.
			NavigateToStepCommand.NotifyCanExecuteChanged();
		}
	}
}
