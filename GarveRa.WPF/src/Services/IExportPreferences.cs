namespace GarveRa.WPF.Services;

/// <summary>
/// Remembers where the user last wrote a tabular table export (file dialog directory).
/// </summary>
public interface IExportPreferences
{
    /// <summary>
    /// Initial directory for save dialogs: last export folder, else the signed-in user's Documents folder, else app base.
    /// </summary>
    string GetSuggestedDirectory();

    /// <summary>
    /// Null or a path without a directory should leave the remembered folder unchanged.
    /// </summary>
    void SaveLastDirectoryFromFilePath(string? filePath);
}
