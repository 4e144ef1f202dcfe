using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Service for managing Excel column headers and data.
/// Serves as a single source of truth for Excel data throughout the application.
/// </summary>
public interface IExcelDataService
{
    /// <summary>
    /// Gets the current Excel headers, or null if no headers are available or invalid
    /// </summary>
    GarveRa.WPF.Models.ExcelDataModel? CurrentExcelData { get; set; }
    
    /// <summary>
    /// Gets the current file preview information, or null if no file is selected
    /// </summary>
    FilePreviewInfo? CurrentFilePreview { get; set; }
    
    /// <summary>
    /// Gets the current file path, or null if no file is selected
    /// </summary>
    string? CurrentFilePath { get; set; }
    
    /// <summary>
    /// Gets the current sheet name, or null if no sheet is selected
    /// </summary>
    string? CurrentSheetName { get; set; }
    
    /// <summary>
    /// Gets whether Excel data is currently loaded and valid
    /// </summary>
    bool HasData { get; }
    
    /// <summary>
    /// Gets whether the current Excel data is valid (has headers and file is valid)
    /// </summary>
    bool IsDataValid { get; }
    
    /// <summary>
    /// Gets whether a workbook is currently initialized and ready for sheet access
    /// </summary>
    bool IsWorkbookInitialized { get; }
    
    /// <summary>
    /// Gets or loads sheet data for the specified file and sheet
    /// </summary>
    /// <param name="filePath">Path to the Excel file</param>
    /// <param name="sheetName">Name of the worksheet</param>
    /// <param name="maxRows">Maximum number of rows to read (default: 100)</param>
    /// <returns>Excel data model containing headers and data, or null if loading failed</returns>
    Task<GarveRa.WPF.Models.ExcelDataModel?> GetOrLoadSheetDataAsync(string filePath, string sheetName, int maxRows = 100);
    
    /// <summary>
    /// Gets sheet data from an already-open workbook without reopening the file.
    /// Used for sequential sheet processing to avoid file locking issues.
    /// </summary>
    /// <param name="sheetName">Name of the worksheet to read</param>
    /// <param name="maxRows">Maximum number of rows to read (default: 100)</param>
    /// <returns>Excel data model containing headers and data, or null if sheet not found or workbook not initialized</returns>
    Task<Models.ExcelDataModel?> GetSheetDataFromWorkbookAsync(string sheetName, int maxRows = 100);
    
    /// <summary>
    /// Gets sheet names from an already-open workbook without reopening the file.
    /// </summary>
    /// <returns>List of sheet names, or empty list if workbook not initialized</returns>
    Task<List<string>> GetSheetNamesFromWorkbookAsync();
    
    /// <summary>
    /// Reads column headers from the first worksheet of an Excel file (default when never configured).
    /// Delegates to <see cref="Services.Excel.ExcelService"/>.
    /// </summary>
    /// <param name="filePath">Path to the Excel file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Ordered list of first-row header names for the first sheet</returns>
    Task<IReadOnlyList<string>> GetFirstSheetColumnHeadersAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads one <see cref="Telrenor.SharePointImport.Models.InferredFileColumnType"/> per first-sheet header,
    /// from the first data row under the canonical header (no full-sheet scan).
    /// </summary>
    /// <param name="filePath">Path to the workbook</param>
    /// <param name="cancellationToken">Cancellation</param>
    /// <returns>Map from trimmed header to inferred type</returns>
    Task<IReadOnlyDictionary<string, Telrenor.SharePointImport.Models.InferredFileColumnType>> GetFirstSheetColumnInferredTypesFromFirstDataRowAsync(string filePath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Initializes the service by opening the Excel workbook and reading headers from the first sheet
    /// </summary>
    /// <param name="filePath">Path to the Excel file</param>
    /// <returns>True if initialization was successful, false otherwise</returns>
    Task<bool> InitializeWorkbookAsync(string filePath);
    
    /// <summary>
    /// Gets the row count for the specified sheet (works with or without initialized workbook)
    /// </summary>
    /// <param name="sheetName">Name of the worksheet</param>
    /// <returns>Row count for the sheet, or 0 if sheet not found or no workbook available</returns>
    Task<int> GetMaxRowsForSheetAsync(string sheetName);
    
    /// <summary>
    /// Clears the current Excel data
    /// </summary>
    void ClearData();
    
    /// <summary>
    /// Disposes the workbook connection without clearing data
    /// </summary>
    void DisposeWorkbook();
    
    /// <summary>
    /// Event raised when Excel data changes
    /// </summary>
    event EventHandler? DataChanged;
    
    /// <summary>
    /// Event raised when Excel data is cleared
    /// </summary>
    event EventHandler? DataCleared;
}
