/*
 * Provides the import-template drawer by adapting the generic drawer hooks to ImportTemplate,
 * casting each template it receives. It loads import templates, saves them through the shared
 * template service, and hands a chosen template to an injected apply callback. Card and detail
 * views check the target list against the cached SharePoint lists and each source path against the
 * disk, so they reflect the state at the moment they are built. Editing covers only the business
 * import options: CreateEditorAsync copies them into an ImportTemplateEditorViewModel and
 * ApplyEditor copies them back, creating an options object when the template has none.
 */
using System.IO;
using Telrenor.SharePointImport.Models;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using Microsoft.Extensions.Logging;

namespace GarveRa.WPF.ViewModels.Templates;

public sealed class ImportTemplatesDrawerViewModel : TemplatesDrawerViewModelBase
{
    private readonly IWizardTemplateService _service;
    private readonly ISharePointListsService _listsService;
    /// <summary>
    /// Applies a template to the import wizard; it is supplied by the owner.
    /// </summary>
    private readonly Func<ImportTemplate, Task> _apply;

    public ImportTemplatesDrawerViewModel(
        IWizardTemplateService service,
        ISharePointListsService listsService,
        ILogger<ImportTemplatesDrawerViewModel> logger,
        Func<ImportTemplate, Task> apply)
        : base(service, WizardTemplateKind.Import, logger, "Apply and go to import")
    {
        _service = service;
        _listsService = listsService;
        _apply = apply;
    }

    protected override async Task<IReadOnlyList<WizardTemplateMetadata>> LoadTemplatesAsync()
    {
        // The import templates are cast to the metadata base type and copied into a list for the
        // return type.
        var templates = await _service.LoadImportTemplatesAsync();
        return templates.Cast<WizardTemplateMetadata>().ToList();
    }

    /// <summary>
    /// The casts in these overrides throw InvalidCastException if any other template type is passed
    /// in.
    /// </summary>
    protected override Task SaveTemplateAsync(WizardTemplateMetadata template) =>
        _service.SaveAsync((ImportTemplate)template);

    protected override WizardTemplateMetadata CloneTemplate(WizardTemplateMetadata template) =>
        Clone((ImportTemplate)template);

    protected override Task ApplyToWizardAsync(WizardTemplateMetadata template) =>
        _apply((ImportTemplate)template);

    /// <summary>
    /// A list counts as available only when it resolves against the lists the service knows; a null
    /// result means missing.
    /// </summary>
    private bool ListIsAvailable(ImportTemplate t) =>
        WizardTemplateSnapshots.TryResolveSharePointList(_listsService, t.TargetList) is not null;

    /// <summary>
    /// Checks each path on every call, so three saved paths with one deleted give 1.
    /// </summary>
    private static int MissingFileCount(ImportTemplate t) =>
        t.ImportFilePaths.Count(p => !File.Exists(p));

    /// <summary>
    /// Two key columns such as Id and Email give "Id, Email"; missing options or an empty key list
    /// give a dash.
    /// </summary>
    private static string KeyText(ImportTemplate t) =>
        t.BusinessImportOptions?.BusinessKeyColumns is { Count: > 0 } keys
            ? string.Join(", ", keys)
            : "—";

    private static string YesNo(bool value) => value ? "Yes" : "No";

    protected override TemplateCard BuildCard(WizardTemplateMetadata template)
    {
        var t = (ImportTemplate)template;
        // The label is lowercased because it appears mid-sentence in the card detail.
        var policy = t.BusinessImportOptions is null
            ? "no options saved"
            : TemplateOptions.Label(t.BusinessImportOptions.DuplicatePolicy).ToLowerInvariant();
        // For example "Key: Id · <policy> · 2 file(s)", where the count includes paths that are
        // missing.
        var detail = $"Key: {KeyText(t)} · {policy} · {t.ImportFilePaths.Count} file(s)";
        return new TemplateCard(
            t.Id,
            t.Name,
            t.TargetList.ListDisplayName,
            detail,
            "Saved " + FormatSaved(t.LastModifiedDate),
            NeedsAttention: !ListIsAvailable(t) || MissingFileCount(t) > 0);
    }

    protected override TemplateDetail BuildDetail(WizardTemplateMetadata template)
    {
        var t = (ImportTemplate)template;
        var detail = new TemplateDetail();

        // Warnings are added before any section is added.
        if (!ListIsAvailable(t))
        {
            detail.Warnings.Add(
                $"The list \"{t.TargetList.ListDisplayName}\" was not found in your cached lists. Refresh your lists, then apply this template again.");
        }

        var missingFiles = MissingFileCount(t);
        if (missingFiles > 0)
        {
            detail.Warnings.Add(
                $"{missingFiles} source file(s) could not be found. You can pick other files after applying the template.");
        }

        detail.Sections.Add(new TemplateDetailSection("Overview")
            .Row("List", t.TargetList.ListDisplayName)
            .Row("Last saved", FormatSavedLong(t.LastModifiedDate)));

        var filesSection = new TemplateDetailSection("Source files");
        foreach (var path in t.ImportFilePaths)
        {
            // Only the file name is shown, with its status checked again on disk.
            filesSection.Row(Path.GetFileName(path), File.Exists(path) ? "Found" : "Missing");
        }

        // The mapping count is summed over all files, so two files with 4 and 3 mappings give 7.
        filesSection.Note = t.ImportFilePaths.Count == 0
            ? "No files were saved with this template."
            : $"{t.ColumnMappingsByImportFilePath.Values.Sum(m => m.Count)} column mapping(s) saved. Files and column mapping can only be changed in the Import wizard.";
        detail.Sections.Add(filesSection);

        var options = t.BusinessImportOptions;
        // Without options, only a placeholder section is added, and the matching, cleaning and
        // behavior sections are skipped.
        if (options is null)
        {
            detail.Sections.Add(new TemplateDetailSection("Options")
            {
                Note = "No import options were saved with this template."
            });
            return detail;
        }

        detail.Sections.Add(new TemplateDetailSection("Matching")
            .Row("Business key", KeyText(t))
            .Row("If a row already exists", TemplateOptions.Label(options.DuplicatePolicy))
            .Row("If the file has duplicates", TemplateOptions.Label(options.InFileDuplicateHandling))
            .Row("If a row has no key", TemplateOptions.Label(options.MissingKeyHandling)));

        var cleanSection = new TemplateDetailSection("Cleaning")
            .Row("Overwrite existing values", YesNo(options.ReplaceExistingValues));
        // This row is shown only when overwriting is on.
        if (options.ReplaceExistingValues)
        {
            cleanSection.Row("Only when new value isn't empty", YesNo(options.OnlyReplaceIfNotEmpty));
        }

        cleanSection
            .Row("Trim extra spaces", YesNo(options.TrimWhitespace))
            .Row("Text casing", TemplateOptions.Label(options.TextCasing));
        detail.Sections.Add(cleanSection);

        detail.Sections.Add(new TemplateDetailSection("Behavior")
            .Row("Allowed error rate", $"{options.MaxAllowedErrorRecordPercent:0.##}%"));

        return detail;
    }

    protected override Task<TemplateEditorViewModel?> CreateEditorAsync(WizardTemplateMetadata template)
    {
        // A template without options opens the editor with the defaults of a new options object
        // and is left unchanged by this call.
        var options = ((ImportTemplate)template).BusinessImportOptions ?? new BusinessImportOptions();
        return Task.FromResult<TemplateEditorViewModel?>(new ImportTemplateEditorViewModel
        {
            DuplicatePolicy = options.DuplicatePolicy,
            InFileDuplicateHandling = options.InFileDuplicateHandling,
            MissingKeyHandling = options.MissingKeyHandling,
            TextCasing = options.TextCasing,
            ReplaceExistingValues = options.ReplaceExistingValues,
            OnlyReplaceIfNotEmpty = options.OnlyReplaceIfNotEmpty,
            TrimWhitespace = options.TrimWhitespace,
            MaxErrorPercentText = options.MaxAllowedErrorRecordPercent.ToString("0.##",
                System.Globalization.CultureInfo.CurrentCulture)
        });
    }

    /// <summary>
    /// Writes every editor field onto the target's options object in place, changing the target
    /// itself.
    /// </summary>
    protected override void ApplyEditor(TemplateEditorViewModel editor, WizardTemplateMetadata target)
    {
        var e = (ImportTemplateEditorViewModel)editor;
        var options = ((ImportTemplate)target).BusinessImportOptions;
        if (options is null)
        {
            // A template saved without options gets an options object here, so the edits made in
            // the editor (opened with default values) are kept.
            options = ((ImportTemplate)target).BusinessImportOptions = new BusinessImportOptions();
        }

        options.DuplicatePolicy = e.DuplicatePolicy;
        options.InFileDuplicateHandling = e.InFileDuplicateHandling;
        options.MissingKeyHandling = e.MissingKeyHandling;
        options.TextCasing = e.TextCasing;
        options.ReplaceExistingValues = e.ReplaceExistingValues;
        options.OnlyReplaceIfNotEmpty = e.OnlyReplaceIfNotEmpty;
        options.TrimWhitespace = e.TrimWhitespace;
        options.MaxAllowedErrorRecordPercent = e.MaxErrorPercent;
    }
}
