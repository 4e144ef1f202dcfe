/*
 * Groups candidate items that share one business key, with the key in display and normalized
 * forms, and bindable choices of which item to keep and how to resolve the group.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.Models.Duplicates;

/// <summary>A set of SharePoint items that share the same business key.</summary>
public partial class DuplicateGroup : ObservableObject
{
    /// <summary>
    /// Each new group gets a fresh 32-hex-digit id without hyphens (format "N") unless a caller
    /// overwrites it.
    /// </summary>
    public string GroupId { get; set; } = Guid.NewGuid().ToString("N");

    public string BusinessKeyDisplay { get; set; } = string.Empty;

    public string BusinessKeyNormalized { get; set; } = string.Empty;

    public ObservableCollection<DuplicateCandidateItem> Items { get; set; } =
        new();

    [ObservableProperty]
    private DuplicateCandidateItem? _selectedItemToKeep;

    [ObservableProperty]
    private DuplicateResolutionAction _resolutionAction = DuplicateResolutionAction.KeepSelected;
}
