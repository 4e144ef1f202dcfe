/*
 * Tracks one import file's count of non-empty data rows and a user-chosen 1-based inclusive row
 * range within it, keeping the range in bounds and a summary line current. Each change to the
 * total, start or end runs NormalizeOrdinals, which clamps the ordinals and rewrites the summary.
 * Any corrections it writes back re-enter it through the same hooks, and those nested passes find
 * nothing further to change. The owner supplies the loading flag that gates the slider.
 * IsSliderEnabled is only re-announced through NotifySliderEnabledChanged.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// One import file plus its row range sliders (inside the main scrollable layout on <see cref="BusinessImportOptionsViewModel"/>).
/// </summary>
public partial class ImportFileRowScopeCardViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _filePath = string.Empty;

    [ObservableProperty]
    private int _totalImportableRows;
    
    [ObservableProperty]
    private int _rowRangeSliderMaximum = 1;
    
    [ObservableProperty]
    private int _importRowRangeStartOrdinal = 1;
    
    [ObservableProperty]
    private int _importRowRangeEndOrdinal = 1;
    
    [ObservableProperty]
    private string _fileRowCountStatusMessage = string.Empty;
    
    [ObservableProperty]
    private string _importRowRangeSummary = string.Empty;

    /// <summary>
    /// While this is null, IsSliderEnabled is false.
    /// </summary>
    public BusinessImportOptionsViewModel? Owner { get; set; }

    /// <summary>Used by templates when <see cref="FilePath"/> is still empty (e.g. data trigger edge cases).</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(FilePath) ? string.Empty : System.IO.Path.GetFileName(FilePath);

    public bool IsSliderEnabled =>
        Owner != null
        && !Owner.IsLoadingRowCount
        && TotalImportableRows > 0;

    public void NotifySliderEnabledChanged() => OnPropertyChanged(nameof(IsSliderEnabled));

    public void SetRowCountStatus(bool isCsv)
    {
        // Zero rows get their own wording. The non-CSV text notes that the range is applied per
        // sheet rather than across the whole file.
        if (TotalImportableRows == 0)
            FileRowCountStatusMessage = isCsv
                ? "No non-empty data rows in the CSV."
                : "No non-empty data rows in the workbook.";
        else
            FileRowCountStatusMessage = isCsv
                ? $"{TotalImportableRows} non-empty data row(s) in the CSV."
                : $"{TotalImportableRows} non-empty data row(s) in this file’s sheet block(s); range applies per sheet.";
    }

    /// <summary>
    /// When <paramref name="endOrdinalInclusiveOrZero"/> is 0, defaults import end to the last row in this file.
    /// </summary>
    public void ApplyInitialOrdinals(int startOrdinal, int endOrdinalInclusiveOrZero)
    {
        // A zero or negative start falls back to row 1. Setting it already runs NormalizeOrdinals
        // through the change hook, against whatever end is still set.
        ImportRowRangeStartOrdinal = startOrdinal > 0 ? startOrdinal : 1;

        if (TotalImportableRows <= 0)
        {
            // With no rows the end is forced to 1 and the summary is set directly. The end
            // setter's hook reaches the same empty-total branch, so the ordinals are left
            // unclamped.
            ImportRowRangeEndOrdinal = 1;
            ImportRowRangeSummary = "No rows to import.";
            return;
        }

        // Example: with a total of 40, an end argument of 0 gives 40, and an argument of 55 is
        // then cut to 40 by the clamp.
        ImportRowRangeEndOrdinal = endOrdinalInclusiveOrZero <= 0 ? TotalImportableRows : endOrdinalInclusiveOrZero;
        // This runs explicitly because no hook fires when both ordinals are already at these
        // values, yet the summary must still reflect the current total.
        NormalizeOrdinals();
    }

    /// <summary>Re-apply clamping after <see cref="RowRangeSliderMaximum"/> etc. change outside the partial hooks.</summary>
    public void ReclampAfterTotalRowsChanged() => NormalizeOrdinals();

    partial void OnTotalImportableRowsChanged(int value) => NormalizeOrdinals();

    partial void OnImportRowRangeStartOrdinalChanged(int value) => NormalizeOrdinals();

    partial void OnImportRowRangeEndOrdinalChanged(int value) => NormalizeOrdinals();

    private void NormalizeOrdinals()
    {
        if (TotalImportableRows <= 0)
        {
            ImportRowRangeSummary = "No rows to import.";
            return;
        }

        // Example: total 10, start 12, end 3 clamps to start 10 and end 3, and end is then raised
        // to 10, so the range is never reversed.
        var start = Math.Clamp(ImportRowRangeStartOrdinal, 1, TotalImportableRows);
        var end = Math.Clamp(ImportRowRangeEndOrdinal, 1, TotalImportableRows);
        var endFixed = end < start ? start : end;

        // This only assigns on a real change. Each assignment triggers a nested NormalizeOrdinals;
        // the outer pass then compares against the corrected value and writes the same summary
        // again.
        if (start != ImportRowRangeStartOrdinal)
            ImportRowRangeStartOrdinal = start;

        if (endFixed != ImportRowRangeEndOrdinal)
            ImportRowRangeEndOrdinal = endFixed;

        ImportRowRangeSummary =
            $"Rows {ImportRowRangeStartOrdinal}–{ImportRowRangeEndOrdinal} of {TotalImportableRows} "
            + "in this file (1-based non-empty data rows per worksheet or CSV block).";
    }
}
