/*
 * Observable state of one wizard step. The toolkit generates a notifying public property for each
 * private field, such as Number from _number, for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.Models;

/// <summary>
/// Information about a wizard step.
/// </summary>
public partial class WizardStepInfo : ObservableObject
{
    [ObservableProperty]
    private int _number;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _icon = string.Empty;

    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private bool _isLast;
}
