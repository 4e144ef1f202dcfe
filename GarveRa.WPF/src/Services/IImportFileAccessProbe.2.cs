namespace GarveRa.WPF.Services;

/// <summary>
/// Detects whether an import file is locked by another process before bulk import.
/// </summary>
public interface IImportFileAccessProbe
{
    /// <summary>
    /// True if the file can be opened for read; false if a sharing violation indicates it is busy.
    /// </summary>
    bool IsFileReadableForImport(string fullPath);

    /// <summary>
    /// True if the exception is a busy-file failure (open, multi-reader Excel, or Excel reader cascade).
    /// </summary>
    bool IsBusyFileException(Exception exception);

    /// <summary>
    /// Extracts the offending file path from a busy-file exception if it is a structured
    /// <see cref="Telrenor.SharePointImport.Excel.ExcelFileBusyException"/>; otherwise returns <see langword="null"/>.
    /// </summary>
    string? TryExtractBusyFilePath(Exception exception);

    /// <summary>
    /// Resolves basenames for busy file paths (e.g. Excel <c>Get-Process … MainWindowTitle</c>).
    /// </summary>
    Task<List<string>> GetBusyDisplayNamesAsync(IEnumerable<string> fullPaths);
}
