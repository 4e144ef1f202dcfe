/*
 * Saved export settings: one target list, the picked columns, a column filter stored as internal
 * name, display name and text (all empty by default), and the output format.
 */
using GarveRa.Services.Services.Export;

namespace GarveRa.WPF.Models.Templates;

public sealed class ExportTemplate : WizardTemplateMetadata
{
    public override WizardTemplateKind Kind => WizardTemplateKind.Export;

    public SharePointListRef TargetList { get; set; } = new();

    public List<ColumnRef> SelectedColumns { get; set; } = new();

    public string FilterColumnInternalName { get; set; } = string.Empty;

    public string FilterColumnDisplayName { get; set; } = string.Empty;

    public string FilterText { get; set; } = string.Empty;

    public ExportFormat Format { get; set; }
}
