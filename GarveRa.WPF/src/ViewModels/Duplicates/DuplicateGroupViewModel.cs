/*
 * Wraps a duplicate group for display. On construction it finds which field keys hold differing
 * values across the group's items, and gives each item a text summarizing just those fields. The
 * kept-item selection runs both ways: setting the observable property writes it back to the group
 * model, while SyncFromGroup pulls the model's value in without writing it back. A separate option
 * type carries observable selection and badge flags for one comparison mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.ViewModels.Duplicates;

public sealed partial class DuplicateGroupViewModel : ObservableObject
{
    /// <summary>
    /// Set only while SyncFromGroup runs, so reading the model's selection back in does not write
    /// it to the model again.
    /// </summary>
    private bool _suppressModelSync;

    public DuplicateGroupViewModel(DuplicateGroup group)
    {
        Group = group;
        var differingKeys = ComputeDifferingFieldKeys(group);
        AllFieldsIdentical = differingKeys.Count == 0;
        Items = group.Items
            .Select(item => new DuplicateItemViewModel(item, differingKeys))
            .ToList();
        // Assigns the backing field directly, so no change notification and no model write happen
        // during construction.
        _selectedItemToKeep = group.SelectedItemToKeep;
    }

    public DuplicateGroup Group { get; }

    public string BusinessKeyDisplay => Group.BusinessKeyDisplay;

    public int ItemCount => Group.Items.Count;

    /// <summary>True when no field key differs across group members.</summary>
    public bool AllFieldsIdentical { get; }

    public IReadOnlyList<DuplicateItemViewModel> Items { get; }

    public string SelectedItemSummary =>
        SelectedItemToKeep is { } item
            ? $"{item.ListName} · Id {item.ItemId}"
            : "None selected";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedItemSummary))]
    private DuplicateCandidateItem? _selectedItemToKeep;

    public void SyncFromGroup()
    {
        _suppressModelSync = true;
        try
        {
            SelectedItemToKeep = Group.SelectedItemToKeep;
        }
        finally
        {
            _suppressModelSync = false;
        }
    }

    partial void OnSelectedItemToKeepChanged(DuplicateCandidateItem? value)
    {
        // A null selection is never pushed to the model, so clearing the selection in the view
        // leaves the group's kept item unchanged.
        if (_suppressModelSync || value is null)
        {
            return;
        }

        Group.SelectedItemToKeep = value;
    }

    private static IReadOnlyList<string> ComputeDifferingFieldKeys(DuplicateGroup group)
    {
        // With fewer than two items nothing can differ, so AllFieldsIdentical becomes true.
        if (group.Items.Count < 2)
        {
            return Array.Empty<string>();
        }

        // Keys from all items are merged case-insensitively, so "Title" and "title" count once.
        var allKeys = group.Items.SelectMany(i => i.FieldValues.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var differing = new List<string>();
        foreach (var key in allKeys)
        {
            // A key missing from an item counts as null. For example, ["A", null] makes the key
            // differ.
            var values = group.Items.Select(i => i.FieldValues.TryGetValue(key, out var v) ? v : null).ToList();
            var first = values[0];
            if (values.Any(v => !AreValuesEqual(first, v)))
            {
                differing.Add(key);
            }
        }

        return differing;
    }

    private static bool AreValuesEqual(object? a, object? b)
    {
        if (a is null && b is null)
        {
            return true;
        }

        if (a is null || b is null)
        {
            return false;
        }

        // Compares the string forms ordinally, so 1 and "1" are equal while "a" and "A" are not.
        return string.Equals(a.ToString(), b.ToString(), StringComparison.Ordinal);
    }
}

public sealed class DuplicateItemViewModel
{
    public DuplicateItemViewModel(DuplicateCandidateItem item, IReadOnlyList<string> differingFieldKeys)
    {
        Item = item;
        if (differingFieldKeys.Count == 0)
        {
            DifferingFieldsText = string.Empty;
        }
        else
        {
            DifferingFieldsText = string.Join(
                " · ",
                differingFieldKeys.Select(k =>
                {
                    var v = item.FieldValues.TryGetValue(k, out var val) ? val?.ToString() : null;
                    // Missing, null or empty values show as a dash, e.g. "Title: —", joined with "
                    // · ".
                    return string.IsNullOrEmpty(v) ? $"{k}: —" : $"{k}: {v}";
                }));
        }
    }

    public DuplicateCandidateItem Item { get; }

    public string ListName => Item.ListName;

    public string ItemId => Item.ItemId;

    public DateTime? ModifiedDateTime => Item.ModifiedDateTime;

    /// <summary>Human-readable summary of field values that differ across the group.</summary>
    public string DifferingFieldsText { get; }
}

public sealed partial class DuplicateComparisonModeOption : ObservableObject
{
    public DuplicateComparisonModeOption(DuplicateComparisonMode mode, bool isPaidFeature)
    {
        Mode = mode;
        IsPaidFeature = isPaidFeature;
    }

    public DuplicateComparisonMode Mode { get; }

    public bool IsPaidFeature { get; }

    [ObservableProperty]
    private bool _isSelectable = true;

    [ObservableProperty]
    private bool _showPaidBadge;

    [ObservableProperty]
    private bool _isSelected;
}
