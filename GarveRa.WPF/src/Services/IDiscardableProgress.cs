namespace GarveRa.WPF.Services;

/// <summary>
/// Optional companion to <see cref="IViewModelCleanup"/>. When implemented by a
/// view model, the host window's close handler surfaces a Keep/Discard prompt
/// whenever the view model is reporting <see cref="HasUnsavedProgress"/> = true.
/// Discard wins over Cancel — closing is destructive, so the dialog defaults to
/// the discard action.
/// </summary>
public interface IDiscardableProgress
{
    /// <summary>
    /// When true, the host window close handler asks Keep or Discard before closing.
    /// </summary>
    bool HasUnsavedProgress { get; }
    /// <summary>
    /// Called when the user picks Discard, before the window closes.
    /// </summary>
    void DiscardProgress();
}
