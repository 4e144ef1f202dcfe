/*
 * Wraps a SharePoint ColumnInfo so it can be shown as a tickable row, with read-only pass-through
 * properties and a settable Excel header match. Only IsSelected raises PropertyChanged. The
 * pass-through properties read SharePointColumn each time, but replacing SharePointColumn or
 * setting ExcelHeaderMatch raises no notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models;

/// <summary>
/// Represents a SharePoint column that can be selected as a business key.
/// </summary>
public class BusinessKeyColumnInfo : INotifyPropertyChanged
{
    private bool _isSelected = false;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raising only on a real change stops bound checkboxes from getting redundant
            // notifications when the same value is written back.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>The SharePoint column this row represents.</summary>
    public ColumnInfo SharePointColumn { get; set; } = new();

    /// <summary>
    /// Falls back to Name only when DisplayName is null. An empty DisplayName is kept as it is.
    /// </summary>
    public string DisplayName => SharePointColumn.DisplayName ?? SharePointColumn.Name;
    public string ColumnType => SharePointColumn.Type;
    public bool IsRequired => SharePointColumn.IsRequired;
    public string Description => SharePointColumn.Description;
    public string ExcelHeaderMatch { get; set; } = string.Empty;

    public BusinessKeyColumnInfo()
    {
    }

    /// <summary>
    /// The excel header defaults to empty when the caller has no matching header yet.
    /// </summary>
    public BusinessKeyColumnInfo(ColumnInfo sharePointColumn, string excelHeaderMatch = "")
    {
        SharePointColumn = sharePointColumn;
        ExcelHeaderMatch = excelHeaderMatch;
    }

    /// <summary>
    /// Produces text such as "Title (Text)" for a column with DisplayName Title and Type Text.
    /// </summary>
    public override string ToString() => $"{DisplayName} ({ColumnType})";
}
