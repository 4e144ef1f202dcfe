/*
 * Keeps the selections made across the Export-to-File wizard steps in one object that raises
 * PropertyChanged whenever a value actually changes. Every setter goes through SetField, which
 * compares old and new values with the default equality comparer and notifies only on a
 * difference. String and list setters turn null into empty values, so readers of those properties
 * never see null. Reset returns every field to its starting value through the same setters, so
 * bound views are told about each value it clears.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Microsoft.Extensions.Logging;

using Telrenor.SharePointImport.Models;

using GarveRa.Services.Services.Export;

namespace GarveRa.WPF.Models.Export;

/// <summary>
/// Holds the per-session selection state for the Export-to-File wizard. Lifetime matches
/// <see cref="GarveRa.WPF.ViewModels.ExportWizardViewModel"/> (Transient).
/// Each step's <see cref="Services.Wpf.Export.IExportWizardStepHandler.CanAdvance"/> reads from
/// this object to compute its NextCommand gating.
/// </summary>
public sealed class ExportWizardData : INotifyPropertyChanged
{
    /// <summary>
    /// Used only by Reset, to write a debug line.
    /// </summary>
    private readonly ILogger<ExportWizardData> _logger;

    private SharePointListInfo? _selectedList;
    private string _listSearchText = string.Empty;
    private IReadOnlyList<ItemInfo> _loadedItems = Array.Empty<ItemInfo>();
    private IReadOnlyList<ColumnInfo> _loadedColumns = Array.Empty<ColumnInfo>();
    private string _loadedListKey = string.Empty;
    private string? _filterColumnInternalName;
    private string? _filterColumnDisplayName;
    private string _filterText = string.Empty;
    private IReadOnlySet<string>? _selectedItemIds;
    /// <summary>
    /// Not derived from SelectedItemIds by this class; callers must set both to keep them
    /// consistent.
    /// </summary>
    private int _selectedRowCount;
    private IReadOnlyList<string>? _selectedColumnNames;
    private ExportFormat _format;
    private string _outputPath = string.Empty;
    private bool _applyFilterSelectionOnLoad;

    public ExportWizardData(ILogger<ExportWizardData> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// When set (e.g. when the wizard is opened from the main ribbon), the row-selection step applies
    /// the user's saved filter semantics/selection instead of selecting every loaded item.
    /// The flag is consumed once during the next <see cref="Export.ExportRowSelectionStepHandler"/> load.
    /// </summary>
    public bool ApplyFilterSelectionOnLoad
    {
        get => _applyFilterSelectionOnLoad;
        set => SetField(ref _applyFilterSelectionOnLoad, value);
    }

    public SharePointListInfo? SelectedList
    {
        get => _selectedList;
        set => SetField(ref _selectedList, value);
    }

    public string ListSearchText
    {
        get => _listSearchText;
        // Null is stored as an empty string, so assigning null while the text is already empty
        // raises no notification.
        set => SetField(ref _listSearchText, value ?? string.Empty);
    }

    public IReadOnlyList<ItemInfo> LoadedItems
    {
        get => _loadedItems;
        // Null becomes an empty array. A different list instance with the same items still
        // notifies, because lists compare by reference.
        set => SetField(ref _loadedItems, value ?? Array.Empty<ItemInfo>());
    }

    public IReadOnlyList<ColumnInfo> LoadedColumns
    {
        get => _loadedColumns;
        set => SetField(ref _loadedColumns, value ?? Array.Empty<ColumnInfo>());
    }

    public string LoadedListKey
    {
        get => _loadedListKey;
        set => SetField(ref _loadedListKey, value ?? string.Empty);
    }

    public string? FilterColumnInternalName
    {
        get => _filterColumnInternalName;
        set => SetField(ref _filterColumnInternalName, value);
    }

    public string? FilterColumnDisplayName
    {
        get => _filterColumnDisplayName;
        set => SetField(ref _filterColumnDisplayName, value);
    }

    public string FilterText
    {
        get => _filterText;
        set => SetField(ref _filterText, value ?? string.Empty);
    }

    public IReadOnlySet<string>? SelectedItemIds
    {
        get => _selectedItemIds;
        set => SetField(ref _selectedItemIds, value);
    }

    public int SelectedRowCount
    {
        get => _selectedRowCount;
        set => SetField(ref _selectedRowCount, value);
    }

    public IReadOnlyList<string>? SelectedColumnNames
    {
        get => _selectedColumnNames;
        set => SetField(ref _selectedColumnNames, value);
    }

    public ExportFormat Format
    {
        get => _format;
        set => SetField(ref _format, value);
    }

    public string OutputPath
    {
        get => _outputPath;
        set => SetField(ref _outputPath, value ?? string.Empty);
    }

    public void Reset()
    {
        _logger.LogDebug("Export wizard data reset");
        // Each assignment notifies only if that property was not already at its reset value.
        SelectedList = null;
        ListSearchText = string.Empty;
        LoadedItems = Array.Empty<ItemInfo>();
        LoadedColumns = Array.Empty<ColumnInfo>();
        LoadedListKey = string.Empty;
        FilterColumnInternalName = null;
        FilterColumnDisplayName = null;
        FilterText = string.Empty;
        SelectedItemIds = null;
        SelectedRowCount = 0;
        SelectedColumnNames = null;
        // Returns the format to the enum's zero value.
        Format = default;
        OutputPath = string.Empty;
        ApplyFilterSelectionOnLoad = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Does nothing when no handler is attached; the property name comes from the calling
        // member via CallerMemberName.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns whether the field changed. For example, setting SelectedRowCount from 3 to 3 returns
    /// false and raises nothing, while 3 to 4 stores 4 and raises PropertyChanged for
    /// "SelectedRowCount".
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // The field is stored before notifying, so handlers that read the property see the new
        // value.
        OnPropertyChanged(propertyName);
        return true;
    }
}
