/*
 * Keeps one open ClosedXML workbook, a small keyed cache of loaded sheet previews, and the current
 * file, sheet and data selection. It raises DataChanged when a selection property changes and
 * DataCleared on reset. GetOrLoadSheetDataAsync is the main path: it checks the cache, opens the
 * workbook through InitializeWorkbookAsync, reads rows through GetSheetDataFromWorkbookAsync,
 * caches the result and updates the selection. The sheet-name, row-count and sheet-data readers
 * work only on the workbook opened by InitializeWorkbookAsync and throw if none is open. The two
 * first-sheet readers open the file themselves and dispose it afterwards, apart from the shared
 * workbook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services
{
    /// <summary>
    /// Service for managing Excel data across the application.
    /// </summary>
    public class ExcelDataService : IExcelDataService
    {
        private readonly ILogger<ExcelDataService> _logger;
        /// <summary>
        /// Selection fields backing the public properties. InitializeWorkbookAsync (the file path)
        /// and ClearData write them directly, so those writes raise no DataChanged.
        /// </summary>
        private ExcelDataModel? _currentExcelData;
        private FilePreviewInfo? _currentFilePreview;
        private string? _currentFilePath;
        private string? _currentSheetName;
        /// <summary>
        /// Sheet previews keyed by file path, sheet name and row limit, guarded by _cacheLock and
        /// capped at _maxCacheSize entries.
        /// </summary>
        private readonly Dictionary<string, ExcelDataModel> _cache = new();
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Once 10 entries exist, the next uncached load evicts one entry before inserting its own.
        /// </summary>
        private readonly int _maxCacheSize = 10;
        /// <summary>
        /// The single open workbook and the path it was opened from. InitializeWorkbookAsync reuses
        /// it only when the path matches, and replacement and disposal happen under _workbookLock.
        /// </summary>
        private XLWorkbook? _currentWorkbook;
        private string? _currentWorkbookPath;
        private readonly object _workbookLock = new object();

        /// <summary>
        /// DataChanged fires from any of the four selection setters when the value changes;
        /// DataCleared fires only from ClearData.
        /// </summary>
        public event EventHandler? DataChanged;
        public event EventHandler? DataCleared;

        public ExcelDataService(ILogger<ExcelDataService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets or sets the current Excel data for the selected sheet.
        /// </summary>
        public ExcelDataModel? CurrentExcelData
        {
            get => _currentExcelData;
            set
            {
                // An assignment that compares equal to the current value is ignored and raises no
                // DataChanged; the other selection setters follow the same rule.
                if (_currentExcelData != value)
                {
                    _currentExcelData = value;
                    _logger.LogDebug("CurrentExcelData updated");
                    DataChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the current file preview information.
        /// </summary>
        public FilePreviewInfo? CurrentFilePreview
        {
            get => _currentFilePreview;
            set
            {
                if (_currentFilePreview != value)
                {
                    _currentFilePreview = value;
                    _logger.LogDebug("CurrentFilePreview updated");
                    DataChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the current file path.
        /// </summary>
        public string? CurrentFilePath
        {
            get => _currentFilePath;
            set
            {
                if (_currentFilePath != value)
                {
                    _currentFilePath = value;
                    _logger.LogDebug("CurrentFilePath updated: {FilePath}", value);
                    DataChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the current sheet name.
        /// </summary>
        public string? CurrentSheetName
        {
            get => _currentSheetName;
            set
            {
                if (_currentSheetName != value)
                {
                    _currentSheetName = value;
                    _logger.LogDebug("CurrentSheetName updated: {SheetName}", value);
                    DataChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether Excel data is available.
        /// </summary>
        public bool HasData => CurrentExcelData != null && CurrentFilePreview != null;

        /// <summary>
        /// Gets a value indicating whether the data is valid for processing.
        /// </summary>
        public bool IsDataValid => HasData && (CurrentFilePreview?.IsValid ?? false);

        /// <summary>
        /// Gets a value indicating whether the workbook is initialized for lazy loading.
        /// </summary>
        public bool IsWorkbookInitialized => _currentWorkbook != null;

        /// <summary>
        /// Gets or loads sheet data with caching support.
        /// </summary>
        public async Task<ExcelDataModel> GetOrLoadSheetDataAsync(string filePath, string sheetName, int maxRows = 100)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // For example, "data.xlsx", "Sales" and 100 give the key "data.xlsx_Sales_100", so
                // the same sheet loaded with a different row limit is cached separately.
                var cacheKey = $"{filePath}_{sheetName}_{maxRows}";
                
                // Check cache first
                lock (_cacheLock)
                {
                    // On a hit the workbook is not touched at all. The selection setters run while
                    // _cacheLock is held, so DataChanged handlers execute inside the lock.
                    if (_cache.TryGetValue(cacheKey, out var cachedData))
                    {
                        _logger.LogDebug("Returning cached data for sheet '{SheetName}' in file: {FilePath}", sheetName, filePath);
                        CurrentExcelData = cachedData;
                        CurrentFilePath = filePath;
                        CurrentSheetName = sheetName;
                        return cachedData;
                    }
                }

                _logger.LogDebug("Loading sheet data for sheet '{SheetName}' in file: {FilePath}", sheetName, filePath);

                // Initialize workbook if needed
                if (!await InitializeWorkbookAsync(filePath))
                {
                    // InitializeWorkbookAsync reports failure as false after logging it. The
                    // failure is turned into an exception here, which the catch below logs again
                    // and rethrows.
                    throw new InvalidOperationException($"Failed to initialize workbook for file: {filePath}");
                }

                // Read sheet data using ClosedXML
                var result = await GetSheetDataFromWorkbookAsync(sheetName, maxRows);

                // Cache the result with size management
                lock (_cacheLock)
                {
                    // Remove oldest entry if cache is full
                    if (_cache.Count >= _maxCacheSize)
                    {
                        // Removes whichever key the dictionary enumerates first. This keeps the
                        // count at no more than 10 after the insert below.
                        var oldestKey = _cache.Keys.First();
                        _cache.Remove(oldestKey);
                        _logger.LogDebug("Removed oldest cache entry: {Key}", oldestKey);
                    }

                    _cache[cacheKey] = result;
                    _logger.LogDebug("Cached data for key: {Key}", cacheKey);
                }

                // The selection is updated only after a successful read, so a failed load leaves
                // the previous data and sheet in place.
                CurrentExcelData = result;
                CurrentFilePath = filePath;
                CurrentSheetName = sheetName;

                _logger.LogDebug("Successfully loaded and cached sheet data: {RowCount} rows", result.Rows.Count);
                return result;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown unchanged, so callers still receive the original
                // exception.
                _logger.LogError(ex, "Error loading sheet data for sheet '{SheetName}' in file: {FilePath}", sheetName, filePath);
                throw;
            }
            finally
            {
                stopwatch.Stop();
                _logger.LogDebug("GetOrLoadSheetDataAsync completed for sheet '{SheetName}' in file '{FilePath}' in {ElapsedMilliseconds}ms", sheetName, filePath, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Clears all Excel data and releases resources.
        /// </summary>
        public void ClearData()
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                _logger.LogDebug("Clearing Excel data service");
                // Fields are cleared directly rather than through the setters, so only DataCleared
                // is raised, not DataChanged.
                _currentExcelData = null;
                _currentFilePreview = null;
                _currentFilePath = null;
                _currentSheetName = null;
                
                // Dispose workbook
                DisposeWorkbook();
                
                // Clear cache
                lock (_cacheLock)
                {
                    // Cached previews are dropped as well, so any later load rereads the file.
                    _cache.Clear();
                    _logger.LogDebug("Cache cleared");
                }

                DataCleared?.Invoke(this, EventArgs.Empty);
                _logger.LogDebug("Excel data service cleared successfully");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers get no signal if the reset
                // stopped partway.
                _logger.LogError(ex, "Error clearing Excel data service");
            }
            finally
            {
                stopwatch.Stop();
                _logger.LogDebug("ClearData completed in {ElapsedMilliseconds}ms", stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Clears the cache but keeps current data.
        /// </summary>
        public void ClearCache()
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                lock (_cacheLock)
                {
                    // Only the cache is emptied; the open workbook and the current selection stay,
                    // so the next GetOrLoadSheetDataAsync reads from the workbook that is already
                    // open.
                    _cache.Clear();
                    _logger.LogDebug("Cache cleared");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing cache");
            }
            finally
            {
                stopwatch.Stop();
                _logger.LogDebug("ClearCache completed in {ElapsedMilliseconds}ms", stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Gets the current cache size.
        /// </summary>
        public int GetCacheSize()
        {
            lock (_cacheLock)
            {
                return _cache.Count;
            }
        }

        /// <summary>
        /// Gets cached file keys for monitoring.
        /// </summary>
        public IEnumerable<string> GetCachedKeys()
        {
            lock (_cacheLock)
            {
                // Returns a copied list, so callers can enumerate it after the lock is released
                // while the cache keeps changing.
                return _cache.Keys.ToList();
            }
        }

        /// <summary>
        /// Initializes the workbook connection for lazy loading.
        /// </summary>
        public async Task<bool> InitializeWorkbookAsync(string filePath)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                lock (_workbookLock)
                {
                    // Check if workbook is already initialized for this file
                    if (_currentWorkbook != null && _currentWorkbookPath != filePath)
                    {
                        _currentWorkbook.Dispose();
                        _currentWorkbook = null;
                    }

                    if (_currentWorkbook != null && _currentWorkbookPath == filePath)
                    {
                        _logger.LogDebug("Workbook already initialized for file: {FilePath}", filePath);
                        return true;
                    }
                }

                _logger.LogDebug("Initializing workbook for file: {FilePath}", filePath);

                // Create and load the workbook
                var workbook = await Task.Run(() => new XLWorkbook(filePath));

                // The load runs on the thread pool outside the lock, and then the new workbook and
                // its path are stored together. _currentFilePath is set directly, so no
                // DataChanged fires here.
                lock (_workbookLock)
                {
                    _currentWorkbook = workbook;
                    _currentWorkbookPath = filePath;
                    _currentFilePath = filePath;
                }

                _logger.LogDebug("Workbook initialized successfully for file: {FilePath}", filePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing workbook for file: {FilePath}", filePath);
                // Any load error is logged and reported as false rather than thrown.
                return false;
            }
            finally
            {
                stopwatch.Stop();
                _logger.LogDebug("InitializeWorkbookAsync completed for file '{FilePath}' in {ElapsedMilliseconds}ms", filePath, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Gets sheet names from the current workbook.
        /// </summary>
        public async Task<List<string>> GetSheetNamesFromWorkbookAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Requires InitializeWorkbookAsync to have opened a workbook; otherwise the call
                // throws before any work starts.
                if (_currentWorkbook == null)
                {
                    throw new InvalidOperationException("Workbook not initialized. Call InitializeWorkbookAsync first.");
                }

                _logger.LogDebug("Getting sheet names from workbook");

                var result = await Task.Run(() =>
                {
                    // Names come back in the workbook's worksheet order.
                    var sheetNames = _currentWorkbook.Worksheets.Select(ws => ws.Name).ToList();
                    _logger.LogDebug("Retrieved {SheetCount} sheet names from workbook", sheetNames.Count);
                    return sheetNames;
                });

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting sheet names from workbook");
                throw;
            }
            finally
            {
                stopwatch.Stop();
                _logger.LogDebug("GetSheetNamesFromWorkbookAsync completed in {ElapsedMilliseconds}ms", stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Gets column headers from the first worksheet (same scan as sheet preview).
        /// </summary>
        public async Task<IReadOnlyList<string>> GetFirstSheetColumnHeadersAsync(
            string filePath,
            CancellationToken cancellationToken = default)
        {
            _logger.LogDebug("Reading first-sheet column headers: {File}", Path.GetFileName(filePath));

            IReadOnlyList<string> headerNames = await Task.Run(
                () =>
                {
                    // Opens its own copy of the file and disposes it on return, so the shared
                    // workbook and the cache are neither used nor changed.
                    using var wb = new XLWorkbook(filePath);
                    var ws = wb.Worksheets.FirstOrDefault();
                    if (ws == null)
                    {
                        return Array.Empty<string>();
                    }

                    // RangeUsed is null for a sheet with no used cells. That case and a workbook
                    // without sheets both give an empty list.
                    IXLRange? range = ws.RangeUsed();
                    if (range is null)
                    {
                        return Array.Empty<string>();
                    }

                    // The header is the first row of the used range, which need not be sheet row
                    // 1, and only columns inside that range are scanned.
                    IXLRangeRow headerRow = range.FirstRow();
                    IXLRangeColumn firstCol = range.FirstColumn();
                    IXLRangeColumn lastCol = range.LastColumn();

                    var names = new List<string>();
                    for (int c = firstCol.ColumnNumber(); c <= lastCol.ColumnNumber(); c++)
                    {
                        // Cancellation is checked on every column as well as before the task
                        // starts, surfacing as OperationCanceledException.
                        cancellationToken.ThrowIfCancellationRequested();
                        string? name = ws.Cell(headerRow.RowNumber(), c).GetString()?.Trim();
                        // Blank header cells are skipped, so the list can be shorter than the
                        // column span: headers "Id", blank, "Name" give ["Id", "Name"].
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            names.Add(name);
                        }
                    }

                    return (IReadOnlyList<string>)names;
                },
                cancellationToken);

            _logger.LogDebug("First-sheet column headers: {Count} from {File}", headerNames.Count, Path.GetFileName(filePath));
            return headerNames;
        }

        /// <summary>
        /// Header names from the first used row and SharePoint-style inferred types from the row below it.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, InferredFileColumnType>> GetFirstSheetColumnInferredTypesFromFirstDataRowAsync(
            string filePath,
            CancellationToken cancellationToken = default)
        {
            _logger.LogDebug("Inferring first-sheet column types from first data row: {File}", Path.GetFileName(filePath));

            IReadOnlyDictionary<string, InferredFileColumnType> map = await Task.Run(
                () =>
                {
                    using var wb = new XLWorkbook(filePath);
                    var ws = wb.Worksheets.FirstOrDefault();
                    if (ws == null)
                    {
                        // Empty results use the same case-insensitive comparer as the filled map,
                        // so lookups on either behave alike.
                        return new Dictionary<string, InferredFileColumnType>(StringComparer.OrdinalIgnoreCase);
                    }

                    IXLRange? range = ws.RangeUsed();
                    if (range is null)
                    {
                        return new Dictionary<string, InferredFileColumnType>(StringComparer.OrdinalIgnoreCase);
                    }

                    IXLRangeRow headerRow = range.FirstRow();
                    IXLRangeColumn firstCol = range.FirstColumn();
                    IXLRangeColumn lastCol = range.LastColumn();
                    IXLRangeRow lastRow = range.LastRow();

                    // Because keys ignore case, two headers differing only in case share one
                    // entry, and the later column's type overwrites the earlier one.
                    var result = new Dictionary<string, InferredFileColumnType>(StringComparer.OrdinalIgnoreCase);

                    // The data row is the row directly under the header. For a used range covering
                    // rows 3 to 7 it is row 4; if the header were row 7, 8 > 7 would make
                    // hasDataRow false.
                    int dataRowNumber = headerRow.RowNumber() + 1;
                    bool hasDataRow = dataRowNumber <= lastRow.RowNumber();

                    for (int c = firstCol.ColumnNumber(); c <= lastCol.ColumnNumber(); c++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string? name = ws.Cell(headerRow.RowNumber(), c).GetString()?.Trim();
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }

                        if (!hasDataRow)
                        {
                            // With no row under the header, every named column defaults to Text.
                            result[name] = InferredFileColumnType.Text;
                            continue;
                        }

                        IXLCell cell = ws.Cell(dataRowNumber, c);
                        // Only the single cell below the header decides the type; later rows are
                        // not examined.
                        result[name] = SourceColumnTypeInference.InferFromExcelCell(cell);
                    }

                    return result;
                },
                cancellationToken);

            _logger.LogDebug("First-sheet type inference complete: {ColumnCount} column(s) for {File}", map.Count, Path.GetFileName(filePath));
            return map;
        }

        /// <summary>
        /// Gets the total number of rows in a specific sheet.
        /// </summary>
        public async Task<int> GetMaxRowsForSheetAsync(string sheetName)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                if (_currentWorkbook == null)
                {
                    throw new InvalidOperationException("Workbook not initialized. Call InitializeWorkbookAsync first.");
                }

                _logger.LogDebug("Getting maximum rows for sheet: {SheetName}", sheetName);

                var result = await Task.Run(() =>
                {
                    var worksheet = _currentWorkbook.Worksheet(sheetName);
                    if (worksheet == null)
                    {
                        throw new InvalidOperationException($"Sheet '{sheetName}' not found");
                    }

                    // The result is the number of the last used row, not a count of filled rows.
                    // Data in rows 5 to 10 gives 10, the header row is included, and an empty
                    // sheet gives 0.
                    var maxRows = worksheet.LastRowUsed()?.RowNumber() ?? 0;
                    _logger.LogDebug("Retrieved maximum rows for sheet '{SheetName}': {MaxRows}", sheetName, maxRows);
                    return maxRows;
                });

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting maximum rows for sheet: {SheetName}", sheetName);
                throw;
            }
            finally
            {
                stopwatch.Stop();
                _logger.LogDebug("GetMaxRowsForSheetAsync completed for sheet '{SheetName}' in {ElapsedMilliseconds}ms", sheetName, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Gets sheet data from the current workbook.
        /// </summary>
        public async Task<ExcelDataModel> GetSheetDataFromWorkbookAsync(string sheetName, int maxRows = 100)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                if (_currentWorkbook == null)
                {
                    throw new InvalidOperationException("Workbook not initialized. Call InitializeWorkbookAsync first.");
                }

                _logger.LogDebug("Getting sheet data from workbook for sheet: {SheetName}", sheetName);

                var result = await Task.Run(() =>
                {
                    var worksheet = _currentWorkbook.Worksheet(sheetName);
                    if (worksheet == null)
                    {
                        throw new InvalidOperationException($"Sheet '{sheetName}' not found");
                    }
                    
                    // TotalRows and TotalColumns are the last used row and column numbers, so they
                    // include any leading empty rows and columns as well as the header.
                    var excelData = new ExcelDataModel
                    {
                        SheetName = sheetName,
                        TotalRows = worksheet.LastRowUsed()?.RowNumber() ?? 0,
                        TotalColumns = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0
                    };

                    // Get headers
                    var headerRow = worksheet.FirstRowUsed();
                    if (headerRow != null)
                    {
                        // Headers are read from column 1 through TotalColumns of the first used
                        // row, as the cells' values converted to strings, untrimmed.
                        foreach (var cell in headerRow.Row(1, excelData.TotalColumns).Cells())
                        {
                            excelData.Headers.Add(cell.Value.ToString());
                        }
                    }

                    // Get data rows (skip header row)
                    var dataRows = worksheet.RowsUsed().Skip(1).Take(maxRows);
                    // RowsUsed omits empty rows and Skip(1) drops the header, so at most maxRows
                    // data rows are taken. Each keeps its sheet row number, so the numbering can
                    // have gaps.
                    foreach (var row in dataRows)
                    {
                        var excelRow = new ExcelRow
                        {
                            RowNumber = row.RowNumber()
                        };

                        // Every row gets one cell per column from 1 to TotalColumns, blank cells
                        // included, so row cells line up by column index.
                        for (int col = 1; col <= excelData.TotalColumns; col++)
                        {
                            var cell = row.Cell(col);
                            // When fewer headers than columns were collected, the extra columns
                            // are named by position; for example, column 6 becomes "Column6".
                            var columnName = col <= excelData.Headers.Count ? excelData.Headers[col - 1] : $"Column{col}";
                            
                            excelRow.Cells.Add(new ExcelCell
                            {
                                ColumnIndex = col,
                                ColumnName = columnName,
                                Value = cell.Value.ToString(),
                                DataType = cell.DataType.ToString()
                            });
                        }

                        excelData.Rows.Add(excelRow);
                    }

                    _logger.LogDebug("Retrieved {RowCount} rows from sheet '{SheetName}'", excelData.Rows.Count, sheetName);
                    return excelData;
                });

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting sheet data from workbook for sheet: {SheetName}", sheetName);
                throw;
            }
            finally
            {
                stopwatch.Stop();
                _logger.LogDebug("GetSheetDataFromWorkbookAsync completed for sheet '{SheetName}' in {ElapsedMilliseconds}ms", sheetName, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Disposes the workbook and releases resources.
        /// </summary>
        public void DisposeWorkbook()
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Disposal uses the same lock InitializeWorkbookAsync uses to swap workbooks.
                // _currentWorkbookPath stays set, but the null workbook makes the next
                // InitializeWorkbookAsync reload even for the same path.
                lock (_workbookLock)
                {
                    if (_currentWorkbook != null)
                    {
                        _currentWorkbook.Dispose();
                        _currentWorkbook = null;
                        _logger.LogDebug("Workbook disposed");
                    }
                }
            }
            catch (Exception ex)
            {
                // Disposal errors are logged and swallowed, so ClearData goes on to clear the
                // cache and raise DataCleared.
                _logger.LogError(ex, "Error disposing workbook");
            }
            finally
            {
                stopwatch.Stop();
                _logger.LogDebug("DisposeWorkbook completed in {ElapsedMilliseconds}ms", stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
