/*
 * Declares asynchronous file selection, checks, previews and sheet reads for Excel or CSV sources,
 * with a file cache that can be filled or cleared; nullable paths are accepted throughout.
 */
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services
{
    public interface IFileManagerService
    {
        /// <summary>
        /// The default filter pairs a label with semicolon-separated patterns, offering Excel or
        /// CSV first and all files second.
        /// </summary>
        Task<string?> SelectFileAsync(string filter = "Excel or CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|All Files (*.*)|*.*");
        Task<IReadOnlyList<string>?> SelectFilesAsync(string filter = "Excel or CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|All Files (*.*)|*.*");
        Task<bool> ValidateFileAsync(string? filePath);
        Task<long> GetFileSizeAsync(string? filePath);
        Task<string?> GetFileExtensionAsync(string? filePath);
        Task<bool> FileExistsAsync(string? filePath);

        // File preview functionality
        Task<FilePreviewInfo?> GetFilePreviewAsync(string? filePath, int maxPreviewRows = 10);
        Task<List<string>?> GetSheetNamesAsync(string? filePath);
        Task<Models.ExcelDataModel?> GetSheetDataAsync(string? filePath, string? sheetName, int maxRows = 100);
        Task<bool> IsFileCachedAsync(string? filePath);
        Task CacheFileAsync(string? filePath);
        Task ClearCacheAsync();
    }
}
