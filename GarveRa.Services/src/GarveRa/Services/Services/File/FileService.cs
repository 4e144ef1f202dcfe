/*
 * Reads spreadsheet and CSV files into column and item lists for a list import, and offers two
 * lighter CSV probes that read only the header and, optionally, the first data record. The Excel
 * and CSV importers follow the same path. Each validates the path, takes the first row as headers
 * and turns each non-blank header into a text column. It then walks the data rows, converting each
 * non-empty value to a double, bool, DateTime or string and storing it under its header name in a
 * new item. Rows with no content are dropped, but each kept item carries its source row number, so
 * gaps show where rows were skipped. The methods share only the injected logger, and each call
 * opens, reads and disposes its own file.
 */
using Telrenor.SharePointImport.Models;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace GarveRa.Services.Services.File
{
    /// <summary>
    /// Service for importing data from CSV and Excel files into SharePoint import structures.
    /// Provides functionality to read various file formats and convert their content into structured objects
    /// ready for SharePoint list/page imports.
    /// </summary>
    public class FileService : IFileService
    {
        /// <summary>
        /// This is the only shared member: every method writes progress and failures through it,
        /// and the constructor makes sure it is non-null, so no call site checks it.
        /// </summary>
        private readonly ILogger<FileService> _logger;

        /// <summary>
        /// Initializes a new instance of the FileService
        /// </summary>
        /// <param name="logger">Logger instance for tracking import operations and debugging</param>
        public FileService(ILogger<FileService> logger)
        {
            // Fails at construction rather than on the first log call inside an import.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Reads an Excel (.xlsx) file and converts it into a dictionary of SharePoint import structures.
        /// </summary>
        /// <param name="excelFilePath">
        /// Path to the Excel file to import. Must point to a valid .xlsx Excel file with proper data structure.
        /// </param>
        /// <returns>
        /// Dictionary where the key is the worksheet name and the value is the corresponding SharePoint import structure.
        /// Returns empty dictionary if the Excel file contains no readable worksheets.
        /// </returns>
        /// <exception cref="FileNotFoundException">Thrown when excelFilePath doesn't exist</exception>
        /// <exception cref="ArgumentException">Thrown when excelFilePath is null or empty</exception>
        public async Task<Dictionary<string, ListColumnsAndItemsResult>> ImportExcelFileAsync(string excelFilePath)
        {
            // Started before validation, so the elapsed time in the catch covers opening the
            // workbook and every sheet. The two validation failures below are logged by their own
            // lines and thrown before the try, so the catch never sees them.
            var stopwatch = Stopwatch.StartNew();
            _logger.LogInformation("Starting Excel file import process for file: {FilePath}", excelFilePath);

            if (string.IsNullOrWhiteSpace(excelFilePath))
            {
                _logger.LogError("Excel file path is null or empty");
                throw new ArgumentException("Excel file path cannot be null or empty", nameof(excelFilePath));
            }

            if (!System.IO.File.Exists(excelFilePath))
            {
                _logger.LogError("Excel file not found: {FilePath}", excelFilePath);
                throw new FileNotFoundException($"Excel file not found: {excelFilePath}");
            }

            var fileInfo = new FileInfo(excelFilePath);
            // Size is logged in bytes and in MB with two decimals. For example, 5,242,880 bytes
            // divided by 1,048,576 gives 5.00 MB.
            _logger.LogInformation("Excel file found. Size: {FileSize} bytes ({FileSizeMB:F2} MB), Last modified: {LastModified}", 
                fileInfo.Length, fileInfo.Length / (1024.0 * 1024.0), fileInfo.LastWriteTime);

            // Keyed by worksheet name, and every sheet gets an entry, even an empty one. Sheet
            // names are unique within a workbook, so no entry overwrites another.
            var result = new Dictionary<string, ListColumnsAndItemsResult>();
            
            try
            {
                _logger.LogDebug("Opening Excel workbook with ClosedXML");
                // Loads the whole workbook. The using declaration keeps it open until the try
                // block exits, including when a sheet throws and control passes to the catch.
                using var workbook = new XLWorkbook(excelFilePath);
                _logger.LogInformation("Successfully opened Excel workbook. Worksheet count: {WorksheetCount}", 
                    workbook.Worksheets.Count);

                var totalWorksheets = workbook.Worksheets.Count;
                var processedWorksheets = 0;

                foreach (var worksheet in workbook.Worksheets)
                {
                    var worksheetStopwatch = Stopwatch.StartNew();
                    var sheetResult = new ListColumnsAndItemsResult();
                    var sheetName = worksheet.Name;
                    // Incremented before logging so the counter reads from 1. For example, the
                    // first of three sheets logs as 1/3.
                    processedWorksheets++;

                    _logger.LogInformation("Processing worksheet {CurrentSheet}/{TotalSheets}: {SheetName}", 
                        processedWorksheets, totalWorksheets, sheetName);

                    // Get the used range to determine actual data boundaries
                    var usedRange = worksheet.RangeUsed();
                    // RangeUsed returns null when the sheet has no used cells. The sheet still
                    // gets an empty result, so its name appears in the output.
                    if (usedRange == null)
                    {
                        _logger.LogWarning("Worksheet '{SheetName}' is empty, skipping", sheetName);
                        result[sheetName] = sheetResult;
                        continue;
                    }

                    // All bounds come from the used range, not the sheet. A table starting at C4
                    // has its headers read from row 4 and its columns from C onward, and the rows
                    // above and columns to its left are ignored.
                    var firstRow = usedRange.FirstRow();
                    var lastRow = usedRange.LastRow();
                    var firstColumn = usedRange.FirstColumn();
                    var lastColumn = usedRange.LastColumn();

                    _logger.LogDebug("Worksheet '{SheetName}' range: Row {FirstRow}-{LastRow}, Column {FirstCol}-{LastCol}", 
                        sheetName, firstRow.RowNumber(), lastRow.RowNumber(), 
                        firstColumn.ColumnNumber(), lastColumn.ColumnNumber());

                    // Extract headers from the first row of the used range
                    _logger.LogDebug("Extracting column headers from worksheet '{SheetName}'", sheetName);
                    var headerRow = firstRow;
                    var columnCount = 0;
                    var emptyHeaderCount = 0;
                    // Maps a sheet column number to an index in sheetResult.Columns. For example,
                    // headers 'Id', blank and 'Title' in columns 2, 3 and 4 give {2:0, 4:1}.
                    var columnPositions = new Dictionary<int, int>();
                    
                    for (int col = firstColumn.ColumnNumber(); col <= lastColumn.ColumnNumber(); col++)
                    {
                        var headerCell = worksheet.Cell(headerRow.RowNumber(), col);
                        var headerValue = headerCell.GetString()?.Trim();
                        
                        // Every kept header becomes a plain optional text column, whatever values
                        // sit below it. Duplicate header text yields two columns with the same
                        // Name, and in each row both write to the same Fields key, the right-hand
                        // column last.
                        if (!string.IsNullOrWhiteSpace(headerValue))
                        {
                            var columnInfo = new ColumnInfo
                            {
                                Name = headerValue,
                                DisplayName = headerValue,
                                DataType = "string",
                                Type = "text",
                                IsRequired = false,
                                CanBeDeleted = true,
                                IsSystemColumn = false
                            };
                            
                            columnPositions[col] = sheetResult.Columns.Count;
                            sheetResult.Columns.Add(columnInfo);
                            columnCount++;
                            _logger.LogDebug("Added column '{ColumnName}' (position {ColumnIndex}) to worksheet '{SheetName}'", 
                                headerValue, col, sheetName);
                        }
                        else
                        {
                            emptyHeaderCount++;
                            _logger.LogDebug("Empty header found at column {ColumnIndex} in worksheet '{SheetName}'", col, sheetName);
                        }
                    }

                    _logger.LogInformation("Worksheet '{SheetName}' has {ColumnCount} columns ({EmptyHeaders} empty headers)", 
                        sheetName, columnCount, emptyHeaderCount);

                    // Process data rows (starting from the row after headers)
                    var itemCount = 0;
                    var emptyRowCount = 0;
                    // Counts every row after the header in the used range, blank ones included. A
                    // used range one row tall gives 0, so the loop below adds no items and the
                    // sheet has columns only.
                    var totalDataRows = lastRow.RowNumber() - headerRow.RowNumber();
                    var dataTypeStats = new Dictionary<string, int>();
                    
                    _logger.LogInformation("Processing {TotalRows} data rows for worksheet '{SheetName}'", 
                        totalDataRows, sheetName);

                    // Uses absolute sheet row numbers, so item.ExcelRowNumber matches the row a
                    // user sees in the workbook.
                    for (int row = headerRow.RowNumber() + 1; row <= lastRow.RowNumber(); row++)
                    {
                        var item = new ItemInfo();
                        var hasData = false;
                        var cellsWithData = 0;
                        
                        // Set the Excel row number for tracking (1-based indexing)
                        item.ExcelRowNumber = row;

                        // Walks the full used width, not just the mapped columns, so a value under
                        // a blank header still marks the row as having data. If nothing else in
                        // that row is filled, it is kept as an item whose stored fields are all
                        // null.
                        for (int col = firstColumn.ColumnNumber(); col <= lastColumn.ColumnNumber(); col++)
                        {
                            var cell = worksheet.Cell(row, col);
                            
                            // Check if this row has any data
                            if (!cell.IsEmpty())
                            {
                                hasData = true;
                                cellsWithData++;
                            }

                            // Map the cell to the corresponding column name
                            var columnIndex = columnPositions.TryGetValue(col, out var position) ? position : -1;
                            // The columns list holds only non-blank headers, in sheet order. The
                            // index is the sheet column's position in that list. Cells under a
                            // blank header are counted for hasData but never stored.
                            if (columnIndex >= 0 && columnIndex < sheetResult.Columns.Count)
                            {
                                var columnName = sheetResult.Columns[columnIndex].Name;
                                object? cellValue = null;
                                
                                // Empty cells skip conversion and leave cellValue null. The null
                                // is still stored below, so each kept item has one key per
                                // distinct header.
                                if (!cell.IsEmpty())
                                {
                                    // Track data type usage
                                    var dataType = cell.DataType.ToString();
                                    // Keys are the data type enum names, counted only for
                                    // non-empty cells under a named header. The counts feed the
                                    // Debug summary after the sheet.
                                    if (!dataTypeStats.ContainsKey(dataType))
                                        dataTypeStats[dataType] = 0;
                                    dataTypeStats[dataType]++;

                                    // Convert cell value to appropriate type with enhanced error handling
                                    try
                                    {
                                        // Numbers come back as double, booleans as bool and dates
                                        // as DateTime, and every other type falls to GetString. A
                                        // value therefore keeps its workbook type rather than
                                        // being re-parsed from text.
                                        cellValue = cell.DataType switch
                                        {
                                            XLDataType.Number => cell.GetDouble(),
                                            XLDataType.Boolean => cell.GetBoolean(),
                                            XLDataType.DateTime => cell.GetDateTime(),
                                            _ => cell.GetString()
                                        };
                                    }
                                    catch (Exception ex)
                                    {
                                        // Fallback to string if conversion fails
                                        _logger.LogWarning("Error converting cell value at row {Row}, column {Column} in worksheet '{SheetName}': {Error}. Using string fallback.", 
                                            row, col, sheetName, ex.Message);
                                        // If the typed getter throws, the text form is stored and
                                        // the row continues. The stat above has already counted
                                        // the original type.
                                        cellValue = cell.GetString();
                                    }
                                }

                                if (columnName != null)
                                {
                                    item.Fields[columnName] = cellValue;
                                }
                            }
                        }

                        // Only add non-empty rows
                        if (hasData)
                        {
                            // Rows whose cells in the used width are all empty are counted and
                            // dropped. Because each kept item holds its row number, the dropped
                            // rows show as gaps.
                            sheetResult.Items.Add(item);
                            itemCount++;
                        }
                        else
                        {
                            emptyRowCount++;
                        }

                        // Log progress for large worksheets
                        if (totalDataRows > 1000 && (row % 500 == 0))
                        {
                            // Only sheets with more than 1000 data rows log progress, and the
                            // modulo uses the absolute sheet row, so the log fires at rows 500,
                            // 1000 and so on. For example, a header at row 2 and a last row of
                            // 2002 give 2000 data rows, and at row 1000 the progress is 998 / 2000
                            // * 100 = 49.9%.
                            var progress = (double)(row - headerRow.RowNumber()) / totalDataRows * 100;
                            _logger.LogInformation("Progress for worksheet '{SheetName}': {Progress:F1}% ({ProcessedRows}/{TotalRows} rows processed)", 
                                sheetName, progress, row - headerRow.RowNumber(), totalDataRows);
                        }
                    }

                    worksheetStopwatch.Stop();
                    
                    // Built for every sheet but written only when at least one typed value was
                    // seen and Debug is enabled. It reads, for example, 'Number: 120, Text: 40'.
                    var dataTypeSummary = string.Join(", ", dataTypeStats.Select(kvp => $"{kvp.Key}: {kvp.Value}"));
                    _logger.LogInformation("Worksheet '{SheetName}' processed successfully in {ProcessingTime}ms. Items: {ItemCount}, Columns: {ColumnCount}, Empty rows: {EmptyRows}", 
                        sheetName, worksheetStopwatch.ElapsedMilliseconds, itemCount, columnCount, emptyRowCount);
                    
                    if (dataTypeStats.Any())
                    {
                        _logger.LogDebug("Data type distribution for worksheet '{SheetName}': {DataTypeSummary}", 
                            sheetName, dataTypeSummary);
                    }

                    result[sheetName] = sheetResult;
                }

                stopwatch.Stop();
                // Totals are summed over every stored sheet, and empty sheets contribute zero.
                var totalItems = result.Values.Sum(sheet => sheet.Items.Count);
                var totalColumns = result.Values.Sum(sheet => sheet.Columns.Count);
                
                // Suggest garbage collection to free memory
                var memoryBefore = GC.GetTotalMemory(false);
                // GetTotalMemory(false) reads the heap size without collecting. After GC.Collect,
                // GetTotalMemory(true) waits for collection to settle, and the difference is
                // logged only at Debug. None of this changes the returned data.
                GC.Collect();
                var memoryAfter = GC.GetTotalMemory(true);
                var memoryFreed = memoryBefore - memoryAfter;
                
                _logger.LogInformation("Excel file import completed successfully in {TotalTime}ms. Processed {WorksheetCount} worksheets, {TotalItems} items, {TotalColumns} columns", 
                    stopwatch.ElapsedMilliseconds, result.Count, totalItems, totalColumns);
                _logger.LogDebug("Memory usage: {MemoryUsed} bytes freed after processing", memoryFreed);

                return await Task.FromResult(result);
            }
            catch (Exception ex)
            {
                // Logs the exception with the elapsed time, then the bare throw below rethrows it
                // with its stack trace intact, so callers see the original type. The type checks
                // that follow only add a hint line to the log.
                stopwatch.Stop();
                _logger.LogError(ex, "Error occurred while importing Excel file '{FilePath}' after {ElapsedTime}ms. Error: {ErrorMessage}", 
                    excelFilePath, stopwatch.ElapsedMilliseconds, ex.Message);
                
                // Log specific error details for common issues
                if (ex is FileNotFoundException)
                {
                    _logger.LogError("File not found error - verify file path and permissions");
                }
                else if (ex is UnauthorizedAccessException)
                {
                    _logger.LogError("Access denied - verify file permissions and antivirus settings");
                }
                else if (ex is OutOfMemoryException)
                {
                    _logger.LogError("Out of memory - Excel file may be too large for current system resources");
                }
                else if (ex is InvalidOperationException)
                {
                    _logger.LogError("Invalid operation - Excel file may be corrupted or in use by another application");
                }
                
                throw;
            }
        }

        /// <summary>
        /// Reads a CSV (.csv) file and converts it into a SharePoint import structure using CsvHelper.
        /// Handles proper RFC 4180 CSV parsing including quoted fields, embedded commas, and escaped quotes.
        /// </summary>
        /// <param name="csvFilePath">
        /// Path to the CSV file to import. Must point to a valid .csv file with proper CSV structure.
        /// </param>
        /// <returns>Dictionary containing one entry mapping the file name to the corresponding ListColumnsAndItemsResult</returns>
        /// <exception cref="FileNotFoundException">Thrown when csvFilePath doesn't exist</exception>
        /// <exception cref="ArgumentException">Thrown when csvFilePath is null or empty</exception>
        public async Task<Dictionary<string, ListColumnsAndItemsResult>> ImportCSVFileAsync(string csvFilePath)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.LogInformation("Starting CSV file import process for file: {FilePath}", csvFilePath);

            if (string.IsNullOrWhiteSpace(csvFilePath))
            {
                _logger.LogError("CSV file path is null or empty");
                throw new ArgumentException("CSV file path cannot be null or empty", nameof(csvFilePath));
            }

            if (!System.IO.File.Exists(csvFilePath))
            {
                _logger.LogError("CSV file not found: {FilePath}", csvFilePath);
                throw new FileNotFoundException($"CSV file not found: {csvFilePath}");
            }

            var fileInfo = new FileInfo(csvFilePath);
            _logger.LogInformation("CSV file found. Size: {FileSize} bytes ({FileSizeMB:F2} MB), Last modified: {LastModified}", 
                fileInfo.Length, fileInfo.Length / (1024.0 * 1024.0), fileInfo.LastWriteTime);

            var result = new Dictionary<string, ListColumnsAndItemsResult>();
            var sheetResult = new ListColumnsAndItemsResult();
            // The only key in the result is the file name without directory or extension, so
            // 'data/orders.csv' gives 'orders'.
            var sheetName = Path.GetFileNameWithoutExtension(csvFilePath);
            
            try
            {
                _logger.LogDebug("Opening CSV file with CsvHelper");
                // InvariantCulture fixes the delimiter as a comma whatever the machine settings.
                // Trim strips spaces around unquoted fields, MissingFieldFound = null lets records
                // shorter than the header be read without an exception, and BadDataFound = null
                // stops malformed quoting from failing the read.
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    HasHeaderRecord = true,
                    TrimOptions = CsvHelper.Configuration.TrimOptions.Trim,
                    MissingFieldFound = null,
                    BadDataFound = null
                };

                // Reader and parser are disposed whenever the method returns or throws, including
                // on the early empty-file return.
                using var reader = new StreamReader(csvFilePath);
                using var csv = new CsvReader(reader, config);

                // Check if file is empty
                if (!await csv.ReadAsync())
                {
                    // The first ReadAsync loads the header record, so false means the file holds
                    // no records at all. The single entry is then returned with no columns and no
                    // items.
                    _logger.LogWarning("CSV file '{SheetName}' is empty, returning empty result", sheetName);
                    result[sheetName] = sheetResult;
                    return result;
                }

                // Read headers
                csv.ReadHeader();
                // Blank entries are kept so positions line up with field indexes in each record.
                // Blanks are filtered only when building columns and values.
                var headers = csv.HeaderRecord ?? Array.Empty<string>();

                _logger.LogDebug("Extracting column headers from CSV '{SheetName}'", sheetName);
                var columnCount = 0;
                var emptyHeaderCount = 0;

                foreach (var headerValue in headers)
                {
                    // Uses the same column template as the Excel path: every named header becomes
                    // an optional text column, and duplicate names produce duplicate columns.
                    var trimmedHeader = headerValue?.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmedHeader))
                    {
                        var columnInfo = new ColumnInfo
                        {
                            Name = trimmedHeader,
                            DisplayName = trimmedHeader,
                            DataType = "string",
                            Type = "text",
                            IsRequired = false,
                            CanBeDeleted = true,
                            IsSystemColumn = false
                        };

                        sheetResult.Columns.Add(columnInfo);
                        columnCount++;
                        _logger.LogDebug("Added column '{ColumnName}' to CSV '{SheetName}'", trimmedHeader, sheetName);
                    }
                    else
                    {
                        emptyHeaderCount++;
                        _logger.LogDebug("Empty header found in CSV '{SheetName}'", sheetName);
                    }
                }

                _logger.LogInformation("CSV '{SheetName}' has {ColumnCount} columns ({EmptyHeaders} empty headers)", 
                    sheetName, columnCount, emptyHeaderCount);

                // Process data rows
                var itemCount = 0;
                var emptyRowCount = 0;
                var dataTypeStats = new Dictionary<string, int>();
                // Counts records returned by the reader, not physical lines, so it matches the
                // file line only when every record sits on exactly one line. The first data record
                // gets 2.
                var rowNumber = 1; // The header is row 1

                while (await csv.ReadAsync())
                {
                    rowNumber++;
                    var item = new ItemInfo();
                    // Stored under the same property as in the Excel path, so both sources report
                    // row numbers the same way.
                    item.ExcelRowNumber = rowNumber;
                    var hasData = false;

                    for (int col = 0; col < headers.Length; col++)
                    {
                        // Read raw string to check if the field is actually empty
                        var rawValue = csv.GetField(col);
                        
                        // The header count bounds the loop, so extra fields in a long record are
                        // ignored. Because of the Trim setting, an unquoted field of only spaces
                        // arrives empty and does not count as data.
                        if (!string.IsNullOrEmpty(rawValue))
                        {
                            hasData = true;
                        }

                        // As in the Excel path, fields under a blank header are skipped and the
                        // others take the header of their own file column.
                        if (!string.IsNullOrWhiteSpace(headers[col]))
                        {
                            // Trimmed again so the key matches the Name of the column built from
                            // this header.
                            var columnName = headers[col].Trim();
                            object? value = null;

                            if (!string.IsNullOrEmpty(rawValue))
                            {
                                // Empty fields store null without inference. The others go through
                                // the bool, number, date and text checks in InferCsvFieldValue.
                                value = InferCsvFieldValue(rawValue, dataTypeStats, rowNumber, col, sheetName);
                            }

                            if (columnName != null)
                            {
                                item.Fields[columnName] = value;
                            }
                        }
                    }

                    if (hasData)
                    {
                        // Records with no non-empty field are counted and dropped. The kept items
                        // keep their rowNumber, so a gap shows where a record was skipped.
                        sheetResult.Items.Add(item);
                        itemCount++;
                    }
                    else
                    {
                        emptyRowCount++;
                    }

                    if (itemCount > 0 && (itemCount % 500 == 0))
                    {
                        // Progress is tied to kept items, not records read, and logs at 500, 1000
                        // and so on. No percentage is given because the total record count is not
                        // known without reading the whole file.
                        _logger.LogInformation("Progress for CSV '{SheetName}': {ProcessedRows} rows processed", 
                            sheetName, itemCount);
                    }
                }

                var dataTypeSummary = string.Join(", ", dataTypeStats.Select(kvp => $"{kvp.Key}: {kvp.Value}"));

                _logger.LogInformation("CSV '{SheetName}' processed successfully. Items: {ItemCount}, Columns: {ColumnCount}, Empty rows: {EmptyRows}", 
                    sheetName, itemCount, columnCount, emptyRowCount);

                if (dataTypeStats.Any())
                {
                    _logger.LogDebug("Data type distribution for CSV '{SheetName}': {DataTypeSummary}", 
                        sheetName, dataTypeSummary);
                }

                // Written only after every record is read. An exception in the loop skips this
                // line, and the rethrow means no partial result is returned.
                result[sheetName] = sheetResult;

                stopwatch.Stop();
                // There is a single entry, so these sums equal this file's item and column counts.
                var totalItems = result.Values.Sum(sheet => sheet.Items.Count);
                var totalColumns = result.Values.Sum(sheet => sheet.Columns.Count);

                // Suggest garbage collection to free memory
                var memoryBefore = GC.GetTotalMemory(false);
                GC.Collect();
                var memoryAfter = GC.GetTotalMemory(true);
                var memoryFreed = memoryBefore - memoryAfter;

                _logger.LogInformation("CSV file import completed successfully in {TotalTime}ms. Processed {TotalItems} items, {TotalColumns} columns", 
                    stopwatch.ElapsedMilliseconds, totalItems, totalColumns);
                _logger.LogDebug("Memory usage: {MemoryUsed} bytes freed after processing", memoryFreed);

                return result;
            }
            catch (Exception ex)
            {
                // Same logging and rethrow as the Excel path, but without a hint for
                // InvalidOperationException.
                stopwatch.Stop();
                _logger.LogError(ex, "Error occurred while importing CSV file '{FilePath}' after {ElapsedTime}ms. Error: {ErrorMessage}", 
                    csvFilePath, stopwatch.ElapsedMilliseconds, ex.Message);

                // Log specific error details for common issues
                if (ex is FileNotFoundException)
                {
                    _logger.LogError("File not found error - verify file path and permissions");
                }
                else if (ex is UnauthorizedAccessException)
                {
                    _logger.LogError("Access denied - verify file permissions and antivirus settings");
                }
                else if (ex is OutOfMemoryException)
                {
                    _logger.LogError("Out of memory - CSV file may be too large for current system resources");
                }

                throw;
            }
        }

        /// <summary>
        /// Reads column headers and the first data row of a CSV file and infers a <see cref="InferredFileColumnType"/> per column name.
        /// Does not load the full file into memory.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, InferredFileColumnType>> GetCsvColumnInferredTypesFromFirstDataRowAsync(
            string csvFilePath,
            CancellationToken cancellationToken = default)
        {
            // Stops after the header and one data record, whatever the file size. The returned
            // keys compare case-insensitively, so headers such as 'Name' and 'NAME' share one
            // entry.
            _logger.LogDebug("Inferring CSV column types from first data row: {File}", Path.GetFileName(csvFilePath));

            if (string.IsNullOrWhiteSpace(csvFilePath))
                throw new ArgumentException("CSV file path cannot be null or empty", nameof(csvFilePath));

            if (!System.IO.File.Exists(csvFilePath))
                throw new FileNotFoundException($"CSV file not found: {csvFilePath}");

            // Same reader settings as the full CSV import, so headers are trimmed the same way.
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                TrimOptions = CsvHelper.Configuration.TrimOptions.Trim,
                MissingFieldFound = null,
                BadDataFound = null
            };

            using var reader = new StreamReader(csvFilePath);
            using var csv = new CsvReader(reader, config);

            if (!await csv.ReadAsync().ConfigureAwait(false))
            {
                // No records at all gives an empty map rather than an exception.
                _logger.LogDebug("CSV has no header row for type inference: {File}", Path.GetFileName(csvFilePath));
                return new Dictionary<string, InferredFileColumnType>(StringComparer.OrdinalIgnoreCase);
            }

            csv.ReadHeader();
            var headers = csv.HeaderRecord ?? Array.Empty<string>();
            var headerList = new List<string>();
            foreach (var h in headers)
            {
                // Cancellation is checked only between headers and between columns below. The
                // ReadAsync calls are not given the token.
                cancellationToken.ThrowIfCancellationRequested();
                var trimmed = h?.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                    headerList.Add(trimmed);
            }

            var inferredTypes = new Dictionary<string, InferredFileColumnType>(StringComparer.OrdinalIgnoreCase);
            if (headerList.Count == 0)
            {
                // Headers that are present but all blank give an empty map, the same as an empty
                // file.
                _logger.LogDebug(
                    "CSV has no column headers for type inference: {File}",
                    Path.GetFileName(csvFilePath));
                return inferredTypes;
            }

            if (!await csv.ReadAsync().ConfigureAwait(false))
            {
                // A header with no data record maps every named column to Empty.
                foreach (var t in headerList)
                    inferredTypes[t] = InferredFileColumnType.Empty;

                _logger.LogDebug(
                    "CSV type inference (no data row): {ColumnCount} column(s), all Empty for {File}",
                    inferredTypes.Count,
                    Path.GetFileName(csvFilePath));
                return inferredTypes;
            }

            foreach (var name in headerList)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Looks the field up by header name. When the lookup fails, raw keeps its default
                // null, and that null is passed to the inference as is.
                csv.TryGetField<string>(name, out var raw);
                // Only the first data record's value decides each column's type. Later records are
                // never read, so a column with an empty first value is judged from that empty
                // value.
                inferredTypes[name] = SourceColumnTypeInference.InferFromString(raw);
            }

            _logger.LogDebug(
                "CSV type inference complete: {ColumnCount} column(s) for {File}",
                inferredTypes.Count,
                Path.GetFileName(csvFilePath));
            return inferredTypes;
        }

        /// <summary>
        /// Returns the trimmed, non-blank header names in file order, duplicates included, and an
        /// empty file gives an empty array. These are the same names the full CSV import turns into
        /// columns, read without touching any data record.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetCsvColumnHeadersAsync(
            string csvFilePath,
            CancellationToken cancellationToken = default)
        {
            _logger.LogDebug("Reading CSV column headers: {File}", Path.GetFileName(csvFilePath));

            if (string.IsNullOrWhiteSpace(csvFilePath))
                throw new ArgumentException("CSV file path cannot be null or empty", nameof(csvFilePath));

            if (!System.IO.File.Exists(csvFilePath))
                throw new FileNotFoundException($"CSV file not found: {csvFilePath}");

            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                TrimOptions = CsvHelper.Configuration.TrimOptions.Trim,
                MissingFieldFound = null,
                BadDataFound = null
            };

            using var reader = new StreamReader(csvFilePath);
            using var csv = new CsvReader(reader, config);

            if (!await csv.ReadAsync())
            {
                _logger.LogDebug("CSV has no header row: {File}", Path.GetFileName(csvFilePath));
                return Array.Empty<string>();
            }

            csv.ReadHeader();
            var headers = csv.HeaderRecord ?? Array.Empty<string>();
            var result = new List<string>();
            foreach (var h in headers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var trimmed = h?.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                    result.Add(trimmed);
            }

            _logger.LogDebug("CSV column headers read: {Count} from {File}", result.Count, Path.GetFileName(csvFilePath));
            return result;
        }

        /// <summary>
        /// Converts one non-empty CSV field by trying bool, then number, then date, and returns the
        /// raw string if none fits. Each outcome adds one to dataTypeStats under Boolean, Number,
        /// DateTime or Text.
        /// </summary>
        private object? InferCsvFieldValue(string rawValue, Dictionary<string, int> dataTypeStats, int row, int col, string sheetName)
        {
            try
            {
                // Bool
                if (bool.TryParse(rawValue, out var boolVal))
                {
                    // bool.TryParse accepts only true or false, in any letter case, so '1' or
                    // 'yes' fall through to the number and text checks.
                    IncrementStat(dataTypeStats, "Boolean");
                    return boolVal;
                }

                // Number
                if (double.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var numVal))
                {
                    // NumberStyles.Any allows thousands separators, exponents, parentheses and
                    // signs, so '1,234.5' gives 1234.5, '1e3' gives 1000 and '(5)' gives -5. A
                    // code like '007' becomes 7. Because this check runs before the date check,
                    // purely numeric strings are never read as dates.
                    IncrementStat(dataTypeStats, "Number");
                    return numVal;
                }

                // DateTime
                if (DateTime.TryParse(rawValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateVal) ||
                    DateTime.TryParse(rawValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateVal))
                {
                    // The invariant culture is tried first and the machine's current culture
                    // second, so a string the invariant culture rejects may still parse as a date.
                    // In that case the result depends on the machine running the import.
                    IncrementStat(dataTypeStats, "DateTime");
                    return dateVal;
                }

                // String
                IncrementStat(dataTypeStats, "Text");
                // Anything not taken by the three checks is stored as the original string, with
                // the Trim setting already applied by the reader.
                return rawValue;
            }
            catch (Exception ex)
            {
                // On any exception the raw text is kept and counted as Text, so one field never
                // stops the import.
                _logger.LogWarning("Error converting cell value at row {Row}, column {Column} in CSV '{SheetName}': {Error}. Using string fallback.", 
                    row, col, sheetName, ex.Message);
                IncrementStat(dataTypeStats, "Text");
                return rawValue;
            }
        }

        /// <summary>
        /// Adds one to the count for key, creating the entry at zero first. Every branch of
        /// InferCsvFieldValue uses it.
        /// </summary>
        private static void IncrementStat(Dictionary<string, int> stats, string key)
        {
            if (!stats.ContainsKey(key))
                stats[key] = 0;
            stats[key]++;
        }
    }
}
