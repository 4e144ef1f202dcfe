/*
 * Holds an export's counts, duration and path; skipped rows are matched minus exported, and
 * LimitApplied is true only when that difference is positive.
 */
namespace GarveRa.Services.Services.Export;

/// <summary>
/// Outcome of an export.
/// </summary>
public sealed class ExportResult
{
    public int RowsExported { get; init; }

    public int RowsMatched { get; init; }

    public int ColumnCount { get; init; }

    public TimeSpan Duration { get; init; }

    public int RowsSkippedByLimit => RowsMatched - RowsExported;

    public bool LimitApplied => RowsSkippedByLimit > 0;

    public string FilePath { get; init; } = string.Empty;
}
