using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>Persists per-Excel-file column mappings as JSON under the user profile.</summary>
public class ColumnMappingJsonStore : IColumnMappingJsonStore
{
    private readonly ILogger<ColumnMappingJsonStore> _logger;
    private const string FilePrefix = "column-mapping-";
    private const string FileSuffix = ".json";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Initializes the JSON store.</summary>
    /// <param name="logger">Logger for read/write/prune tracing.</param>
    public ColumnMappingJsonStore(ILogger<ColumnMappingJsonStore> logger)
    {
        _logger = logger;
    }

    /// <summary>Attempts to read the <see cref="ColumnMappingFileDocument"/> that stores rows for the given mapping id.</summary>
    /// <param name="mappingId">Cache key that was passed to <see cref="Write"/>; the hash filename is derived from it.</param>
    /// <param name="document">Receives the parsed document on success, or <see langword="null"/> on any failure.</param>
    /// <returns><see langword="true"/> when a JSON file was found and parsed; <see langword="false"/> for missing or invalid files.</returns>
    public bool TryRead(string mappingId, out ColumnMappingFileDocument? document)
    {
        document = null;
        if (string.IsNullOrWhiteSpace(mappingId))
        {
            return false;
        }

        // The file name is a hash, so different ids could in principle share a path; the MappingId
        // comparison below guards against reading the wrong document.
        var path = GetFilePathForId(mappingId);
        if (!File.Exists(path))
        {
            _logger.LogDebug("Column mapping JSON not found for id hash {Hash}", GetHashFileNameComponent(mappingId));
            return false;
        }

        try
        {
            var raw = File.ReadAllText(path);
            var doc = JsonSerializer.Deserialize<ColumnMappingFileDocument>(raw, JsonOptions);
            // The id match is ordinal and case-sensitive, so an id differing only in case is
            // treated as a miss.
            if (doc == null || !string.Equals(doc.MappingId, mappingId, StringComparison.Ordinal))
            {
                _logger.LogDebug("Column mapping JSON invalid or id mismatch at {Path}", path);
                return false;
            }

            document = doc;
            _logger.LogDebug("Column mapping JSON read: {RowCount} row(s) from {Path}", doc.Rows.Count, path);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Column mapping JSON read failed at {Path}", path);
            return false;
        }
    }

    /// <summary>Writes the document to a fixed <c>column-mapping-&lt;hash&gt;.json</c> file under <c>%LocalAppData%\GarveRa\ColumnMappings\</c> via a temp-file-then-move sequence with UTF-8 (no BOM) encoding.</summary>
    /// <param name="mappingId">Cache key whose SHA-256 hash becomes part of the file name.</param>
    /// <param name="document">Document body; the <see cref="ColumnMappingFileDocument.MappingId"/> is overwritten with <paramref name="mappingId"/> and <see cref="ColumnMappingFileDocument.Version"/> is bumped to at least 1.</param>
    public void Write(string mappingId, ColumnMappingFileDocument document)
    {
        if (string.IsNullOrWhiteSpace(mappingId))
        {
            return;
        }

        // This mutates the caller's document, so the caller sees the normalized id and version
        // after writing.
        document.MappingId = mappingId;
        if (document.Version < 1)
        {
            document.Version = 1;
        }

        Directory.CreateDirectory(GetRootDirectory());
        var finalPath = GetFilePathForId(mappingId);
        // The whole document is written to a temp file first, so an interrupted serialization or
        // write never truncates the existing mapping file.
        var tempPath = finalPath + ".tmp";
        var json = JsonSerializer.Serialize(document, JsonOptions);
        File.WriteAllText(tempPath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // File.Move without overwrite throws when the target exists, so the old file is deleted
        // first; between delete and move there is briefly no final file, and a crash there leaves
        // only the .tmp.
        if (File.Exists(finalPath))
        {
            File.Delete(finalPath);
        }

        File.Move(tempPath, finalPath);
        _logger.LogDebug("Column mapping JSON written: {RowCount} row(s) to {Path}", document.Rows.Count, finalPath);
    }

    /// <summary>Deletes the JSON file for the given id; missing files are treated as success.</summary>
    /// <param name="mappingId">Cache key whose hash-named JSON file should be removed.</param>
    public void DeleteByMappingId(string mappingId)
    {
        // Unlike Write and TryRead there is no blank-id check, so a blank id still hashes to a
        // real file name and that file is deleted if present.
        var path = GetFilePathForId(mappingId);
        if (File.Exists(path))
        {
            File.Delete(path);
            _logger.LogDebug("Column mapping JSON deleted: {Path}", path);
        }
    }

    /// <summary>Deletes every <c>column-mapping-*.json</c> file under the JSON root, skipping files that fail to delete.</summary>
    public void ClearAll()
    {
        var root = GetRootDirectory();
        if (!Directory.Exists(root))
        {
            return;
        }

        var deleted = 0;
        // Only top-level files with the column-mapping prefix and .json suffix match, so .tmp
        // leftovers and other files are kept.
        foreach (var file in Directory.EnumerateFiles(root, FilePrefix + "*" + FileSuffix, SearchOption.TopDirectoryOnly))
        {
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Column mapping JSON clear skipped: {Path}", file);
            }
        }

        if (deleted > 0)
        {
            _logger.LogDebug("Column mapping JSON cleared {Count} file(s)", deleted);
        }
    }

    /// <summary>
    /// Removes mapping JSON files for the given list whose stored import path is no longer configured.
    /// Does not rely on hashing file names; reads each file and compares stable list + path metadata.
    /// </summary>
    public void PruneOrphanedFiles(SharePointListInfo? list, IReadOnlyList<string> normalizedImportPaths)
    {
        if (list is null)
        {
            return;
        }

        var targetSite = list.SiteId?.Trim() ?? string.Empty;
        var targetList = list.Id?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(targetSite) || string.IsNullOrEmpty(targetList))
        {
            return;
        }

        // The incoming paths are normalized again so callers can pass raw paths; blank results are
        // dropped, and an empty set makes every file for this list an orphan.
        var allowed = new HashSet<string>(
            normalizedImportPaths.Select(WizardData.NormalizeImportFilePath).Where(p => !string.IsNullOrWhiteSpace(p)),
            StringComparer.OrdinalIgnoreCase);

        var root = GetRootDirectory();
        if (!Directory.Exists(root))
        {
            return;
        }

        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(root, FilePrefix + "*" + FileSuffix, SearchOption.TopDirectoryOnly))
        {
            try
            {
                var raw = File.ReadAllText(file);
                var doc = JsonSerializer.Deserialize<ColumnMappingFileDocument>(raw, JsonOptions);
                // Files that cannot be parsed or whose id does not split into path, site and list
                // are kept, not deleted.
                if (doc is null || !ColumnMappingIdHelper.TryParseMappingId(
                        doc.MappingId,
                        out var path,
                        out var fileSite,
                        out var fileList))
                {
                    continue;
                }

                // Files belonging to other sites or lists are never touched, so pruning one list
                // cannot remove another list's mappings.
                if (!string.Equals(fileSite, targetSite, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(fileList, targetList, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (allowed.Contains(path))
                {
                    continue;
                }

                File.Delete(file);
                removed++;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Column mapping JSON prune skipped: {Path}", file);
            }
        }

        if (removed > 0)
        {
            _logger.LogDebug(
                "Column mapping JSON pruned {Count} orphan(s) for list {ListId} ({Allowed} allowed path(s))",
                removed,
                targetList,
                allowed.Count);
        }
    }

    /// <summary>Returns the absolute path to the JSON file derived from <paramref name="mappingId"/>.</summary>
    /// <param name="mappingId">Cache key whose SHA-256 hash is used as the file name.</param>
    /// <returns>Absolute path under <c>%LocalAppData%\GarveRa\ColumnMappings</c>.</returns>
    public static string GetFilePathForId(string mappingId)
    {
        return Path.Combine(GetRootDirectory(), FilePrefix + GetHashFileNameComponent(mappingId) + FileSuffix);
    }

    /// <summary>Root folder for JSON sidecars (<c>%LocalAppData%</c>, not RoamingAppData — preset JSON still uses Roaming).</summary>
    private static string GetRootDirectory()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The root is under LocalApplicationData, while presets in ConfigurationService go under
        // ApplicationData (roaming).
        return Path.Combine(local, "GarveRa", "ColumnMappings");
    }

    /// <summary>SHA-256 hex digest of the UTF-8 mapping id; used as the file-name component so long ids do not exceed file-name limits.</summary>
    /// <param name="mappingId">Cache key to hash.</param>
    /// <returns>64-character uppercase hex string.</returns>
    private static string GetHashFileNameComponent(string mappingId)
    {
        var bytes = Encoding.UTF8.GetBytes(mappingId);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        // SHA-256 gives 32 bytes, so the name part is always 64 uppercase hex characters whatever
        // the id length.
        return Convert.ToHexString(hash);
    }
}
