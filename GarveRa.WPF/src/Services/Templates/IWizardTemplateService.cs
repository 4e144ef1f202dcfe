/*
 * Loads, saves and deletes import, deduplication and export wizard templates, with one overload
 * per template type.
 */
using GarveRa.WPF.Models.Templates;

namespace GarveRa.WPF.Services.Templates;

public interface IWizardTemplateService
{
    Task<IReadOnlyList<ImportTemplate>> LoadImportTemplatesAsync();
    Task<IReadOnlyList<DeduplicationTemplate>> LoadDeduplicationTemplatesAsync();
    Task<IReadOnlyList<ExportTemplate>> LoadExportTemplatesAsync();
    Task SaveAsync(ImportTemplate template);
    Task SaveAsync(DeduplicationTemplate template);
    Task SaveAsync(ExportTemplate template);
    /// <summary>
    /// Deletion and name checks pick the template kind through WizardTemplateKind instead of
    /// through overloads.
    /// </summary>
    Task DeleteAsync(Guid id, WizardTemplateKind kind);
    bool NameExists(string name, WizardTemplateKind kind);
}
