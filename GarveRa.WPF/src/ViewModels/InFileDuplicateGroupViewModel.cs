/*
 * Represents one set of rows that share a business key, together with the user's resolution for
 * it: keep exactly one row, chosen by row key, or skip the whole group. The two change hooks keep
 * selecting a row and skipping mutually exclusive, and each re-announces IsResolved.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.ViewModels;

public partial class InFileDuplicateGroupViewModel : ObservableObject
{
    [ObservableProperty]
    private string _businessKey = string.Empty;

    [ObservableProperty]
    private string _businessKeyDisplay = string.Empty;

    /// <summary>
    /// Rows are matched by ordinal comparison. A key with no matching row leaves SelectedRow null
    /// and the summary at "None selected".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedRow))]
    [NotifyPropertyChangedFor(nameof(SelectedRowSummary))]
    private string? _selectedRowKey;

    [ObservableProperty]
    private bool _skipEntireGroup;

    /// <summary>
    /// Replacing the collection re-announces the selection, but adding or removing items inside it
    /// does not. IsResolved is not re-announced here either.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedRow))]
    [NotifyPropertyChangedFor(nameof(SelectedRowSummary))]
    private ObservableCollection<InFileDuplicateRowDisplayViewModel> _rows = [];

    /// <summary>Current choice among <see cref="Rows"/> (by <see cref="InFileDuplicateRowDisplayViewModel.RowKey"/>).</summary>
    public InFileDuplicateRowDisplayViewModel? SelectedRow =>
        !string.IsNullOrEmpty(SelectedRowKey)
            ? Rows.FirstOrDefault(r => string.Equals(r.RowKey, SelectedRowKey, StringComparison.Ordinal))
            : null;

    /// <summary>Short line when collapsed (or whenever resolution changes).</summary>
    public string SelectedRowSummary
    {
        get
        {
            var r = SelectedRow;
            return r is null
                ? "None selected"
                : $"{r.SourceFileLabel} · Sheet {r.InnerSheetName} · Row {r.ExcelRowNumber}";
        }
    }

    /// <summary>True when the user has explicitly chosen a resolution (keep one row or skip the group).</summary>
    public bool IsResolved =>
        SkipEntireGroup
        || (!string.IsNullOrEmpty(SelectedRowKey)
            && Rows.Any(r => string.Equals(r.RowKey, SelectedRowKey, StringComparison.Ordinal)));

    /// <summary>
    /// IsResolved has no backing field, so bindings only see it change through this call.
    /// </summary>
    public void NotifyResolutionChanged() => OnPropertyChanged(nameof(IsResolved));

    partial void OnSkipEntireGroupChanged(bool value)
    {
        // Skipping clears the selection, and the resulting key hook sees null and leaves the skip
        // flag alone. Unskipping with no selection picks the first row, so the group stays
        // resolved whenever rows exist.
        if (value)
            SelectedRowKey = null;
        else if (string.IsNullOrEmpty(SelectedRowKey) && Rows.Count > 0)
            SelectedRowKey = Rows[0].RowKey;

        NotifyResolutionChanged();
    }

    partial void OnSelectedRowKeyChanged(string? value)
    {
        // Choosing a row cancels a skip. The skip hook then finds a non-empty key and keeps it.
        if (!string.IsNullOrEmpty(value) && SkipEntireGroup)
            SkipEntireGroup = false;

        NotifyResolutionChanged();
    }
}
