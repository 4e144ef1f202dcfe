/*
 * Supplies the export-specific parts of a templates drawer: loading and saving export templates
 * through the template service, building card and detail views, and opening and applying an
 * editor. Every override casts the base-typed template to ExportTemplate, so a template of another
 * type would raise InvalidCastException. A template is flagged when its target list can't be
 * resolved against the cached lists. The editor merges the template's saved columns with columns
 * fetched live from SharePoint using an access token. ApplyEditor writes the edited choices back
 * onto a target template, and applying a template hands it to the callback given at construction.
 */
using Microsoft.Extensions.Logging;
using GarveRa.Services.Services.Export;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;

namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>The Templates drawer tab for export templates.</summary>
public sealed class ExportTemplatesDrawerViewModel : TemplatesDrawerViewModelBase
{
    private readonly IWizardTemplateService _service;
    private readonly ISharePointListsService _listsService;
    private readonly IAuthenticationService _authenticationService;
    private readonly ISharePointColumnService _columnService;
    /// <summary>
    /// Callback that ApplyToWizardAsync awaits with the chosen template.
    /// </summary>
    private readonly Func<ExportTemplate, Task> _apply;
    private readonly ILogger<ExportTemplatesDrawerViewModel> _logger;

    public ExportTemplatesDrawerViewModel(
        IWizardTemplateService service,
        ISharePointListsService listsService,
        IAuthenticationService authenticationService,
        ISharePointColumnService columnService,
        ILogger<ExportTemplatesDrawerViewModel> logger,
        Func<ExportTemplate, Task> apply)
        : base(service, WizardTemplateKind.Export, logger, "Apply and go to export")
    {
        _service = service;
        _listsService = listsService;
        _authenticationService = authenticationService;
        _columnService = columnService;
        _logger = logger;
        _apply = apply;
    }

    /// <summary>
    /// Cast turns each ExportTemplate into the metadata base type, and ToList gives the base a
    /// fixed list rather than a lazy sequence.
    /// </summary>
    protected override async Task<IReadOnlyList<WizardTemplateMetadata>> LoadTemplatesAsync()
        => (await _service.LoadExportTemplatesAsync()).Cast<WizardTemplateMetadata>().ToList();

    protected override Task SaveTemplateAsync(WizardTemplateMetadata template)
        => _service.SaveAsync((ExportTemplate)template);

    protected override WizardTemplateMetadata CloneTemplate(WizardTemplateMetadata template)
        => Clone((ExportTemplate)template);

    protected override Task ApplyToWizardAsync(WizardTemplateMetadata template)
        => _apply((ExportTemplate)template);

    /// <summary>
    /// Card and detail both use this, so a list missing from the cache flags the card and adds a
    /// warning to the detail.
    /// </summary>
    private bool ListIsAvailable(ExportTemplate t)
        => WizardTemplateSnapshots.TryResolveSharePointList(_listsService, t.TargetList) is not null;

    /// <summary>
    /// Any format other than Csv gets the Excel label.
    /// </summary>
    private static string FormatLabel(ExportFormat format)
        => format == ExportFormat.Csv ? "CSV (.csv)" : "Excel (.xlsx)";

    /// <summary>
    /// For example, FilterText " abc " with a blank column name yields: Any column contains "abc".
    /// </summary>
    private static string FilterText(ExportTemplate t)
        => string.IsNullOrWhiteSpace(t.FilterText)
            ? "None, every row"
            : $"{(string.IsNullOrWhiteSpace(t.FilterColumnDisplayName) ? "Any column" : t.FilterColumnDisplayName)} contains \"{t.FilterText.Trim()}\"";

    protected override TemplateCard BuildCard(WizardTemplateMetadata template)
    {
        var t = (ExportTemplate)template;
        // The card shows only the trimmed filter text; the detail view also names the column.
        var filter = string.IsNullOrWhiteSpace(t.FilterText) ? "all rows" : $"filter: {t.FilterText.Trim()}";
        var subtitle = $"{t.SelectedColumns.Count} column(s) · {FormatLabel(t.Format)} · {filter}";
        return new TemplateCard(
            t.Id, t.Name, t.TargetList.ListDisplayName, subtitle, $"Saved {FormatSaved(t.LastModifiedDate)}",
            NeedsAttention: !ListIsAvailable(t));
    }

    protected override TemplateDetail BuildDetail(WizardTemplateMetadata template)
    {
        var t = (ExportTemplate)template;
        var detail = new TemplateDetail();
        if (!ListIsAvailable(t))
            detail.Warnings.Add($"The list \"{t.TargetList.ListDisplayName}\" was not found in your cached lists. Refresh your lists, then apply this template again.");

        detail.Sections.Add(new TemplateDetailSection("Overview")
            .Row("List", t.TargetList.ListDisplayName)
            .Row("Last saved", FormatSavedLong(t.LastModifiedDate)));

        // The count is one more than the selected columns because an ID chip is always added ahead
        // of them, so three selected columns show "Columns (4)".
        var columns = new TemplateDetailSection($"Columns ({t.SelectedColumns.Count + 1})");
        columns.Chips.Add("ID");
        // A blank display name falls back to the internal name.
        columns.Chips.AddRange(t.SelectedColumns.Select(c => string.IsNullOrWhiteSpace(c.DisplayName)
            ? c.InternalName
            : c.DisplayName));
        detail.Sections.Add(columns);

        detail.Sections.Add(new TemplateDetailSection("Rows").Row("Filter", FilterText(t)));
        detail.Sections.Add(new TemplateDetailSection("Output").Row("Format", FormatLabel(t.Format)));
        return detail;
    }

    protected override async Task<TemplateEditorViewModel> CreateEditorAsync(WizardTemplateMetadata template)
    {
        var t = (ExportTemplate)template;
        var editor = new ExportTemplateEditorViewModel
        {
            SelectedFormat = t.Format,
            FilterText = t.FilterText
        };

        // Stays null when there is no token or the fetch throws; null later triggers the
        // ColumnsNote.
        List<Telrenor.SharePointImport.Models.ColumnInfo>? current = null;
        try
        {
            // An empty token skips the fetch without an error, leaving current null.
            var token = await _authenticationService.GetAccessTokenAsync();
            if (!string.IsNullOrEmpty(token))
                current = await _columnService.GetListColumnsAsync(token, t.TargetList.SiteId, t.TargetList.ListId);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so the editor still opens with the saved columns
            // alone.
            _logger.LogWarning(ex, "Could not load columns for template {Name}", t.Name);
        }

        // Internal names the template selected, so the remaining list columns can skip them below.
        var savedNames = new HashSet<string>(t.SelectedColumns.Select(c => c.InternalName), StringComparer.OrdinalIgnoreCase);
        // Blank names are dropped, and names that repeat in any letter case keep only their first
        // column, so ToDictionary never meets a duplicate key.
        var byName = (current ?? new List<Telrenor.SharePointImport.Models.ColumnInfo>())
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Selected columns first (checked): the SharePoint ref when it still matches, else the saved snapshot.
        foreach (var saved in t.SelectedColumns)
        {
            // Matching is by internal name, ignoring case; a saved column no longer on the list
            // keeps its stored snapshot.
            var column = byName.TryGetValue(saved.InternalName, out var info)
                ? WizardTemplateSnapshots.ToColumnRef(info)
                : saved;
            editor.ColumnChoices.Add(new EditableColumn(column, isSelected: true));
        }

        // Every other list column (possibly empty, see above), unchecked, system columns moved to the bottom.
        foreach (var info in byName.Values
            .Where(c => !savedNames.Contains(c.Name))
            .OrderBy(c => c.IsSystemColumn)
            .ThenBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            editor.ColumnChoices.Add(new EditableColumn(WizardTemplateSnapshots.ToColumnRef(info), isSelected: false));
        }

        // The note appears only when the fetch failed or was skipped; a successful fetch that
        // returns no columns gives no note.
        if (current is null)
        {
            editor.ColumnsNote = "Couldn't load the list's other columns, so you can only remove columns for now. Check your connection and try again to add more.";
        }

        // "All fields" sits first as the default match target, then every distinct column currently shown.
        var allFields = new Models.Templates.ColumnRef { InternalName = string.Empty, DisplayName = "All fields" };
        // "All fields" has an empty internal name, which ApplyEditor treats as no specific column.
        editor.FilterColumns.Add(allFields);
        foreach (var choice in editor.ColumnChoices)
            editor.FilterColumns.Add(choice.Column);

        // The first column that currently looks like the template's saved filter target, falling back to "All fields".
        editor.SelectedFilterColumn = editor.FilterColumns.FirstOrDefault(c =>
            !string.IsNullOrEmpty(t.FilterColumnInternalName)
            && string.Equals(c.InternalName, t.FilterColumnInternalName, StringComparison.OrdinalIgnoreCase)) ?? allFields;

        return editor;
    }

    protected override void ApplyEditor(TemplateEditorViewModel editor, WizardTemplateMetadata target)
    {
        var e = (ExportTemplateEditorViewModel)editor;
        var t = (ExportTemplate)target;

        // Selected columns keep the order they have in ColumnChoices.
        t.SelectedColumns = e.ColumnChoices.Where(c => c.IsSelected).Select(c => c.Column).ToList();
        t.Format = e.SelectedFormat;

        // A null or whitespace filter clears all three filter fields, so no column stays stored
        // without filter text.
        var filter = e.FilterText?.Trim() ?? string.Empty;
        if (filter.Length == 0)
        {
            t.FilterText = string.Empty;
            t.FilterColumnInternalName = string.Empty;
            t.FilterColumnDisplayName = string.Empty;
        }
        else
        {
            t.FilterText = filter;
            var filterColumn = e.SelectedFilterColumn;
            // Choosing "All fields" stores empty internal and display names, which FilterText
            // later shows as "Any column".
            t.FilterColumnInternalName = filterColumn?.InternalName ?? string.Empty;
            t.FilterColumnDisplayName = string.IsNullOrEmpty(filterColumn?.InternalName) ? string.Empty : filterColumn.DisplayName;
        }
    }
}
