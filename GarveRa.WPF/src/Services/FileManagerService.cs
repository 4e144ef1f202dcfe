using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace GarveRa.WPF.Services;

/// <summary>
/// File manager service implementation
/// Handles file dialog operations, preview generation, file validation, and caching
/// </summary>
public class FileManagerService : IFileManagerService
    {
    private readonly ILogger<FileManagerService> _logger;
    private readonly IExcelDataService _excelDataService;
    private readonly string[] _supportedExtensions = { ".xlsx", ".xls", ".csv" };
    private readonly Dictionary<string, DateTime> _fileCache = new();
    private readonly object _cacheLock = new();

    /// <summary>
    /// Initializes a new instance of the FileManagerService
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="excelDataService">Excel data service for file preview operations</param>
    public FileManagerService(ILogger<FileManagerService> logger, IExcelDataService excelDataService)
    {
        _logger = logger;
        _excelDataService = excelDataService;
    }

    /// <summary>
    /// Opens file selection dialog and returns the selected file path.
    /// The dialog is shown on the UI dispatcher.
    /// </summary>
    public async Task<string?> SelectFileAsync(string filter = "Excel or CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|All Files (*.*)|*.*")
    {
        try
        {
            // Each call creates a fresh dialog, so no previous selection carries over.
            var openFileDialog = new OpenFileDialog { Filter = filter, Title = "Select import file", Multiselect = false };
            // The dialog must run on the dispatcher thread because callers may await this from a
            // background thread.
            var result = await Application.Current.Dispatcher.InvokeAsync(() => openFileDialog.ShowDialog());
            if (result == true)
            {
                var selectedFilePath = openFileDialog.FileName;
                _logger.LogDebug("File selected: {FilePath}", selectedFilePath);
                return selectedFilePath;
            }
            _logger.LogDebug("No file selected");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error selecting file");
            throw;
        }
    }

    /// <summary>
    /// Multi-select file picker for import (same filter behavior as SelectFileAsync).
    /// </summary>
    public async Task<IReadOnlyList<string>> SelectFilesAsync(string filter = "Excel or CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|All Files (*.*)|*.*")
    {
        try
        {
            var openFileDialog = new OpenFileDialog { Filter = filter, Title = "Select import files", Multiselect = true };
            var result = await Application.Current.Dispatcher.InvokeAsync(() => openFileDialog.ShowDialog());
            // Cancelling returns an empty list, never null.
            if (result != true || openFileDialog.FileNames == null || openFileDialog.FileNames.Length == 0)
            {
                _logger.LogDebug("No files selected (multi-select)");
                return Array.Empty<string>();
            }
            _logger.LogDebug("Files selected: {Count}", openFileDialog.FileNames.Length);
            return openFileDialog.FileNames;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error selecting files");
            throw;
        }
    }

    /// <summary>
    /// Validates that a file exists and has an acceptable extension
    /// </summary>
    /// <param name="filePath">Path to the file to validate</param>
    /// <returns>True if file is valid, false otherwise</returns>
    public async Task<bool> ValidateFileAsync(string filePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                _logger.LogWarning("File path is null or empty");
                return false;
            }

            if (!await FileExistsAsync(filePath))
            {
                _logger.LogWarning("File does not exist: {FilePath}", filePath);
                return false;
            }

            var extension = await GetFileExtensionAsync(filePath);
            // The comparison is case-insensitive because the extension is lowered; a file with no
            // extension yields an empty string and fails here.
            if (!_supportedExtensions.Contains(extension.ToLowerInvariant()))
            {
                _logger.LogWarning("Unsupported file extension: {Extension}", extension);
                return false;
            }

            var fileSize = await GetFileSizeAsync(filePath);
            // Zero-byte files are rejected even when the extension is supported.
            if (fileSize <= 0)
            {
                _logger.LogWarning("File size is invalid: {FileSize}", fileSize);
                return false;
            }

            _logger.LogDebug("File validation successful: {FilePath}", filePath);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception during validation, including a failed size read, counts as invalid
            // rather than propagating.
            _logger.LogError(ex, "Error validating file: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// Gets file information including size
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <returns>File size in bytes</returns>
    public async Task<long> GetFileSizeAsync(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            // FileInfo.Length throws when the file is missing; the exception is rethrown after
            // logging.
            var size = await Task.Run(() => fileInfo.Length);
            _logger.LogDebug("File size: {Size} bytes for {FilePath}", size, filePath);
            return size;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting file size: {FilePath}", filePath);
            throw;
        }
    }

    /// <summary>
    /// Gets file extension
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <returns>File extension (including the dot)</returns>
    public async Task<string> GetFileExtensionAsync(string filePath)
    {
        try
        {
            var extension = await Task.Run(() => Path.GetExtension(filePath));
            _logger.LogDebug("File extension: {Extension} for {FilePath}", extension, filePath);
            return extension;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting file extension: {FilePath}", filePath);
            throw;
        }
    }

    /// <summary>
    /// Checks if file exists
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <returns>True if file exists, false otherwise</returns>
    public async Task<bool> FileExistsAsync(string filePath)
    {
        try
        {
            // File.Exists itself does not throw for bad paths; it returns false.
            var exists = await Task.Run(() => File.Exists(filePath));
            _logger.LogDebug("File exists: {Exists} for {FilePath}", exists, filePath);
            return exists;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking file existence: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// Gets file preview information including all worksheets and sample data
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <param name="maxPreviewRows">Maximum number of rows to include in preview per sheet (default: 10)</param>
    /// <returns>File preview information</returns>
    public async Task<Models.FilePreviewInfo> GetFilePreviewAsync(string filePath, int maxPreviewRows = 10)
    {
        try
        {
            _logger.LogDebug("Getting file preview for: {FilePath}", filePath);

            // FileInfo.Length here throws for a missing file before validation runs; that lands in
            // the catch below and yields an invalid preview.
            var fileInfo = new FileInfo(filePath);
            var previewInfo = new Models.FilePreviewInfo
            {
                FileName = fileInfo.Name,
                FilePath = filePath,
                FileSize = fileInfo.Length,
                FileExtension = fileInfo.Extension,
                LastModified = fileInfo.LastWriteTime
            };

            // Validate file first
            var isValid = await ValidateFileAsync(filePath);
            previewInfo.IsValid = isValid;

            if (!isValid)
            {
                previewInfo.ValidationMessage = "File validation failed";
                return previewInfo;
            }

            // Initialize workbook in Excel service
            var initSuccess = await _excelDataService.InitializeWorkbookAsync(filePath);
            if (!initSuccess)
            {
                previewInfo.IsValid = false;
                previewInfo.ValidationMessage = "Failed to initialize workbook";
                return previewInfo;
            }

            // Get all sheet names
            previewInfo.SheetNames = await _excelDataService.GetSheetNamesFromWorkbookAsync();

            // Get preview data for first sheet if any sheets exist
            if (previewInfo.SheetNames.Any())
            {
                // Only the first sheet is previewed; other sheets are loaded on demand through
                // GetSheetDataAsync.
                var firstSheetName = previewInfo.SheetNames.First();
                previewInfo.PreviewData = await _excelDataService.GetSheetDataFromWorkbookAsync(firstSheetName, maxPreviewRows);
            }

            _logger.LogDebug("File preview generated successfully for: {FilePath}", filePath);
            return previewInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting file preview: {FilePath}", filePath);
            // Returns an invalid preview instead of throwing so the UI can show the message.
            return new Models.FilePreviewInfo
            {
                FilePath = filePath,
                IsValid = false,
                ValidationMessage = $"Error reading file: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Gets all worksheet names from the specified file
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <returns>List of worksheet names</returns>
    public async Task<List<string>> GetSheetNamesAsync(string filePath)
    {
        try
        {
            var initSuccess = await _excelDataService.InitializeWorkbookAsync(filePath);
            if (!initSuccess)
            {
                _logger.LogError("Failed to initialize workbook for file: {FilePath}", filePath);
                return new List<string>();
            }

            return await _excelDataService.GetSheetNamesFromWorkbookAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting sheet names for file: {FilePath}", filePath);
            return new List<string>();
        }
    }

    /// <summary>
    /// Gets data from a specific worksheet
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <param name="sheetName">Name of the worksheet</param>
    /// <param name="maxRows">Maximum number of rows to retrieve (default: 100)</param>
    /// <returns>Excel data from the specified sheet</returns>
    public async Task<Models.ExcelDataModel> GetSheetDataAsync(string filePath, string sheetName, int maxRows = 100)
    {
        var methodStopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            _logger.LogDebug("Getting sheet data for sheet '{SheetName}' in file: {FilePath}", sheetName, filePath);

            // Reinitializes on every call, so repeated sheet switches reopen the file each time.
            var initSuccess = await _excelDataService.InitializeWorkbookAsync(filePath);
            if (!initSuccess)
            {
                _logger.LogError("Failed to initialize workbook for file: {FilePath}", filePath);
                // Failure returns an empty model with the requested sheet name so bindings still
                // have collections to show.
                return new Models.ExcelDataModel
                {
                    SheetName = sheetName,
                    Rows = new ObservableCollection<Models.ExcelRow>(),
                    Headers = new ObservableCollection<string>()
                };
            }

            return await _excelDataService.GetSheetDataFromWorkbookAsync(sheetName, maxRows);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting sheet data for sheet '{SheetName}' in file: {FilePath}", sheetName, filePath);
            return new Models.ExcelDataModel
            {
                SheetName = sheetName,
                Rows = new ObservableCollection<Models.ExcelRow>(),
                Headers = new ObservableCollection<string>()
            };
        }
        finally
        {
            methodStopwatch.Stop();
            _logger.LogDebug("GetSheetDataAsync completed for sheet '{SheetName}' in file '{FilePath}' in {ElapsedMilliseconds}ms",
                sheetName, filePath, methodStopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Checks if a file is cached and up to date
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <returns>True if file is cached and up to date, false otherwise</returns>
    public async Task<bool> IsFileCachedAsync(string filePath)
    {
        try
        {
            return await Task.Run(() =>
            {
                lock (_cacheLock)
                {
                    // Entries are keyed by the exact path string, so differing case or relative
                    // forms of one path count as separate entries.
                    if (!_fileCache.ContainsKey(filePath))
                        return false;

                    var fileInfo = new FileInfo(filePath);
                    var cachedTime = _fileCache[filePath];

                    // The cache is current while the file's write time is not later than the time
                    // recorded when cached.
                    return fileInfo.LastWriteTime <= cachedTime;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking file cache: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// Caches a file to improve performance for repeated access
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    public async Task CacheFileAsync(string filePath)
    {
        try
        {
            await Task.Run(() =>
            {
                lock (_cacheLock)
                {
                    var fileInfo = new FileInfo(filePath);
                    // Records the file's own last write time, not the time of caching.
                    _fileCache[filePath] = fileInfo.LastWriteTime;
                    _logger.LogDebug("File cached: {FilePath}", filePath);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error caching file: {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Clears all cached files
    /// </summary>
    public async Task ClearCacheAsync()
    {
        try
        {
            await Task.Run(() =>
            {
                lock (_cacheLock)
                {
                    _fileCache.Clear();
                    _logger.LogDebug("File cache cleared");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing file cache");
        }
    }
}
