namespace GarveRa.WPF.ViewModels;

/// <summary>
/// A simple display item for the impact list (no callback).
/// </summary>
public class ConfirmationImpactItem
{
    /// <summary>
    /// Defaults to empty so bound views never receive a null text.
    /// </summary>
    public string Text { get; set; } = string.Empty;
    public bool IsWarning { get; set; }
}
