using CommunityToolkit.Mvvm.ComponentModel;
using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>
/// View-model for the Deduplication automation tile's manage-template panel. Exposes:
/// the comparison mode + normalization flags and the business key column read-only rows.
/// </summary>
public sealed partial class DeduplicationTemplateEditorViewModel : TemplateEditorViewModel
{
    /// <summary>
    /// Comparison mode plus the three flags define how two key values count as duplicates.
    /// </summary>
    [ObservableProperty]
    private DuplicateComparisonMode _comparisonMode;

    [ObservableProperty]
    private bool _trimWhitespace;

    [ObservableProperty]
    private bool _ignoreCase;

    /// <summary>
    /// IgnoreEmptyKeys decides whether rows whose business key is empty join duplicate matching.
    /// </summary>
    [ObservableProperty]
    private bool _ignoreEmptyKeys;

    /// <summary>The dropdown options for <see cref="ComparisonMode"/>.</summary>
    public System.Collections.Generic.IReadOnlyList<TemplateOption<DuplicateComparisonMode>> ComparisonModes { get; } =
        TemplateOptions.FromEnum<DuplicateComparisonMode>();

    /// <summary>Read-only rows describing the prompted business key column(s).</summary>
    public System.Collections.Generic.IReadOnlyList<TemplateDetailRow> BusinessKeys { get; init; } = System.Array.Empty<TemplateDetailRow>();
}
