namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Progress report for reading input files (CSV or Excel).
/// </summary>
/// <param name="CurrentFileIndex">1‑based index of the file being read.</param>
/// <param name="TotalFiles">Total number of files to read.</param>
/// <param name="FilePath">Path of the current file.</param>
public readonly record struct ImportFileReadProgress(int CurrentFileIndex, int TotalFiles, string FilePath);
