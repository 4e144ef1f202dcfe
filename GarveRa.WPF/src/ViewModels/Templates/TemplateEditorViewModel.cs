using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>
/// Base for the per-kind template editors. Owns the Name field and the validation message;
/// derived ViewModels override Validate to check their own fields.
/// </summary>
public abstract partial class TemplateEditorViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _validationMessage = string.Empty;

    /// <summary>Checks the shared Name field; derived ViewModels override, call base first, then their own fields.</summary>
    public virtual bool Validate()
    {
        // A name of only spaces fails the check, the same as an empty one.
        if (string.IsNullOrWhiteSpace(Name))
        {
            ValidationMessage = "Enter a template name.";
            return false;
        }

        // A passing check clears any message left by an earlier failed attempt.
        ValidationMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Validate never assigns Name, so clearing the message here cannot re-trigger validation.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        // Any edit clears a stale message from the last failed Save attempt.
        if (!string.IsNullOrEmpty(ValidationMessage))
        {
            ValidationMessage = string.Empty;
        }
    }
}
