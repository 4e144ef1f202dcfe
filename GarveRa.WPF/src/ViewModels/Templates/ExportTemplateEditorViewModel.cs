/*
 * EditableColumn wraps a column reference with an observable selected flag and a label that falls
 * back to the internal name when the display name is blank. ExportTemplateEditorViewModel holds a
 * checklist of these, a format choice defaulting to xlsx, an optional filter column with filter
 * text, and a columns note. Validate runs the base checks first, then rejects the form when no
 * column is ticked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarveRa.Services.Services.Export;
using GarveRa.WPF.Models.Templates;
using System.Collections.ObjectModel;

namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>A selectable column row inside the export template editor.</summary>
public sealed partial class EditableColumn : ObservableObject
{
    public EditableColumn(ColumnRef column, bool isSelected)
    {
        Column = column;
        // Sets the backing field directly, so constructing a row raises no PropertyChanged
        // notification.
        _isSelected = isSelected;
    }

    public ColumnRef Column { get; }

    public string Label => !string.IsNullOrWhiteSpace(Column.DisplayName)
        ? Column.DisplayName
        : Column.InternalName;

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// Editable form behind the Export template editor. Columns are shown as a checklist covering the picked
/// lists; at least one column must be selected.
/// </summary>
public sealed partial class ExportTemplateEditorViewModel : TemplateEditorViewModel
{
    public override bool Validate()
    {
        // A base failure is returned as is, leaving whatever message the base set.
        if (!base.Validate())
        {
            return false;
        }

        // An empty checklist also fails here, since All is true on an empty collection.
        if (ColumnChoices.All(c => !c.IsSelected))
        {
            ValidationMessage = "Select at least one column to export.";
            return false;
        }

        return true;
    }

    public ObservableCollection<EditableColumn> ColumnChoices { get; } = new();

    public IReadOnlyList<TemplateOption<ExportFormat>> Formats { get; } =
    [
        new(ExportFormat.Xlsx, "Excel workbook (.xlsx)"),
        new(ExportFormat.Csv, "CSV (.csv)"),
    ];

    [ObservableProperty]
    private ExportFormat _selectedFormat = ExportFormat.Xlsx;

    public ObservableCollection<ColumnRef> FilterColumns { get; } = new();

    [ObservableProperty]
    private ColumnRef? _selectedFilterColumn;

    [ObservableProperty]
    private string _filterText = string.Empty;

    [ObservableProperty]
    private string _columnsNote = string.Empty;
}
