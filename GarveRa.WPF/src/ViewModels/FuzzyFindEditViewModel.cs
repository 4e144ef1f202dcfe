/*
 * Runs an edit panel for one item found by fuzzy find. OpenAsync loads the list's column metadata
 * and the item's current field values from SharePoint, then builds one EditableFieldViewModel per
 * writable, visible, non-lookup column. UpdateAsync gathers the dirty fields into a patch, sends
 * it, refreshes the fuzzy-find cache and raises ItemUpdated. _activeResult and Fields are the
 * shared state: OpenAsync fills them, UpdateAsync reads them, and Close resets them. IsBusy,
 * HasError and IsDirty are computed, so they are re-announced by hand whenever their inputs
 * change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Import;
using GarveRa.WPF.Models.FuzzyFind;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.FuzzyFind;

namespace GarveRa.WPF.ViewModels;

public partial class FuzzyFindEditViewModel : ObservableObject
{

    private readonly ILogger<FuzzyFindEditViewModel> _logger;
    private readonly IImportService _importService;
    private readonly GarveRa.WPF.Services.IAuthenticationService _authenticationService;
    private readonly ISharePointColumnService _columnService;
    private readonly IFuzzyFindService _fuzzyFindService;

    /// <summary>
    /// Set by OpenAsync even if loading later fails, and cleared only by Close; UpdateAsync does
    /// nothing while it is null.
    /// </summary>
    private FuzzyFindResult? _activeResult;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _listDisplayName = string.Empty;

    [ObservableProperty]
    private string _itemId = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Has no backing field, so its change notification comes from OnErrorMessageChanged at the end
    /// of the class.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsBusy => IsLoading || IsSaving;

    /// <summary>
    /// Raised only after the patch has been sent successfully.
    /// </summary>
    public event EventHandler<FuzzyFindItemUpdatedEventArgs>? ItemUpdated;

    public ObservableCollection<EditableFieldViewModel> Fields { get; } = new();

    public FuzzyFindEditViewModel(
        ILogger<FuzzyFindEditViewModel> logger,
        IImportService importService,
        GarveRa.WPF.Services.IAuthenticationService authenticationService,
        ISharePointColumnService columnService,
        IFuzzyFindService fuzzyFindService)
    {
        _logger = logger;
        _importService = importService;
        _authenticationService = authenticationService;
        _columnService = columnService;
        _fuzzyFindService = fuzzyFindService;
    }

    /// <summary>
    /// Recomputed on every read by scanning Fields, and false when Fields is empty. Nothing tracks
    /// it automatically, so field callbacks, OpenAsync and Close raise its change notification
    /// explicitly.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            foreach (EditableFieldViewModel @field in Fields)
            {
                if (@field.IsEditable && @field.IsDirty)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// A null result or item returns without opening the panel. Otherwise the panel opens before
    /// loading starts so the loading state is visible. Failures are reported through ErrorMessage
    /// rather than thrown, and the panel stays open.
    /// </summary>
    public async Task OpenAsync(FuzzyFindResult result)
    {
        if (result?.Item == null)
        {
            return;
        }

        _activeResult = result;
        ListDisplayName = result.Item.ListDisplayName;
        ItemId = result.Item.ItemId;
        ErrorMessage = null;
        Fields.Clear();
        IsOpen = true;
        IsLoading = true;

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which is needed
            // because bound properties and the ObservableCollection are updated afterwards.
            string? accessToken = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(true);
            if (string.IsNullOrEmpty(accessToken))
            {
                ErrorMessage = "Not signed in.";
                return;
            }

            IReadOnlyDictionary<string, Telrenor.SharePointImport.Models.SharePointColumnMetadata> metadata =
                await _columnService
                    .GetSharePointColumnMetadataByFieldKeyAsync(
                        accessToken,
                        result.Item.SiteId,
                        result.Item.ListId)
                    .ConfigureAwait(true);

            IReadOnlyDictionary<string, object> itemFields;
            // This inner try gives item-load failures their own message. A metadata failure above
            // falls through to the outer catch instead.
            try
            {
                itemFields = await _importService
                    .GetListItemFieldsAsync(accessToken, result.Item.SiteId, result.Item.ListId, result.Item.ItemId)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Fuzzy-find edit: failed to load item {ItemId} in list {ListId}.",
                    result.Item.ItemId,
                    result.Item.ListId);
                ErrorMessage = "Could not load this item from SharePoint.";
                return;
            }

            // Columns are ordered by DisplayName and not by the label actually shown, so a column
            // with an empty display name sorts first even though it is labelled with its
            // InternalName.
            foreach (KeyValuePair<string, Telrenor.SharePointImport.Models.SharePointColumnMetadata> kvp in metadata
                         .OrderBy(k => k.Value.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                string fieldKey = kvp.Key;
                Telrenor.SharePointImport.Models.SharePointColumnMetadata meta = kvp.Value;

                if (meta.ReadOnly || meta.Hidden)
                {
                    continue;
                }

                // Lookup columns are left out of the editor entirely, even when they are writable.
                if (meta.ColumnType is Telrenor.SharePointImport.Models.SharePointColumnType.Lookup)
                {
                    continue;
                }

                object? rawValue;
                // Choice values are read under the column's InternalName first, falling back to
                // the field key when that entry is absent. Every other type is read by field key
                // only. A missing key leaves rawValue null.
                if (meta.ColumnType == Telrenor.SharePointImport.Models.SharePointColumnType.Choice &&
                    itemFields.TryGetValue(meta.InternalName, out object? internalKeyValue))
                {
                    rawValue = internalKeyValue;
                }
                else
                {
                    itemFields.TryGetValue(fieldKey, out rawValue);
                }

                // OnFieldDirtyChanged is passed in so that each edit re-raises IsDirty for the
                // panel.
                Fields.Add(EditableFieldViewModel.Create(
                    fieldKey,
                    string.IsNullOrWhiteSpace(meta.DisplayName) ? meta.InternalName : meta.DisplayName,
                    meta.ColumnType,
                    meta.Required,
                    meta.Validation.AllowedChoices,
                    meta.Validation.MaxLength,
                    rawValue,
                    OnFieldDirtyChanged));
            }

            // With no editable columns the panel stays open and shows this message instead of an
            // empty form.
            if (Fields.Count == 0)
            {
                ErrorMessage = "This list has no editable columns.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fuzzy-find edit: unexpected error while opening item {ItemId}.", result.Item.ItemId);
            ErrorMessage = "Could not open the item editor.";
        }
        finally
        {
            // Runs even after the early returns above, so the loading state always clears.
            IsLoading = false;
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    private void OnFieldDirtyChanged()
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Returns true once the panel is closed. Cases: already closed gives true; saving gives false;
    /// clean closes at once; dirty closes only if the user confirms the discard.
    /// </summary>
    public async Task<bool> RequestCloseAsync()
    {
        if (!IsOpen)
        {
            return true;
        }

        if (IsSaving)
        {
            return false;
        }

        if (!IsDirty)
        {
            Close();
            return true;
        }

        bool confirmed = await ConfirmationDialogFactory
            .ConfirmDiscardAsync(
                header: "Discard changes?",
                message: "You have unsaved changes. Discard them?",
                okText: "Discard",
                cancelText: "Keep changes")
            .ConfigureAwait(true);

        if (!confirmed)
        {
            return false;
        }

        Close();
        return true;
    }

    /// <summary>
    /// The close result is ignored, because a refused discard simply leaves the panel open.
    /// </summary>
    [RelayCommand]
    private async Task CancelAsync()
    {
        await RequestCloseAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Validation checks every dirty field rather than stopping at the first failure, so all
    /// invalid fields are highlighted together and nothing is sent while any one fails.
    /// </summary>
    [RelayCommand]
    private async Task UpdateAsync()
    {
        if (_activeResult == null || IsSaving)
        {
            return;
        }

        ErrorMessage = null;
        // Keys are case-insensitive, so two field keys differing only by case would share one
        // entry.
        Dictionary<string, object> patch = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> displayUpdates = new(StringComparer.OrdinalIgnoreCase);
        bool hasValidationError = false;

        foreach (EditableFieldViewModel field in Fields)
        {
            if (!field.IsEditable || !field.IsDirty)
            {
                continue;
            }

            if (!field.TryGetPatchValue(out object? value, out string? error))
            {
                field.ValidationError = error;
                hasValidationError = true;
                continue;
            }

            field.ValidationError = null;
            patch[field.Key] = value!;
            displayUpdates[field.Key] = field.GetDisplayValueAfterPatch();
        }

        if (hasValidationError)
        {
            ErrorMessage = "Fix the highlighted fields and try again.";
            return;
        }

        // When nothing editable changed, the panel closes without any network call.
        if (patch.Count == 0)
        {
            Close();
            return;
        }

        try
        {
            IsSaving = true;
            // Lets the UI process the IsSaving change before the token fetch and the patch begin.
            await Task.Yield();

            string? accessToken = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(true);
            if (string.IsNullOrEmpty(accessToken))
            {
                ErrorMessage = "Not signed in.";
                return;
            }

            // Copied into locals so the Task.Run lambda does not read _activeResult off the UI
            // thread.
            string siteId = _activeResult.Item.SiteId;
            string listId = _activeResult.Item.ListId;
            string itemId = _activeResult.Item.ItemId;

            // The update runs on a thread-pool thread; ConfigureAwait(true) brings the
            // continuation back to the UI thread for the cache, the event and Close.
            await Task.Run(() => _importService.UpdateListItemFieldsAsync(accessToken, siteId, listId, itemId, patch))
                .ConfigureAwait(true);

            // Applies the new display strings to the cached search item. The result may be null
            // and is passed on as it is.
            FuzzyFindItem? updatedCachedItem = _fuzzyFindService
                .UpdateCachedItemFields(_activeResult.Item.ListId, _activeResult.Item.ItemId, displayUpdates);

            ItemUpdated?.Invoke(this, new FuzzyFindItemUpdatedEventArgs(
                _activeResult.Item.ListId,
                _activeResult.Item.ItemId,
                displayUpdates,
                updatedCachedItem));

            Close();
        }
        catch (Exception ex)
        {
            // The panel stays open with its edits intact so the user can correct values and retry.
            _logger.LogError(ex, "Fuzzy-find edit: PATCH failed for item {ItemId}.", _activeResult.Item.ItemId);
            ErrorMessage = "Update failed. Check the values and try again.";
        }
        finally
        {
            // Also clears the saving state after the not-signed-in early return.
            IsSaving = false;
        }
    }

    /// <summary>
    /// Discards edits without prompting; callers check IsDirty first when that matters.
    /// </summary>
    private void Close()
    {
        IsOpen = false;
        Fields.Clear();
        _activeResult = null;
        ErrorMessage = null;
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// IsBusy depends on both IsLoading and IsSaving, so each of their change hooks re-announces
    /// it.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsBusy));

    partial void OnIsSavingChanged(bool value) => OnPropertyChanged(nameof(IsBusy));

    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));
}

/// <summary>
/// Carries the list and item ids, the new display strings keyed by field key, and the refreshed
/// cached item, which may be null.
/// </summary>
public sealed class FuzzyFindItemUpdatedEventArgs : EventArgs
{
    public FuzzyFindItemUpdatedEventArgs(
        string listId,
        string itemId,
        IReadOnlyDictionary<string, string> updatedDisplayValues,
        FuzzyFindItem? updatedCachedItem)
    {
        ListId = listId;
        ItemId = itemId;
        UpdatedDisplayValues = updatedDisplayValues;
        UpdatedCachedItem = updatedCachedItem;
    }

    public string ListId { get; }

    public string ItemId { get; }

    public IReadOnlyDictionary<string, string> UpdatedDisplayValues { get; }

    public FuzzyFindItem? UpdatedCachedItem { get; }
}
