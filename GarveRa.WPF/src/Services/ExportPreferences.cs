/*
 * Remembers the folder of the last exported file in a small JSON file under local application data
 * and suggests where the next export should start. GetSuggestedDirectory returns the stored folder
 * if it still exists, else the shell Downloads folder, the profile Downloads folder, then
 * Documents. SaveLastDirectoryFromFilePath reduces a file path to its folder and rewrites the JSON
 * only when that folder changed. Read and write errors are logged as warnings, never thrown.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GarveRa.WPF.Services;

/// <summary>
/// Persisted export settings. Today the last export folder; extensible as needed.
/// </summary>
public sealed class ExportPreferences : IExportPreferences
{
    private readonly ILogger<ExportPreferences> _logger;
    private readonly object _lock = new();

    public ExportPreferences(ILogger<ExportPreferences> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public string GetSuggestedDirectory()
    {
        var data = Load();
        var last = data.LastExportDirectory;
        // A stored folder that has since been deleted or renamed is skipped here rather than
        // suggested.
        if (!string.IsNullOrWhiteSpace(last) && Directory.Exists(last))
            return last;
        return GetDownloadsFolder();
    }

    /// <inheritdoc />
    public void SaveLastDirectoryFromFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;
        try
        {
            // Relative paths resolve against the current directory first; "C:\Exports\q1.csv"
            // gives "C:\Exports".
            var full = Path.GetFullPath(filePath);
            var dir = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(dir))
                return;

            // Load takes this lock again; C# locks are reentrant, so the nested acquisition does
            // not block.
            lock (_lock)
            {
                var data = Load();
                // Case is ignored, so a stored "c:\exports" skips the write for "C:\Exports".
                if (string.Equals(data.LastExportDirectory, dir, StringComparison.OrdinalIgnoreCase))
                    return;
                data.LastExportDirectory = dir;
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
                // Writing a sibling temp file and moving it over the target replaces the
                // preferences in one step, so a failed write cannot leave half-written JSON.
                // UTF8Encoding(false) writes no byte order mark.
                var tmp = PreferencesPath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(data, JsonOptions), new System.Text.UTF8Encoding(false));
                File.Move(tmp, PreferencesPath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the last export folder");
        }
    }

    private Data Load()
    {
        try
        {
            lock (_lock)
            {
                if (!File.Exists(PreferencesPath))
                    return new Data();
                var text = File.ReadAllText(PreferencesPath);
                // A file whose content deserializes to null gives defaults, as a missing file
                // does.
                return JsonSerializer.Deserialize<Data>(text) ?? new Data();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read export preferences; using defaults");
            return new Data();
        }
    }

    private static string PreferencesPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarveRa",
            "export-preferences.json");

    /// <summary>
    /// Prefer the shell Downloads known folder, fallback to profile Downloads, then Documents.
    /// </summary>
    private static string GetDownloadsFolder()
    {
        try
        {
            if (SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero, out var outPath) == 0)
            {
                try
                {
                    var path = Marshal.PtrToStringUni(outPath);
                    if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                        return path;
                }
                finally
                {
                    // The shell allocates this buffer, so it is freed even when the path is blank
                    // or missing.
                    Marshal.FreeCoTaskMem(outPath);
                }
            }
        }
        catch
        {
            // ignore — fall back
        }

        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var d = Path.Combine(user, "Downloads");
        if (!Directory.Exists(d))
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return d;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    private sealed class Data
    {
        public string? LastExportDirectory { get; set; }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint dwFlags,
        IntPtr hToken,
        out IntPtr ppszPath);
}
