/*
 * Tests whether import files can be opened for reading while other programs may hold them, and
 * reads IO exceptions raised during import. GetBusyDisplayNamesAsync snapshots the paths, probes
 * them on one thread-pool task, and returns the names of those that fail.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace GarveRa.WPF.Services;

public sealed class ImportFileAccessProbe : IImportFileAccessProbe
{
    private readonly ILogger<ImportFileAccessProbe> _logger;

    private static readonly Regex BusyFilePathPattern = new(@"'(?<path>[^']+)'", RegexOptions.Compiled);

    public ImportFileAccessProbe(ILogger<ImportFileAccessProbe> logger)
    {
        _logger = logger;
    }

    public bool IsFileReadableForImport(string fullPath)
    {
        try
        {
            // FileShare.Read makes the open fail when another process holds the file for writing;
            // the stream closes at once.
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // Other exception types, such as those for a malformed path, are not caught here.
            return false;
        }
    }

    /// <inheritdoc />
    public bool IsBusyFileException(Exception exception)
    {
        for (var ex = exception; ex != null; ex = ex.InnerException)
        {
            if (ex is IOException)
                return true;
        }

        return false;
    }

    /// <inheritdoc />
    public string? TryExtractBusyFilePath(Exception exception)
    {
        for (var ex = exception; ex != null; ex = ex.InnerException)
        {
            if (ex is not IOException)
                continue;

            // Takes the first quoted text from the first IOException message that has one; "cannot
            // access the file 'C:\a.xlsx'" gives "C:\a.xlsx".
            var m = BusyFilePathPattern.Match(ex.Message);
            if (m.Success)
                return m.Groups["path"].Value;
        }

        return null;
    }

    /// <inheritdoc />
    public Task<List<string>> GetBusyDisplayNamesAsync(IEnumerable<string> fullPaths)
    {
        // A lazy sequence is enumerated here, on the caller's thread, before the handoff.
        var snapshot = fullPaths as IReadOnlyList<string> ?? new List<string>(fullPaths);
        return Task.Run(() => ComputeBusyDisplayNames(snapshot));
    }

    private List<string> ComputeBusyDisplayNames(IReadOnlyList<string> fullPaths)
    {
        var busy = new List<string>();
        foreach (var full in fullPaths)
        {
            // Only existing, locked files are reported, by file name and in input order.
            if (string.IsNullOrWhiteSpace(full) || !File.Exists(full))
                continue;

            var name = Path.GetFileName(full);
            if (!IsFileReadableForImport(full))
            {
                _logger.LogDebug("Import file probe busy: {File}", name);
                busy.Add(name);
            }
            else
                _logger.LogDebug("Import file probe readable: {File}", name);
        }

        return busy;
    }
}
