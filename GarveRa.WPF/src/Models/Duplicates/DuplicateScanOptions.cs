/*
 * Holds the settings for one duplicate scan as observable properties. The two boolean views are
 * derived from the comparison mode, and Clone yields a separate copy.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.Models.Duplicates;

/// <summary>Comparison options for a duplicate scan run.</summary>
public partial class DuplicateScanOptions : ObservableObject
{
    public bool CompareWithinLists => ComparisonMode == DuplicateComparisonMode.WithinEachList;

    public bool CompareAcrossLists => ComparisonMode == DuplicateComparisonMode.AcrossSelectedLists;

    /// <summary>
    /// A mode change also raises change notifications for CompareWithinLists and
    /// CompareAcrossLists, because those computed properties have no setters to raise their own.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CompareWithinLists), nameof(CompareAcrossLists))]
    private DuplicateComparisonMode _comparisonMode;

    [ObservableProperty]
    private bool _trimWhitespace = true;

    [ObservableProperty]
    private bool _ignoreCase = true;

    [ObservableProperty]
    private bool _ignoreEmptyKeys = true;

    /// <summary>
    /// Copies the four settings into a new instance, so later edits to either object leave the
    /// other unchanged.
    /// </summary>
    public DuplicateScanOptions Clone() =>
        new()
        {
            ComparisonMode = ComparisonMode,
            TrimWhitespace = TrimWhitespace,
            IgnoreCase = IgnoreCase,
            IgnoreEmptyKeys = IgnoreEmptyKeys
        };
}
