/*
 * Keeps, for one list, its selectable columns and a derived collection of those marked as key
 * columns. Every column added to AvailableColumns has its IsSelected changes watched, and each
 * change adds or removes that column in SelectedKeyColumns and raises SelectionChanged. While
 * SuppressColumnChangePropagation is set, these per-column updates are skipped.
 * RebuildSelectedKeyColumns can then recreate SelectedKeyColumns from AvailableColumns in one
 * pass.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.ViewModels.Duplicates;

/// <summary>Per-list row in a key mapping grid.</summary>
public partial class DuplicateListKeyMappingRow : ObservableObject
{
    public SharePointListInfo ListInfo { get; }
    internal bool SuppressColumnChangePropagation { get; set; }

    /// <summary>Raised when the selection for this row changes.</summary>
    public event EventHandler? SelectionChanged;

    public DuplicateListKeyMappingRow(SharePointListInfo listInfo)
    {
        ListInfo = listInfo;
        // Hooking the collection here means columns added later through AddColumn get their
        // IsSelected changes tracked.
        AvailableColumns.CollectionChanged += OnAvailableColumnsChanged;
    }
    
    /// <summary>Adds a column to the available columns list.</summary>
    public void AddColumn(ColumnSelectionItem item) => AvailableColumns.Add(item);

    [ObservableProperty]
    private ObservableCollection<ColumnSelectionItem> _availableColumns = new();

    [ObservableProperty]
    private ObservableCollection<ColumnSelectionItem> _selectedKeyColumns = new();

    /// <summary>
    /// Replaces SelectedKeyColumns with a new collection in AvailableColumns order. For example,
    /// available A, B, C with C then A selected gives A, C, whereas the per-column handler would
    /// append them as C, A.
    /// </summary>
    internal void RebuildSelectedKeyColumns()
    {
        // Preserve the available (display) order when rebuilding.
        SelectedKeyColumns = new ObservableCollection<ColumnSelectionItem>(
            AvailableColumns.Where(c => c.IsSelected));
        // Raised once for the whole rebuild, while the per-column handler raises it once per
        // change.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Subscribes to added columns and unsubscribes from removed ones.</summary>
    private void OnAvailableColumnsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
        {
            foreach (ColumnSelectionItem item in e.NewItems)
            {
                item.PropertyChanged += OnColumnPropertyChanged;
            }
        }

        if (e.OldItems is not null)
        {
            foreach (ColumnSelectionItem item in e.OldItems)
            {
                item.PropertyChanged -= OnColumnPropertyChanged;
            }
        }
    }

    /// <summary>Updates <see cref="SelectedKeyColumns"/> when a single column's IsSelected changes.</summary>
    private void OnColumnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ColumnSelectionItem.IsSelected)
            || sender is not ColumnSelectionItem item)
        {
            return;
        }

        // Callers set this during bulk selection changes to skip per-item updates, then call
        // RebuildSelectedKeyColumns to resync.
        if (SuppressColumnChangePropagation)
        {
            return;
        }

        if (item.IsSelected)
        {
            // Guards against duplicates if IsSelected is reported as true again for a column
            // already in the collection.
            if (!SelectedKeyColumns.Contains(item))
            {
                SelectedKeyColumns.Add(item);
            }
        }
        else
        {
            // Remove does nothing when the column is not in the collection.
            SelectedKeyColumns.Remove(item);
        }

        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
