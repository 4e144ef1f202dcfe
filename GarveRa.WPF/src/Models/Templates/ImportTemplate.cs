/*
 * Saved import settings: the target list, the picked columns, the source file paths, and column
 * mappings per file keyed by path ignoring case. BusinessImportOptions stays null unless set.
 */
namespace GarveRa.WPF.Models.Templates;

public sealed class ImportTemplate : WizardTemplateMetadata
{
    public override WizardTemplateKind Kind => WizardTemplateKind.Import;

    public SharePointListRef TargetList { get; set; } = new();

    public List<ColumnRef> SelectedColumns { get; set; } = new();

    public Dictionary<string, Dictionary<string, string>> ColumnMappingsByImportFilePath { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    public List<string> ImportFilePaths { get; set; } = new();

    public Telrenor.SharePointImport.Models.BusinessImportOptions? BusinessImportOptions { get; set; }
}
