using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.File;

/// <summary>
/// File import operations (CSV and Excel files).
/// </summary>
public interface IFileService
{
    /// <summary>
    /// Imports an Excel file and returns column info and item data.
    /// </summary>
    /// <param name="excelFilePath">Path to the Excel file.</param>
    /// <returns>Dictionary mapping sheet names to column info and items together.</returns>
    Task<Dictionary<string, ListColumnsAndItemsResult>> ImportExcelFileAsync(string excelFilePath);

    /// <summary>
    /// Imports a CSV file and returns column info and item data.
    /// </summary>
    /// <param name="csvFilePath">Path to the CSV file.</param>
    /// <returns>Dictionary mapping the file name to column info and items together.</returns>
    Task<Dictionary<string, ListColumnsAndItemsResult>> ImportCSVFileAsync(string csvFilePath);

    /// <summary>
    /// Reads the column headers of the given file.
    /// </summary>
    Task<IReadOnlyList<string>> GetCsvColumnHeadersAsync(string csvFilePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Infers column types from the first data row of the given file.
    /// </summary>
    Task<IReadOnlyDictionary<string, InferredFileColumnType>> GetCsvColumnInferredTypesFromFirstDataRowAsync(
        string csvFilePath, CancellationToken cancellationToken = default);
}
