namespace GarveRa.WPF.Services;

/// <summary>
/// Best-effort checks for sources that may be locked by Excel or another program.
/// </summary>
public interface IImportFileAccessProbe
{
    /// <summary>
    /// Returns true when the file could be opened for read with share read; false when it is locked
    /// (typical when another process still has the workbook open) or not accessible.
    /// </summary>
    bool IsFileReadableForImport(string fullPath);

    /// <summary>
    /// Returns true when the exception chain includes an IO failure (typically a file or device in use)
    /// rather than a configuration error that should be shown to the user.
    /// </summary>
    bool IsBusyFileException(Exception exception);

    /// <summary>
    /// Best-effort full path from a file-lock IO message, used to list display names when probing did not flag the source.
    /// </summary>
    string? TryExtractBusyFilePath(Exception exception);

    /// <summary>
    /// Builds busy-file display names for the paths that are still locked.
    /// Probes with a single thread pool handoff so the UI thread does not ping-pong with the pool.
    /// </summary>
    Task<List<string>> GetBusyDisplayNamesAsync(IEnumerable<string> fullPaths);
}
