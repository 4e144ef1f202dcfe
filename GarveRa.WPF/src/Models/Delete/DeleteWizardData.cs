using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models.Delete;

/// <summary>
/// Represents the data model for the delete wizard.
/// </summary>
public sealed class DeleteWizardData : INotifyPropertyChanged
{
    /// <summary>
    /// All eleven state fields start at the same values Reset restores, so a fresh instance and a
    /// reset one look alike to bindings.
    /// </summary>
    private readonly ILogger<DeleteWizardData> _logger;
    private SharePointListInfo? _selectedList;
    private string _listSearchText = string.Empty;
    /// <summary>
    /// Collections default to empty arrays rather than null, so consumers can enumerate without
    /// null checks.
    /// </summary>
    private IReadOnlyList<ItemInfo> _loadedItems = Array.Empty<ItemInfo>();
    private IReadOnlyList<ColumnInfo> _loadedColumns = Array.Empty<ColumnInfo>();
    private string _loadedListKey = string.Empty;
    private string? _filterColumnInternalName;
    private string? _filterColumnDisplayName;
    private string _filterText = string.Empty;
    private IReadOnlyList<DeleteCandidateItem> _itemsToDelete = Array.Empty<DeleteCandidateItem>();
    private bool _deletionConfirmed;
    private string? _lastSnapshotPath;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteWizardData"/> class.
    /// </summary>
    /// <param name="logger">Logger used to record delete-wizard data mutation events.</param>
    public DeleteWizardData(ILogger<DeleteWizardData> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets or sets the selected SharePoint list.
    /// </summary>
    public SharePointListInfo? SelectedList
    {
        get => _selectedList;
        set => SetField(ref _selectedList, value);
    }

    /// <summary>
    /// Gets or sets the search text used to filter SharePoint lists.
    /// </summary>
    public string ListSearchText
    {
        get => _listSearchText;
        // Null is stored as an empty string, so ListSearchText never returns null even if a
        // binding pushes null.
        set => SetField(ref _listSearchText, value ?? string.Empty);
    }

    /// <summary>
    /// Gets the items loaded from the selected list.
    /// </summary>
    public IReadOnlyList<ItemInfo> LoadedItems
    {
        get => _loadedItems;
        // Assigning null stores an empty array; the list is replaced as a whole, so change notice
        // fires only on a new instance, not when items inside change.
        set => SetField(ref _loadedItems, value ?? Array.Empty<ItemInfo>());
    }

    /// <summary>
    /// Gets the columns from the selected list.
    /// </summary>
    public IReadOnlyList<ColumnInfo> LoadedColumns
    {
        get => _loadedColumns;
        set => SetField(ref _loadedColumns, value ?? Array.Empty<ColumnInfo>());
    }

    /// <summary>
    /// Stable key for the SharePoint list item set last loaded (site URL + root folder).
    /// </summary>
    public string LoadedListKey
    {
        get => _loadedListKey;
        set => SetField(ref _loadedListKey, value ?? string.Empty);
    }

    /// <summary>
    /// Gets or sets the internal name of the column used for filtering.
    /// </summary>
    public string? FilterColumnInternalName
    {
        get => _filterColumnInternalName;
        set => SetField(ref _filterColumnInternalName, value);
    }

    /// <summary>
    /// Gets or sets the display name of the column used for filtering.
    /// </summary>
    public string? FilterColumnDisplayName
    {
        get => _filterColumnDisplayName;
        set => SetField(ref _filterColumnDisplayName, value);
    }

    /// <summary>
    /// Gets or sets the filter text.
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set => SetField(ref _filterText, value ?? string.Empty);
    }

    /// <summary>
    /// Gets the items to be deleted.
    /// </summary>
    public IReadOnlyList<DeleteCandidateItem> ItemsToDelete
    {
        get => _itemsToDelete;
        // Null becomes an empty array, so an empty ItemsToDelete and a cleared one cannot be told
        // apart.
        set => SetField(ref _itemsToDelete, value ?? Array.Empty<DeleteCandidateItem>());
    }

    /// <summary>
    /// Gets or sets whether the user has confirmed deletion.
    /// </summary>
    public bool DeletionConfirmed
    {
        get => _deletionConfirmed;
        // Reset sets this back to false, so a confirmation never carries over into the next wizard
        // run.
        set => SetField(ref _deletionConfirmed, value);
    }

    /// <summary>
    /// Gets or sets the path to the last snapshot saved.
    /// </summary>
    public string? LastSnapshotPath
    {
        get => _lastSnapshotPath;
        set => SetField(ref _lastSnapshotPath, value);
    }

    /// <summary>
    /// Resets the delete wizard data.
    /// </summary>
    public void Reset()
    {
        // Each assignment below goes through its property setter, so bindings get one
        // PropertyChanged per value that actually changes, and none for values already at their
        // default.
        _logger.LogDebug("Delete wizard data reset");
        SelectedList = null;
        ListSearchText = string.Empty;
        LoadedItems = Array.Empty<ItemInfo>();
        LoadedColumns = Array.Empty<ColumnInfo>();
        LoadedListKey = string.Empty;
        FilterColumnInternalName = null;
        FilterColumnDisplayName = null;
        FilterText = string.Empty;
        ItemsToDelete = Array.Empty<DeleteCandidateItem>();
        DeletionConfirmed = false;
        LastSnapshotPath = null;
    }
    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;/// <summary>
    /// Raises the <see cref="PropertyChanged"/> event.
    /// </summary>
    /// <param name="propertyName">Name of the property that changed.</param>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Sets a field value and raises <see cref="PropertyChanged"/> when the value changes.
    /// </summary>
    /// <typeparam name="T">Type of the field and value.</typeparam>
    /// <param name="field">Storage field to update.</param>
    /// <param name="value">New value.</param>
    /// <param name="propertyName">Name of the property being set.</param>
    /// <returns><see langword="true"/> when the value changed; otherwise <see langword="false"/>.</returns>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses default equality, so reference types such as the item lists compare by reference;
        // assigning a new empty array still raises a notice unless it is the same instance.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // Raised after the field is written, so handlers reading the property see the new value.
        OnPropertyChanged(propertyName);
        return true;
    }
}
