/*
 * Exports SharePoint list items to an XLSX or CSV file. ExportListAsync checks the options, loads
 * the list's columns through the import service, resolves which to export, downloads the items
 * with progress, and filters them by id and row limit. It then builds unique headers and hands the
 * rows to WriteXlsx or WriteCsv, which write to a ".tmp" sibling that is moved over the output
 * path only after writing succeeds. Both writers share GetValue and the same layout: item id
 * first, then the resolved columns in order. Progress phases arrive in the order LoadingColumns,
 * DownloadingItems, WritingFile (repeated), Completed.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Telrenor.SharePointImport.Models;
using GarveRa.Services.Services.Import;

namespace GarveRa.Services.Services.Export;

/// <summary>
/// Streaming-free (in-memory) export of SharePoint list items to Excel (XLSX) or CSV, written to a local path the user picks.
/// Column definitions and the dataset are loaded via Graph + <see cref="IImportService"/>; no file dialogs in this class.
/// </summary>
public sealed class ExportService : IExportService
{
    /// <summary>
    /// Header of the leading item-id column; BuildHeaders seeds its used-name set with it, so a
    /// list column whose display name is "ID" (any casing) gets a suffixed header.
    /// </summary>
    private const string IdHeader = "ID";
    // Only the first rows drive column width, so huge lists stay fast.
    private const int AutoFitSampleRows = 500;

    private readonly IImportService _importService;
    private readonly Microsoft.Extensions.Logging.ILogger<ExportService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExportService"/> class.
    /// </summary>
    public ExportService(IImportService importService, Microsoft.Extensions.Logging.ILogger<ExportService> logger)
    {
        _importService = importService ?? throw new ArgumentNullException(nameof(importService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ColumnInfo>> GetExportableColumnsAsync(
        string accessToken,
        string siteId,
        string listId,
        bool includeSystemColumns = false,
        CancellationToken cancellationToken = default)
    {
        // The token is not passed to the column fetch; it is checked only after the fetch returns.
        var all = await _importService.GetListColumnsAsync(accessToken, siteId, listId, false).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // With includeSystemColumns true every column is kept; otherwise system columns are
        // dropped.
        return all.Where(c => includeSystemColumns || !c.IsSystemColumn).ToList();
    }

    /// <inheritdoc />
    public async Task<ExportResult> ExportListAsync(
        string accessToken,
        ExportOptions options,
        IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.SiteId)) { throw new ArgumentException("SiteId is required.", nameof(options)); }
        if (string.IsNullOrWhiteSpace(options.ListId)) { throw new ArgumentException("ListId is required.", nameof(options)); }
        if (string.IsNullOrWhiteSpace(options.OutputPath)) { throw new ArgumentException("OutputPath is required.", nameof(options)); }
        // A null MaxRows passes this check, and zero is allowed, which produces a file with only
        // the header row.
        if (options.MaxRows is < 0) { throw new ArgumentException("MaxRows cannot be negative.", nameof(options)); }

        var sw = Stopwatch.StartNew();
        progress?.Report(new ExportProgress(ExportPhase.LoadingColumns, 0, null));

        var allColumns = await _importService.GetListColumnsAsync(accessToken, options.SiteId, options.ListId, false).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // ResolveColumns throws on unknown requested names, so an empty result can only come from
        // the default selection, for example a list whose columns are all system columns while
        // IncludeSystemColumns is false.
        var columns = ResolveColumns(allColumns, options);
        if (columns.Count == 0)
        {
            throw new InvalidOperationException("No columns selected for export.");
        }

        // Wraps tuple progress from the download into DownloadingItems reports, invoked
        // synchronously on the thread that reports.
        var itemProgress = progress == null
            ? null
            : new InlineProgress<(int Done, int? Total)>(t => progress.Report(new ExportProgress(ExportPhase.DownloadingItems, t.Done, t.Total)));

        var items = await _importService.GetAllListItemsWithProgressAsync(
            accessToken, options.SiteId, options.ListId, itemProgress, cancellationToken, true).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        IEnumerable<ItemInfo> filtered = items;
        if (options.ItemIds != null)
        {
            // An empty but non-null ItemIds set matches nothing, so zero rows are written;
            // matching uses the set's own comparer.
            filtered = filtered.Where(i => options.ItemIds.Contains(i.Id));
        }

        var matched = filtered.ToList();
        // Example: 1200 matched items with MaxRows 1000 gives 1000 written rows, and ExportResult
        // then shows RowsSkippedByLimit 200.
        var toWrite = options.MaxRows is { } limit ? matched.Take(limit).ToList() : matched;

        var headers = BuildHeaders(columns);

        // Write to a sibling temp file and move into place only on success, so a failed export
        // never destroys a previous export of that name.
        var directory = Path.GetDirectoryName(Path.GetFullPath(options.OutputPath));
        // A directory of null or empty skips creation; otherwise the folder is created so the temp
        // file can be opened in it.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temp file sits next to the target, for example "out.xlsx.tmp" for "out.xlsx", so the
        // final move stays in the same directory.
        var tempPath = options.OutputPath + ".tmp";
        try
        {
            if (options.Format == ExportFormat.Xlsx)
            {
                WriteXlsx(tempPath, options.SheetName, headers, columns, toWrite, progress, cancellationToken);
            }
            else
            {
                WriteCsv(tempPath, headers, columns, toWrite, progress, cancellationToken);
            }

            // Replaces any existing file at the output path only after the writer returned without
            // throwing.
            System.IO.File.Move(tempPath, options.OutputPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone; it remains only when writing or
            // moving threw or was cancelled. A failed delete is only logged, so the original
            // exception still propagates.
            if (System.IO.File.Exists(tempPath))
            {
                try { System.IO.File.Delete(tempPath); }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not delete temp export file {Path}", tempPath); }
            }
        }

        sw.Stop();
        // Completed reports Done and Total both as the number of rows written.
        progress?.Report(new ExportProgress(ExportPhase.Completed, toWrite.Count, toWrite.Count));
        _logger.LogInformation(
            "Exported {Rows} of {Matched} rows ({Columns} columns) from list {ListId} to {Path} in {Elapsed} ms",
            toWrite.Count, matched.Count, columns.Count, options.ListId, options.OutputPath, sw.ElapsedMilliseconds);

        // Duration comes from the stopwatch started before column loading, so it covers loading,
        // downloading and writing.
        return new ExportResult
        {
            FilePath = options.OutputPath,
            RowsExported = toWrite.Count,
            RowsMatched = matched.Count,
            ColumnCount = columns.Count,
            Duration = sw.Elapsed
        };
    }

    private static List<ColumnInfo> ResolveColumns(IReadOnlyList<ColumnInfo> all, ExportOptions options)
    {
        // An explicit column list ignores IncludeSystemColumns; requested system columns are
        // exported.
        if (options.ColumnNames is { Count: > 0 } requested)
        {
            // Grouping case-insensitively and taking the first of each group keeps ToDictionary
            // from throwing when two column names differ only by case.
            var byName = all.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var missing = requested.Where(n => !byName.ContainsKey(n)).ToList();
            if (missing.Count > 0)
            {
                throw new ArgumentException("Columns not found in the list: " + string.Join(", ", missing), nameof(options));
            }

            // Output order follows the request, not the list. Example: ["Title", "title",
            // "Status"] resolves to the Title and Status columns.
            return requested.Distinct(StringComparer.OrdinalIgnoreCase).Select(n => byName[n]).ToList();
        }

        return all.Where(c => options.IncludeSystemColumns || !c.IsSystemColumn).ToList();
    }

    private static List<string> BuildHeaders(IReadOnlyList<ColumnInfo> columns)
    {
        var headers = new List<string> { IdHeader };
        var used = new HashSet<string>(headers, StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            // A blank display name falls back to the internal name.
            var header = string.IsNullOrWhiteSpace(column.DisplayName) ? column.Name : column.DisplayName;
            if (!used.Add(header))
            {
                // Example: two columns displayed as "Status" with internal names Status and
                // Status0 give "Status" and "Status (Status0)"; if that is also taken, "Status
                // (Status0) #2", then "#3", and so on.
                header = $"{header} ({column.Name})";
                var n = 2;
                var candidate = header;
                // (name) may itself collide with another column, so keep bumping until it is unique.
                while (!used.Add(candidate)) { candidate = $"{header} #{n++}"; }
                header = candidate;
            }

            headers.Add(header);
        }

        return headers;
    }

    // Raw field value; falls back to the *LookupId value if the display name is absent (mirrors the import designer).
    private static object? GetValue(ItemInfo item, ColumnInfo column)
    {
        // Looks up the internal name first, then the name plus "LookupId"; if neither is present
        // the result is null, which becomes an empty cell or empty CSV field.
        if (item.Fields.TryGetValue(column.Name, out var v))
        {
            return v;
        }

        return item.Fields.TryGetValue(column.Name + "LookupId", out var lookup) ? lookup : null;
    }

    private static void WriteXlsx(
        string path,
        string sheetName,
        IReadOnlyList<string> headers,
        IReadOnlyList<ColumnInfo> columns,
        IReadOnlyList<ItemInfo> rows,
        IProgress<ExportProgress>? progress,
        CancellationToken ct)
    {
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        // Sanitized because Excel rejects some characters and names over 31 characters.
        var sheet = workbook.Worksheets.Add(SanitizeSheetName(sheetName));

        for (var c = 0; c < headers.Count; c++)
        {
            // Cells are 1-based; row 1 holds the headers.
            sheet.Cell(1, c + 1).Value = headers[c];
        }

        for (var r = 0; r < rows.Count; r++)
        {
            // Check cancellation but report only every 256 rows: this loop is the hot path for large exports.
            if ((r & 255) == 0)
            {
                // Fires at r = 0, 256, 512 and so on; Done is the number of rows already written
                // before this one.
                ct.ThrowIfCancellationRequested();
                progress?.Report(new ExportProgress(ExportPhase.WritingFile, r, rows.Count));
            }

            var item = rows[r];
            // Data starts at row 2 under the header; column 1 holds the item id and list column c
            // goes to c + 2, matching the header order.
            var rowIndex = r + 2;
            SetCell(sheet.Cell(rowIndex, 1), item.Id);
            for (var c = 0; c < columns.Count; c++)
            {
                SetCell(sheet.Cell(rowIndex, c + 2), GetValue(item, columns[c]));
            }
        }

        sheet.Range(1, 1, 1, headers.Count).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        if (rows.Count > 0)
        {
            // The filter range covers the header and every data row, and is set only when there is
            // at least one data row.
            sheet.Range(1, 1, rows.Count + 1, headers.Count).SetAutoFilter();
        }

        // Widths are measured from at most the first 500 rows; for 10000 rows only rows 1 to 500
        // are sampled.
        sheet.Columns(1, headers.Count).AdjustToContents(1, Math.Min(rows.Count + 1, AutoFitSampleRows));

        // Last cancellation point before saving; FileMode.Create truncates any leftover temp file.
        ct.ThrowIfCancellationRequested();
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        workbook.SaveAs(output);
    }

    private static void SetCell(ClosedXML.Excel.IXLCell cell, object? value)
    {
        // Null leaves the cell blank.
        if (value == null)
        {
            return;
        }

        switch (value)
        {
            case string s:
                cell.SetValue(s);
                break;
            case bool b:
                cell.SetValue(b);
                break;
            case int i:
                cell.SetValue(i);
                break;
            case long l:
                cell.SetValue(l);
                break;
            case double d:
                cell.SetValue(d);
                break;
            case decimal m:
                cell.SetValue(m);
                break;
            case DateTime dt:
                cell.SetValue(dt);
                cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
                break;
            case DateTimeOffset dto:
                // The offset is dropped: the cell shows the UTC time as a plain date value.
                cell.SetValue(dto.UtcDateTime);
                cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
                break;
            default:
                // Types not matched above, such as float or short, are written as
                // invariant-culture text rather than numbers.
                cell.SetValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
                break;
        }
    }

    private static string SanitizeSheetName(string name)
    {
        char[] invalid = ['\\', '/', '?', '*', '[', ']', ':'];
        // Removes the characters Excel forbids and trims apostrophes and spaces; for example
        // "Q1/Q2 [draft]" becomes "Q1Q2 draft".
        var cleaned = new string((name ?? string.Empty).Where(ch => !invalid.Contains(ch)).ToArray()).Trim('\'', ' ');
        if (cleaned.Length == 0)
        {
            cleaned = "Export";
        }

        // Cuts to Excel's 31-character sheet-name limit.
        return cleaned.Length <= 31 ? cleaned : cleaned[..31];
    }

    private static void WriteCsv(
        string path,
        IReadOnlyList<string> headers,
        IReadOnlyList<ColumnInfo> columns,
        IReadOnlyList<ItemInfo> rows,
        IProgress<ExportProgress>? progress,
        CancellationToken ct)
    {
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // UTF-8 with BOM so Excel recognizes the encoding when the file is opened directly.
        using var writer = new StreamWriter(output, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        // Invariant culture keeps the comma delimiter, and CsvWriter quotes fields that contain
        // delimiters, quotes or line breaks.
        using var csv = new CsvHelper.CsvWriter(writer, System.Globalization.CultureInfo.InvariantCulture);

        foreach (var header in headers)
        {
            csv.WriteField(header);
        }

        // Ends the header row so data records start on the next line.
        csv.NextRecord();

        for (var r = 0; r < rows.Count; r++)
        {
            if ((r & 255) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new ExportProgress(ExportPhase.WritingFile, r, rows.Count));
            }

            var item = rows[r];
            // ID is numeric today (no formula risk); run it through the same guard for safety.
            csv.WriteField(CsvSafe(item.Id));
            foreach (var column in columns)
            {
                // Each value is first turned into text, then passed through the formula guard.
                csv.WriteField(CsvSafe(FormatForCsv(GetValue(item, column))));
            }

            csv.NextRecord();
        }

        // Pushes buffered output to the file before the writer and stream are disposed.
        csv.Flush();
    }

    /// <summary>
    /// DateTime is matched before IFormattable because it also implements it; numbers use invariant
    /// culture, so 8.5 becomes "8.5" and not "8,5", and booleans become TRUE or FALSE.
    /// </summary>
    private static string FormatForCsv(object? value) => value switch
    {
        null => string.Empty,
        string s => s,
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        bool b => b ? "TRUE" : "FALSE",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
    };

    // CSV formula-injection guard: Excel treats leading = + - @ TAB CR as a formula. Neutralize with a
    // leading apostrophe, but leave plain signed numbers (e.g. -8.5) alone so data round-trips cleanly.
    private static string CsvSafe(string value)
    {
        // An empty field needs no guard.
        if (value.Length == 0)
        {
            return value;
        }

        var first = value[0];
        // For example "=SUM(A1)" is written as "'=SUM(A1)".
        if (first == '=' || first == '@' || first == '\t' || first == '\r')
        {
            return "'" + value;
        }

        // NumberStyles.Float accepts a sign, decimal point and exponent but no thousands
        // separator, so "-8.5" and "+1e3" pass unchanged while "-1,000" and "+1 555" get an
        // apostrophe.
        if ((first == '+' || first == '-') && !double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            return "'" + value;
        }

        return value;
    }

    // Progress<T> posts callbacks to the SynchronizationContext captured at construction;
    // this wrapper reports on the calling thread instead.
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _onReport;

        public InlineProgress(Action<T> onReport) => _onReport = onReport;

        /// <summary>
        /// Calls the delegate directly, so the download reports run on whichever thread the import
        /// service reports from.
        /// </summary>
        public void Report(T value) => _onReport(value);
    }
}
