/*
 * Backs a panel that offers to save the current wizard options as a template of one kind and then
 * shows the saved result. The Show command either hands off to an editor set by the owning page or
 * clears the inline name box and opens the panel. Each edit of Name checks for an existing
 * template of the same kind and clears any stale error. SaveAsync checks the entitlement callback
 * and the name, runs the injected save callback, and switches to the saved state, which
 * MarkSavedFromDrawer and ShowAlreadySaved can also set directly. Reset returns every field to its
 * default, including the offer flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services.Templates;

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// Reusable collapsible panel for offering to save a completed wizard configuration as a
/// reusable template.
/// </summary>
public partial class SaveTemplatePanelViewModel : ObservableObject
{
    /// <summary>
    /// Used only to check whether a typed name already exists, which drives the overwrite warning.
    /// </summary>
    private readonly IWizardTemplateService _wizardTemplateService;
    private readonly ILogger<SaveTemplatePanelViewModel> _logger;
    /// <summary>
    /// Scopes name lookups to one template kind and tags each log entry.
    /// </summary>
    private readonly WizardTemplateKind _kind;
    /// <summary>
    /// Does the actual save with the trimmed name; any exception it throws becomes the validation
    /// message.
    /// </summary>
    private readonly Func<string, Task> _saveCallback;
    /// <summary>
    /// Called on every read rather than cached, so a change in entitlement raises no property
    /// change by itself.
    /// </summary>
    private readonly Func<bool> _areUserTemplatesEnabled;
    /// <summary>
    /// Backing field, so that the setter can also raise CanViewTemplate, which is computed from it.
    /// </summary>
    private Action<string>? _viewTemplateRequested;

    public SaveTemplatePanelViewModel(
        IWizardTemplateService wizardTemplateService,
        ILogger<SaveTemplatePanelViewModel> logger,
        WizardTemplateKind kind,
        Func<string, Task> saveCallback,
        Func<bool> areUserTemplatesEnabled)
    {
        _wizardTemplateService = wizardTemplateService;
        _logger = logger;
        _kind = kind;
        _saveCallback = saveCallback;
        _areUserTemplatesEnabled = areUserTemplatesEnabled;
    }

    /// <summary>
    /// Set by the owning wizard page. Invoked with the saved template's name when
    /// the user clicks "View".
    /// </summary>
    public Action<string>? ViewTemplateRequested
    {
        get => _viewTemplateRequested;
        set
        {
            _viewTemplateRequested = value;
            OnPropertyChanged(nameof(CanViewTemplate));
        }
    }

    /// <summary>
    /// Set by the owning wizard page. When non-null, the panel's begin-save button opens this
    /// editor instead of inline-expanding a name box.
    /// </summary>
    public Action? OpenEditorRequested { get; set; }

    /// <summary>
    /// Puts the panel into the same state as a successful SaveAsync for a save done elsewhere: the
    /// offer row is hidden and the saved message is shown, with View targeting the given name.
    /// </summary>
    public void MarkSavedFromDrawer(string name)
    {
        SavedTemplateName = name;
        SavedMessage = $"Saved '{name}' as a template.";
        IsSaved = true;
        CanOffer = false;
        IsVisible = true;
    }

    public bool CanViewTemplate => _viewTemplateRequested != null;

    /// <summary>
    /// Re-evaluates the save offer row after the user's entitlement may have changed.
    /// </summary>
    public void RaiseOfferUiAfterLicenseMayHaveChanged() =>
        OnPropertyChanged(nameof(IsOfferButtonVisible));

    /// <summary>
    /// Whether the "Save as template" offer row should be shown: templates are enabled,
    /// an offer is pending and the panel itself is not open.
    /// </summary>
    public bool IsOfferButtonVisible => _areUserTemplatesEnabled() && CanOffer && !IsVisible;

    /// <summary>
    /// CanOffer is cleared too, so the offer row stays hidden until the owner sets CanOffer again.
    /// </summary>
    public void Reset()
    {
        Name = string.Empty;
        OverwriteWarningVisible = false;
        ValidationMessage = string.Empty;
        IsSaving = false;
        IsSaved = false;
        SavedMessage = string.Empty;
        SavedTemplateName = string.Empty;
        IsVisible = false;
        CanOffer = false;
    }

    /// <summary>
    /// Shows the saved state without saving anything, so View opens the existing template under
    /// templateName.
    /// </summary>
    public void ShowAlreadySaved(string templateName)
    {
        SavedTemplateName = templateName;
        SavedMessage = $"These options are already saved as '{templateName}'.";
        IsSaved = true;
        CanOffer = false;
        IsVisible = true;
    }

    /// <summary>
    /// IsVisible and CanOffer both notify IsOfferButtonVisible because that property reads them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOfferButtonVisible))]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOfferButtonVisible))]
    private bool _canOffer;

    [ObservableProperty]
    private bool _overwriteWarningVisible;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _validationMessage = string.Empty;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private bool _isSaved;

    [ObservableProperty]
    private string _savedMessage = string.Empty;

    [ObservableProperty]
    private string _savedTemplateName = string.Empty;

    partial void OnNameChanged(string value)
    {
        // Trimming means a name such as "  Q3 " is checked as "Q3"; whitespace alone skips the
        // lookup and hides the warning.
        var trimmed = value?.Trim() ?? string.Empty;
        OverwriteWarningVisible = !string.IsNullOrEmpty(trimmed) &&
                                  _wizardTemplateService.NameExists(trimmed, _kind);

        // Any earlier error is cleared as soon as the user edits the name.
        if (!string.IsNullOrEmpty(ValidationMessage))
        {
            ValidationMessage = string.Empty;
        }
    }

    [RelayCommand]
    private void Show()
    {
        // Does nothing when templates are not enabled, whereas SaveAsync shows a message in that
        // case.
        if (!_areUserTemplatesEnabled())
        {
            return;
        }

        // When an editor is set, it takes over and the inline fields are left unchanged.
        if (OpenEditorRequested is not null)
        {
            OpenEditorRequested.Invoke();
            return;
        }

        Name = string.Empty;
        OverwriteWarningVisible = false;
        ValidationMessage = string.Empty;
        IsSaving = false;
        IsSaved = false;
        SavedMessage = string.Empty;
        IsVisible = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Prevents a second save from starting while an earlier one is still awaiting the
        // callback.
        if (IsSaving)
        {
            return;
        }

        // Entitlement is checked again here because it may have changed after the panel opened.
        if (!_areUserTemplatesEnabled())
        {
            ValidationMessage = "Saving templates requires an active paid subscription.";
            _logger.LogDebug("Template save blocked: paid subscription required ({Kind})", _kind);
            return;
        }

        var trimmedName = Name?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(trimmedName))
        {
            ValidationMessage = "Enter a template name.";
            _logger.LogDebug("Template save validation failed: empty name ({Kind})", _kind);
            return;
        }

        try
        {
            IsSaving = true;
            ValidationMessage = string.Empty;
            _logger.LogDebug("Template save started: {Name} ({Kind})", trimmedName, _kind);

            // ConfigureAwait(true) resumes on the captured context, so the property updates below
            // run where the panel was bound.
            await _saveCallback(trimmedName).ConfigureAwait(true);

            SavedMessage = $"Saved '{trimmedName}' as a template.";
            SavedTemplateName = trimmedName;
            IsSaved = true;
            // IsVisible is left true, so the panel stays open and shows the saved message while
            // the offer row stays hidden.
            CanOffer = false;
            _logger.LogDebug("Template save succeeded: {Name} ({Kind})", trimmedName, _kind);
        }
        catch (Exception ex)
        {
            // The name is kept, so the user can correct it and try again.
            ValidationMessage = $"Could not save: {ex.Message}";
            _logger.LogDebug("Template save failed: {Name} ({Kind}): {Error}", trimmedName, _kind, ex.Message);
        }
        finally
        {
            // Runs after both success and failure, so a failed save never blocks the next one.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void ViewTemplate()
    {
        // Nothing is invoked until a name is recorded by a save or by one of the saved-state
        // methods.
        if (!string.IsNullOrEmpty(SavedTemplateName))
        {
            _viewTemplateRequested?.Invoke(SavedTemplateName);
        }
    }

    [RelayCommand]
    private void Dismiss()
    {
        // Hiding the panel brings back the offer row if CanOffer is still true and templates are
        // enabled.
        IsVisible = false;
    }
}
