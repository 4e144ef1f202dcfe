/*
 * Code-behind for an export grid whose data columns are generated at runtime from the view model's
 * filterable fields. It keeps a reference to the current view model and moves its
 * FilterableColumnsReloaded subscription on every DataContext change. It rebuilds the columns then
 * and again on each reload. Left-button releases on a row, but not on a checkbox or button, toggle
 * the DeleteCandidateItem under the pointer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using GarveRa.WPF.Models.Delete;
using GarveRa.WPF.ViewModels.Export;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GarveRa.WPF.Views.Export;

public partial class ExportColumnsAndRowsView : UserControl
{
    /// <summary>
    /// Holds the currently subscribed ViewModel so the event handler can be removed when the
    /// ViewModel instance changes.
    /// </summary>
    private ExportColumnsAndRowsViewModel? _subscribedViewModel;

    public ExportColumnsAndRowsView()
    {
        InitializeComponent();
        // Hooked up in the constructor so the first DataContext assignment already triggers a
        // column build.
        DataContextChanged += OnDataContextChanged;
    }

    #region DataContext & dynamic columns

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing first stops a replaced view model from rebuilding this grid. This also
        // runs when the new DataContext is null or of another type, which leaves no subscription.
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.FilterableColumnsReloaded -= OnFilterableColumnsReloaded;
            _subscribedViewModel = null;
        }

        if (DataContext is ExportColumnsAndRowsViewModel vm)
        {
            _subscribedViewModel = vm;
            vm.FilterableColumnsReloaded += OnFilterableColumnsReloaded;
            RebuildDynamicColumns(vm);
        }
    }

    private void OnFilterableColumnsReloaded(object? sender, EventArgs e)
    {
        if (sender is ExportColumnsAndRowsViewModel vm)
        {
            RebuildDynamicColumns(vm);
        }
    }

    /// <summary>
    /// Removes the previously added data columns and adds one column per filterable SharePoint
    /// field. Dynamic columns are identified by the absence of a CellTemplate. The all-fields
    /// entry and fields without a name are skipped.
    /// </summary>
    private void RebuildDynamicColumns(ExportColumnsAndRowsViewModel vm)
    {
        // The loop runs backwards so RemoveAt does not shift indices not yet visited. Columns that
        // have a CellTemplate are kept.
        for (var i = itemsGrid.Columns.Count - 1; i >= 0; i--)
        {
            if (itemsGrid.Columns[i].CellTemplate is null)
            {
                itemsGrid.Columns.RemoveAt(i);
            }
        }

        foreach (var column in vm.FilterableColumns)
        {
            // The all-fields entry is matched by object identity, so only that exact instance is
            // skipped.
            if (ReferenceEquals(column, ExportColumnsAndRowsViewModel.AllFieldsColumn))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(column.Name))
            {
                continue;
            }

            itemsGrid.Columns.Add(CreateFieldColumn(column));
        }
    }

    private static GridViewDataColumn CreateFieldColumn(Telrenor.SharePointImport.Models.ColumnInfo column)
    {
        // The internal name is the fallback header, e.g. DisplayName "" with Name "Title" gives
        // the header "Title".
        var header = string.IsNullOrWhiteSpace(column.DisplayName) ? column.Name : column.DisplayName;

        // The path "[Title]" binds through the row item's indexer to row["Title"]. Star width
        // shares the leftover space equally among these columns, and no column goes below 120.
        return new GridViewDataColumn
        {
            Header = header,
            DataMemberBinding = new Binding($"[{column.Name}]") { Mode = BindingMode.OneWay },
            IsReadOnly = true,
            Width = new GridViewLength(1, GridViewLengthUnitType.Star),
            MinWidth = 120
        };
    }

    #endregion

    #region Row selection

    private void ItemsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject depObject)
        {
            return;
        }

        // Don't toggle the custom selection when the click goes to a checkbox
        // (the checkbox handles its own state) or to a button.
        if (FindAncestor<CheckBox>(depObject) is not null)
        {
            return;
        }

        if (FindAncestor<ButtonBase>(depObject) is not null)
        {
            return;
        }

        var row = FindAncestor<GridViewRow>(depObject);
        if (row?.DataContext is not DeleteCandidateItem item)
        {
            return;
        }

        // Only the item's flag changes; the grid's SelectedItem is not touched here.
        item.IsSelected = !item.IsSelected;
        e.Handled = true;
    }

    /// <summary>
    /// Returns the nearest T, starting with current itself, or null when none is found.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    #endregion
}
