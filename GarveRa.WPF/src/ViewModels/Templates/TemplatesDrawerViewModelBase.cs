/*
 * Runs a templates drawer that switches between a card list, a read-only detail view and an
 * editor, while subclasses supply the kind-specific loading, saving, card and detail building,
 * editing, cloning and applying. Three fields carry the state between commands: the template list
 * from the last reload, the template shown in detail or edit, and whether that template is an
 * unsaved draft. Opening the drawer, saving, duplicating and deleting all reload the list first
 * and then find the affected template again by Id, so the screen shows the stored copy rather than
 * the in-memory one. The commands move between modes through ShowList and ShowDetail, which keep
 * Title and Mode in step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Data;

namespace GarveRa.WPF.ViewModels.Templates
{
    /// <summary>
    /// Shared card/detail/edit state for a templates drawer. Concrete drawers
    /// supply the kind-specific load/edit/apply behavior while the
    /// three-mode drawer behavior stays in one place.
    /// </summary>
    public abstract partial class TemplatesDrawerViewModelBase : ObservableObject
    {
        /// <summary>
        /// Used only by Clone for a serialize-then-deserialize round trip: reading ignores
        /// property-name case, and null properties are left out when writing, so on read they keep
        /// whatever the target type's initializers give them.
        /// </summary>
        private static readonly JsonSerializerOptions CloneOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private readonly WizardTemplateKind _kind;
        private readonly ILogger _logger;
        private readonly IWizardTemplateService _service;
        private readonly ICollectionView _cardsView;
        /// <summary>
        /// Snapshot from the last ReloadAsync, ordered newest-modified first; Cards is built in
        /// this same order, and cards, names and saved copies are looked up here.
        /// </summary>
        private List<WizardTemplateMetadata> _templates = [];
        /// <summary>
        /// The template in detail or edit mode; for a new draft it is the object from
        /// DraftProvider, which is not in the template list.
        /// </summary>
        private WizardTemplateMetadata? _current;
        /// <summary>
        /// True from OpenForNewAsync until a save, Close or Back; while set, saving assigns a new
        /// Id and CreatedDate and always checks the name, and Back closes the whole drawer.
        /// </summary>
        private bool _isNew;

        protected TemplatesDrawerViewModelBase(
            IWizardTemplateService service,
            WizardTemplateKind kind,
            ILogger logger,
            string applyButtonText)
        {
            _service = service;
            _kind = kind;
            _logger = logger;
            ApplyButtonText = applyButtonText;
            // The filter is attached once to the default view of Cards, so every Refresh re-runs
            // FilterCard over the current cards.
            _cardsView = CollectionViewSource.GetDefaultView(Cards);
            _cardsView.Filter = FilterCard;
        }

        /// <summary>Cards shown in list mode, filtered by <see cref="SearchText"/>.</summary>
        public ObservableCollection<TemplateCard> Cards { get; } = [];
        public ICollectionView FilteredCards => _cardsView;

        public ObservableCollection<string> DetailWarnings { get; } = [];
        public ObservableCollection<TemplateDetailSection> DetailSections { get; } = [];

        [ObservableProperty]
        private bool _isOpen;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsListMode), nameof(IsDetailMode), nameof(IsEditMode), nameof(IsDetailOrEditMode))]
        private TemplateDrawerMode _mode;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string _title = "User templates";

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private TemplateEditorViewModel? _editor;

        /// <summary>"Save changes" for an existing template, "Save template" when saving a new one.</summary>
        [ObservableProperty]
        private string _saveButtonText = "Save changes";

        /// <summary>Hosting window uses this to toast the name of a template just saved as new.</summary>
        public Action<string>? TemplateCreated { get; set; }

        /// <summary>Hosting window supplies the unsaved wizard selection for save-as-new.</summary>
        public Func<WizardTemplateMetadata?>? DraftProvider { get; set; }

        public string ApplyButtonText { get; }

        public bool IsListMode => Mode == TemplateDrawerMode.List;
        public bool IsDetailMode => Mode == TemplateDrawerMode.Detail;
        public bool IsEditMode => Mode == TemplateDrawerMode.Edit;
        public bool IsDetailOrEditMode => Mode != TemplateDrawerMode.List;
        /// <summary>
        /// Cards changes do not raise these two properties on their own; ReloadAsync raises them by
        /// hand after rebuilding the list.
        /// </summary>
        public bool HasCards => Cards.Count > 0;
        public bool HasNoCards => Cards.Count == 0;

        protected abstract Task<IReadOnlyList<WizardTemplateMetadata>> LoadTemplatesAsync();
        protected abstract Task SaveTemplateAsync(WizardTemplateMetadata template);
        protected abstract TemplateCard BuildCard(WizardTemplateMetadata template);
        protected abstract TemplateDetail BuildDetail(WizardTemplateMetadata template);
        protected abstract Task<TemplateEditorViewModel> CreateEditorAsync(WizardTemplateMetadata template);
        protected abstract void ApplyEditor(TemplateEditorViewModel editor, WizardTemplateMetadata target);
        protected abstract Task ApplyToWizardAsync(WizardTemplateMetadata template);
        protected abstract WizardTemplateMetadata CloneTemplate(WizardTemplateMetadata template);
        /// <summary>
        /// Deep-copies anything the serializer can write and read back; members the serializer
        /// skips are not copied.
        /// </summary>
        protected static T Clone<T>(T source) where T : class
            => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source, CloneOptions), CloneOptions)!;

        /// <summary>Reloads the templates and shows the card grid, or the named template's detail when it exists.</summary>
        public async Task OpenAsync(string? selectTemplateName = null)
        {
            // Reloads before the name lookup so that a template saved elsewhere can be selected.
            await ReloadAsync();
            SearchText = string.Empty;
            StatusMessage = string.Empty;
            IsOpen = true;

            // The match is trimmed and case-insensitive and takes the first hit in newest-first
            // order; a blank or unknown name falls back to the card list.
            WizardTemplateMetadata? matching = string.IsNullOrWhiteSpace(selectTemplateName)
                ? null
                : _templates.FirstOrDefault(t => string.Equals(t.Name, selectTemplateName.Trim(), StringComparison.OrdinalIgnoreCase));

            if (matching is not null)
            {
                ShowDetail(matching);
            }
            else
            {
                ShowList();
            }
        }

        /// <summary>
        /// Opens the drawer straight into the editor with the wizard's current
        /// selection as a new, unsaved template. The user renames it, and nothing
        /// is written until Save template — cancelling leaves no trace. Ignored
        /// when there is no selection worth keeping.
        /// </summary>
        public async Task OpenForNewAsync()
        {
            WizardTemplateMetadata? draft = DraftProvider?.Invoke();
            // With no draft the call returns before reloading, so the drawer stays exactly as it
            // was.
            if (draft is null)
            {
                return;
            }

            await ReloadAsync();
            SearchText = string.Empty;
            StatusMessage = string.Empty;
            IsOpen = true;

            try
            {
                IsBusy = true;
                _isNew = true;
                // The draft becomes the current template so that SaveEditAsync has a base to clone
                // and fill from the editor.
                _current = draft;
                TemplateEditorViewModel editor = await CreateEditorAsync(draft);
                editor.Name = NextFreeName(draft.Name);
                Editor = editor;
                Title = "Save as template";
                SaveButtonText = "Save template";
                Mode = TemplateDrawerMode.Edit;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the new-template editor");
                _isNew = false;
                ShowList();
                // Set after ShowList, because the ShowList path leaves StatusMessage alone and the
                // message must outlive the mode change.
                StatusMessage = "Could not open the template editor.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Asks the service about each candidate in turn: if "Weekly" and "Weekly (2)" exist, the
        /// result is "Weekly (3)"; a blank base starts from "New template".
        /// </summary>
        private string NextFreeName(string baseName)
        {
            string root = string.IsNullOrWhiteSpace(baseName) ? "New template" : baseName;
            string candidate = root;
            int n = 2;
            while (_service.NameExists(candidate, _kind))
            {
                candidate = $"{root} ({n++})";
            }

            return candidate;
        }

        [RelayCommand]
        private void Close()
        {
            // An unsaved new template is discarded, never written to disk.
            _isNew = false;
            // Only the new-template path changes this text, so it is restored here for the next
            // time the drawer opens.
            SaveButtonText = "Save changes";

            IsOpen = false;
            Editor = null;
            _current = null;
            ShowList();
        }

        [RelayCommand]
        private void Back()
        {
            // A draft has no detail view to return to, so going back drops it by closing the
            // drawer.
            if (_isNew)
            {
                Close();
                return;
            }

            // Leaving the editor returns to the same template's details; the editor's changes are
            // discarded because nothing was written.
            if (Mode == TemplateDrawerMode.Edit && _current is not null)
            {
                Editor = null;
                ShowDetail(_current);
                return;
            }

            Editor = null;
            _current = null;
            ShowList();
        }

        [RelayCommand]
        private void SelectCard(TemplateCard? card)
        {
            if (card is null)
            {
                return;
            }

            // Cards are matched to templates by Id rather than name; a card with no matching
            // template is ignored.
            WizardTemplateMetadata? matching = _templates.FirstOrDefault(t => t.Id == card.Id);
            if (matching is not null)
            {
                ShowDetail(matching);
            }
        }

        [RelayCommand]
        private async Task EditAsync()
        {
            if (_current is null)
            {
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = string.Empty;
                // A failure leaves the drawer in detail mode with only a status message.
                TemplateEditorViewModel editor = await CreateEditorAsync(_current);
                editor.Name = _current.Name;
                Editor = editor;
                Title = "Edit template";
                Mode = TemplateDrawerMode.Edit;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the template editor");
                StatusMessage = "Could not open this template for editing.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Shares Back's rules, so cancelling a new draft closes the drawer.
        /// </summary>
        [RelayCommand]
        private void CancelEdit() => Back();

        [RelayCommand]
        private async Task SaveEditAsync()
        {
            if (_current is null || Editor is null)
            {
                return;
            }

            // A failed validation keeps the editor open with its own inline message and writes
            // nothing.
            if (!Editor.Validate())
            {
                return; // inline validation shown by the editor
            }

            string newName = Editor.Name.Trim();
            // Only a change beyond letter case counts as a rename: "weekly" to "Weekly" skips the
            // duplicate check, so a template never collides with its own name.
            bool renamed = !string.Equals(newName, _current.Name, StringComparison.OrdinalIgnoreCase);
            if ((_isNew || renamed) && _service.NameExists(newName, _kind))
            {
                Editor.ValidationMessage = "A template with this name already exists.";
                return;
            }

            try
            {
                IsBusy = true;
                // Edits go onto a clone, so _current is left unchanged if ApplyEditor or the save
                // throws.
                WizardTemplateMetadata updated = CloneTemplate(_current);
                updated.Name = newName;
                updated.LastModifiedDate = DateTime.UtcNow;
                if (_isNew)
                {
                    // A draft gets a fresh Id and creation time, while an edited template keeps
                    // its existing Id and CreatedDate.
                    updated.Id = Guid.NewGuid();
                    updated.CreatedDate = DateTime.UtcNow;
                }
                ApplyEditor(Editor, updated);

                await SaveTemplateAsync(updated);
                await ReloadAsync();

                // Captured before the flag is reset, because it chooses the status text and
                // whether TemplateCreated fires.
                bool createdNew = _isNew;
                _isNew = false;
                SaveButtonText = "Save changes";

                // Shows the stored version found by Id after the reload, and the in-memory copy
                // only if the reload did not return it.
                WizardTemplateMetadata saved = _templates.FirstOrDefault(t => t.Id == updated.Id) ?? updated;
                // StatusMessage is set after ShowDetail, because ShowDetail clears it.
                Editor = null;
                ShowDetail(saved);
                StatusMessage = createdNew ? "Template saved." : "Changes saved.";
                if (createdNew)
                {
                    TemplateCreated?.Invoke(saved.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not save template {Name}", newName);
                // On failure the error appears in the editor and _isNew stays set, so the user can
                // fix the problem and save again in the same mode.
                if (Editor is not null)
                {
                    Editor.ValidationMessage = "Could not save: " + ex.Message;
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task ApplyAsync()
        {
            if (_current is null)
            {
                return;
            }

            // Kept in a local because Close clears _current, and the drawer closes before the
            // wizard receives the template.
            WizardTemplateMetadata template = _current;
            Close();
            await ApplyToWizardAsync(template);
        }

        [RelayCommand]
        private async Task DuplicateAsync()
        {
            if (_current is null)
            {
                return;
            }

            try
            {
                IsBusy = true;
                WizardTemplateMetadata copy = CloneTemplate(_current);
                copy.Id = Guid.NewGuid();
                copy.Name = NextCopyName(_current.Name);
                copy.CreatedDate = DateTime.UtcNow;
                copy.LastModifiedDate = DateTime.UtcNow;
                // The copy is written at once, not left as a draft, so it already exists when the
                // editor opens.
                await SaveTemplateAsync(copy);

                await ReloadAsync();
                WizardTemplateMetadata saved = _templates.FirstOrDefault(t => t.Id == copy.Id) ?? copy;
                ShowDetail(saved);
                StatusMessage = $"Created '{copy.Name}'.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not duplicate template");
                StatusMessage = "Could not duplicate this template.";
                // Returning skips the automatic edit below; the finally block still clears IsBusy
                // first.
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // Open the copy straight away instead of making the user click Edit —
            // duplicating is always followed by editing it.
            if (EditCommand.CanExecute(null))
            {
                // EditAsync works on _current, which ShowDetail has just set to the saved copy.
                await EditAsync();
            }
        }

        [RelayCommand]
        private async Task DeleteAsync()
        {
            if (_current is null)
            {
                return;
            }

            WizardTemplateMetadata template = _current;
            bool confirmed = await ConfirmationDialogFactory.ConfirmDiscardAsync(
                "Delete template?",
                $"'{template.Name}' will be permanently deleted. This can't be undone.",
                "Delete",
                "Keep",
                320d);
            // Declining the dialog leaves the drawer and the template as they were.
            if (!confirmed)
            {
                return;
            }

            try
            {
                IsBusy = true;
                await _service.DeleteAsync(template.Id, _kind);
                await ReloadAsync();
                // Cleared after the reload so that the list view has no stale selection behind it.
                _current = null;
                ShowList();
                // Uses the local copy's name, because _current is already cleared.
                StatusMessage = $"Deleted '{template.Name}'.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not delete template {Id}", template.Id);
                StatusMessage = "Could not delete this template.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Items that are not cards are hidden; an empty or whitespace query shows every card, and
        /// otherwise a case-insensitive substring match on the name or list text is enough, so
        /// "week" matches "Weekly report".
        /// </summary>
        private bool FilterCard(object obj)
        {
            if (obj is not TemplateCard card)
            {
                return false;
            }

            string query = SearchText?.Trim() ?? string.Empty;
            return query.Length == 0
                || card.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || card.ListText.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-runs the filter on every change to SearchText.
        /// </summary>
        partial void OnSearchTextChanged(string value) => _cardsView.Refresh();

        private async Task ReloadAsync()
        {
            IReadOnlyList<WizardTemplateMetadata> templates = await LoadTemplatesAsync();
            // Sorting here also sets the card order, because the cards are rebuilt from this list.
            _templates = templates.OrderByDescending(t => t.LastModifiedDate).ToList();

            // Cards are rebuilt from scratch rather than compared, so every card reflects the
            // template as just loaded.
            Cards.Clear();
            foreach (WizardTemplateMetadata template in _templates)
            {
                Cards.Add(BuildCard(template));
            }

            OnPropertyChanged(nameof(HasCards));
            OnPropertyChanged(nameof(HasNoCards));
            _cardsView.Refresh();
        }

        private void ShowList()
        {
            // Leaves _current alone; callers that leave a template clear it themselves.
            Editor = null;
            Title = "User templates";
            Mode = TemplateDrawerMode.List;
        }

        private void ShowDetail(WizardTemplateMetadata template)
        {
            // Every path into detail mode goes through here, so _current always matches the
            // template whose sections are shown.
            _current = template;
            TemplateDetail detail = BuildDetail(template);

            DetailWarnings.Clear();
            foreach (string warning in detail.Warnings)
            {
                DetailWarnings.Add(warning);
            }

            DetailSections.Clear();
            foreach (TemplateDetailSection section in detail.Sections)
            {
                DetailSections.Add(section);
            }

            Title = template.Name;
            // Clearing the status here is why callers set their own message only after calling
            // ShowDetail.
            StatusMessage = string.Empty;
            Mode = TemplateDrawerMode.Detail;
        }

        /// <summary>
        /// The same probing as NextFreeName, with a "Copy of" prefix: if "Copy of Weekly" exists,
        /// the result is "Copy of Weekly (2)".
        /// </summary>
        private string NextCopyName(string original)
        {
            string baseName = $"Copy of {original}";
            string candidate = baseName;
            int n = 2;
            while (_service.NameExists(candidate, _kind))
            {
                candidate = $"{baseName} ({n++})";
            }

            return candidate;
        }

        /// <summary>
        /// Stored times are UTC and are shown in local time, with the month name and order taken
        /// from the current culture.
        /// </summary>
        protected static string FormatSaved(DateTime utc)
            => utc.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture);

        /// <summary>
        /// Like FormatSaved, with a 24-hour time added.
        /// </summary>
        protected static string FormatSavedLong(DateTime utc)
            => utc.ToLocalTime().ToString("MMM d, yyyy HH:mm", CultureInfo.CurrentCulture);
    }
}
