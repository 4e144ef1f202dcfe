/*
 * Shared base of saved wizard templates: subclasses supply Kind, and each new instance gets a
 * fresh Id.
 */
namespace GarveRa.WPF.Models.Templates;

/// <summary>Common data of every saved wizard template.</summary>
public abstract class WizardTemplateMetadata
{
    public abstract WizardTemplateKind Kind { get; }

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public DateTime CreatedDate { get; set; }

    public DateTime LastModifiedDate { get; set; }
}
