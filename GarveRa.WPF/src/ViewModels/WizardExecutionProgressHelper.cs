namespace GarveRa.WPF.ViewModels;

/// <summary>
/// Rules the wizard managers share for discard prompts: once the last step has completed
/// successfully nothing is left unsaved and a reset needs no confirmation; before that, progress
/// is whatever the wizard's own selection check reports.
/// </summary>
public static class WizardExecutionProgressHelper
{
    /// <summary>True when the wizard sits on its last step and the run there completed successfully.</summary>
    public static bool ShouldSkipResetConfirmation(int currentStep, int totalSteps, bool? isCompleted, bool? isBannerSuccess) =>
        currentStep == totalSteps && isCompleted == true && isBannerSuccess == true;

    /// <summary>False after a successful last step; otherwise the answer of <paramref name="hasSelection"/>.</summary>
    public static bool HasUnsavedProgress(int currentStep, int totalSteps, bool? isCompleted, bool? isBannerSuccess, Func<bool> hasSelection) =>
        !ShouldSkipResetConfirmation(currentStep, totalSteps, isCompleted, isBannerSuccess) && hasSelection();
}
