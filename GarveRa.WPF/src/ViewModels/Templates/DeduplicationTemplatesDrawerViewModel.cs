/*
 * Adapts the shared templates drawer to deduplication templates. Each base hook (load, save,
 * clone, apply, card, detail, editor) downcasts the metadata to DeduplicationTemplate and forwards
 * it to the template service, the injected apply delegate, or local formatting helpers. Cards and
 * details flag a template whenever any of its saved lists cannot be resolved against the cached
 * SharePoint lists. The editor shows business keys as display rows and the four scan options as
 * editable values. ApplyEditor copies only those scan options back, so keys and saved keep/skip
 * choices are not changed through this drawer.
 */
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;

namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>Template management for the Duplicate tool.</summary>
public sealed class DeduplicationTemplatesDrawerViewModel : TemplatesDrawerViewModelBase
{
    private readonly IWizardTemplateService _service;
    private readonly ISharePointListsService _listsService;
    private readonly Func<DeduplicationTemplate, Task> _apply;

    public DeduplicationTemplatesDrawerViewModel(
        IWizardTemplateService service,
        ISharePointListsService listsService,
        ILogger<DeduplicationTemplatesDrawerViewModel> logger,
        Func<DeduplicationTemplate, Task> apply)
        : base(service, WizardTemplateKind.Deduplication, logger, "Apply and go to review")
    {
        _service = service;
        _listsService = listsService;
        _apply = apply;
    }

    /// <summary>
    /// The service returns deduplication-typed templates; Cast upcasts each one so the base class
    /// can hold them as plain metadata.
    /// </summary>
    protected override async Task<IReadOnlyList<WizardTemplateMetadata>> LoadTemplatesAsync()
        => (await _service.LoadDeduplicationTemplatesAsync()).Cast<WizardTemplateMetadata>().ToList();

    /// <summary>
    /// This and the following overrides cast to DeduplicationTemplate, so a template of any other
    /// type throws InvalidCastException here.
    /// </summary>
    protected override Task SaveTemplateAsync(WizardTemplateMetadata template)
        => _service.SaveAsync((DeduplicationTemplate)template);

    protected override WizardTemplateMetadata CloneTemplate(WizardTemplateMetadata template)
        => Clone((DeduplicationTemplate)template);

    protected override Task ApplyToWizardAsync(WizardTemplateMetadata template)
        => _apply((DeduplicationTemplate)template);

    /// <summary>
    /// True when every saved list resolves. A template with no lists also counts as available,
    /// because All returns true on an empty sequence.
    /// </summary>
    private bool AllListsAvailable(DeduplicationTemplate t)
        => t.SelectedLists.All(l => WizardTemplateSnapshots.TryResolveSharePointList(_listsService, l) is not null);

    private static string ListsText(DeduplicationTemplate t)
        => string.Join(", ", t.SelectedLists.Select(l => l.ListDisplayName));

    private static string KeyText(DeduplicationTemplate t)
    {
        // Flattens key columns across all lists, using the display name or the internal name when
        // it is blank, and drops duplicates ignoring case. For example, "Email" on one list and
        // "email" on another give just "Email".
        var keys = t.BusinessKeyColumnsByListId.Values
            .SelectMany(c => c)
            .Select(c => string.IsNullOrWhiteSpace(c.DisplayName) ? c.InternalName : c.DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A dash stands in when no list has any key columns.
        return keys.Count == 0 ? "—" : string.Join(", ", keys);
    }

    private static string YesNo(bool value) => value ? "Yes" : "No";

    protected override TemplateCard BuildCard(WizardTemplateMetadata template)
    {
        var t = (DeduplicationTemplate)template;
        // For example, three group resolutions read "3 saved choice(s)", and zero reads "no saved
        // choices".
        var choices = t.GroupResolutions.Count == 0 ? "no saved choices" : $"{t.GroupResolutions.Count} saved choice(s)";
        return new TemplateCard(
            t.Id,
            t.Name,
            ListsText(t),
            $"{t.SelectedLists.Count} list(s) · key: {KeyText(t)} · {choices}",
            $"Saved {FormatSaved(t.LastModifiedDate)}",
            NeedsAttention: !AllListsAvailable(t));
    }

    protected override TemplateDetail BuildDetail(WizardTemplateMetadata template)
    {
        var t = (DeduplicationTemplate)template;
        var detail = new TemplateDetail();
        if (!AllListsAvailable(t))
        {
            detail.Warnings.Add("One or more lists in this template were not found in your cached lists. Refresh your lists, then apply this template again.");
        }

        detail.Sections.Add(new TemplateDetailSection("Overview")
            .Row("Lists", ListsText(t))
            .Row("Last saved", FormatSavedLong(t.LastModifiedDate)));

        var keys = new TemplateDetailSection("Business key");
        foreach (var list in t.SelectedLists)
        {
            // Lists with no entry in the key map, or with an empty column list, get no row, so
            // this section can end up showing only its note.
            if (t.BusinessKeyColumnsByListId.TryGetValue(list.ListId, out var cols) && cols.Count > 0)
            {
                keys.Row(list.ListDisplayName, string.Join(", ", cols.Select(c => string.IsNullOrWhiteSpace(c.DisplayName) ? c.InternalName : c.DisplayName)));
            }
        }
        keys.Note = "The business key can only be changed in the Duplicate wizard.";
        detail.Sections.Add(keys);

        var o = t.ScanOptions;
        detail.Sections.Add(new TemplateDetailSection("Scan options")
            .Row("Compare", TemplateOptions.Label(o.ComparisonMode))
            .Row("Trim whitespace", YesNo(o.TrimWhitespace))
            .Row("Ignore case", YesNo(o.IgnoreCase))
            .Row("Ignore empty keys", YesNo(o.IgnoreEmptyKeys)));

        detail.Sections.Add(new TemplateDetailSection("Saved choices")
        {
            Note = t.GroupResolutions.Count == 0
                ? "No keep/skip choices were saved."
                : $"{t.GroupResolutions.Count} keep/skip choice(s) are re-applied after the scan. Change them in the Duplicate wizard.",
        });
        return detail;
    }

    protected override Task<TemplateEditorViewModel> CreateEditorAsync(WizardTemplateMetadata template)
    {
        var t = (DeduplicationTemplate)template;
        var o = t.ScanOptions;
        // Uses the same display-name fallback as the detail view; these rows are for display only
        // and are not written back by ApplyEditor.
        var businessKeys = new List<TemplateDetailRow>();
        foreach (var list in t.SelectedLists)
        {
            if (t.BusinessKeyColumnsByListId.TryGetValue(list.ListId, out var cols) && cols.Count > 0)
            {
                businessKeys.Add(new TemplateDetailRow(
                    list.ListDisplayName,
                    string.Join(", ", cols.Select(c => string.IsNullOrWhiteSpace(c.DisplayName) ? c.InternalName : c.DisplayName))));
            }
        }
        var editor = new DeduplicationTemplateEditorViewModel
        {
            BusinessKeys = businessKeys,
            ComparisonMode = o.ComparisonMode,
            TrimWhitespace = o.TrimWhitespace,
            IgnoreCase = o.IgnoreCase,
            IgnoreEmptyKeys = o.IgnoreEmptyKeys,
        };
        return Task.FromResult<TemplateEditorViewModel>(editor);
    }

    /// <summary>
    /// Mutates the target's ScanOptions in place; SelectedLists, BusinessKeyColumnsByListId and
    /// GroupResolutions are left as they were.
    /// </summary>
    protected override void ApplyEditor(TemplateEditorViewModel editor, WizardTemplateMetadata target)
    {
        var e = (DeduplicationTemplateEditorViewModel)editor;
        var o = ((DeduplicationTemplate)target).ScanOptions;
        o.ComparisonMode = e.ComparisonMode;
        o.TrimWhitespace = e.TrimWhitespace;
        o.IgnoreCase = e.IgnoreCase;
        o.IgnoreEmptyKeys = e.IgnoreEmptyKeys;
    }
}
