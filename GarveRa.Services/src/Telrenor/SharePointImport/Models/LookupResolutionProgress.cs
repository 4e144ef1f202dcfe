namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Progress report for resolving lookup fields.
/// </summary>
/// <param name="CurrentColumnIndex">1‑based index of the current column being processed.</param>
/// <param name="TotalColumns">Total number of columns that need lookup resolution.</param>
/// <param name="ColumnName">Name of the current column.</param>
public readonly record struct LookupResolutionProgress(int CurrentColumnIndex, int TotalColumns, string ColumnName);
