namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>
/// One card in the Templates list. Pre-formatted strings keep the XAML a plain binding target.
/// </summary>
public sealed record TemplateCard(
    Guid Id,
    string Name,
    string ListText,
    string Summary,
    string SavedText,
    bool NeedsAttention);
