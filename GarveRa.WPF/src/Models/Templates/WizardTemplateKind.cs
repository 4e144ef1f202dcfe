/*
 * Names the three wizard kinds that a saved template can belong to.
 */
namespace GarveRa.WPF.Models.Templates;

public enum WizardTemplateKind
{
    Import,
    Deduplication,
    Export
}
