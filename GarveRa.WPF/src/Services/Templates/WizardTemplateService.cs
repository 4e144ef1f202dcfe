/*
 * Keeps three kinds of wizard templates (import, deduplication and export), each as a JSON array
 * in its own file, and each file is resolved through the path helpers. Plain loads are lenient: a
 * missing or unreadable file is logged and returns an empty list. Saves and deletes do a
 * read-modify-write. They read the whole list with errors allowed to propagate, change it by Id,
 * then serialize it to a temporary file that replaces the original. NameExists reads synchronously
 * and reports whether any stored name matches, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models.Templates;

namespace GarveRa.WPF.Services.Templates;

public sealed class WizardTemplateService : IWizardTemplateService
{
    /// <summary>
    /// Each kind has its own file, so a damaged file only affects loads and writes for that one
    /// kind.
    /// </summary>
    private const string ImportTemplatesFileName = "import-templates.json";
    private const string DeduplicationTemplatesFileName = "deduplication-templates.json";
    private const string ExportTemplatesFileName = "export-templates.json";

    private readonly ILogger<WizardTemplateService> _logger;

    public WizardTemplateService(ILogger<WizardTemplateService> logger)
    {
        _logger = logger;
    }

    public async Task<IReadOnlyList<ImportTemplate>> LoadImportTemplatesAsync()
    {
        var path = GetImportTemplatesPath();
        return await LoadListAsync<ImportTemplate>(path).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<DeduplicationTemplate>> LoadDeduplicationTemplatesAsync()
    {
        var path = GetDeduplicationTemplatesPath();
        return await LoadListAsync<DeduplicationTemplate>(path).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ExportTemplate>> LoadExportTemplatesAsync()
    {
        var path = GetExportTemplatesPath();
        return await LoadListAsync<ExportTemplate>(path).ConfigureAwait(false);
    }

    public async Task SaveAsync(ExportTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        var path = GetExportTemplatesPath();
        // Reads through LoadListForWriteAsync and not LoadListAsync, so a corrupt file throws here
        // instead of being overwritten by a list that holds only this template.
        var list = await LoadListForWriteAsync<ExportTemplate>(path).ConfigureAwait(false);
        // An existing entry with the same Id keeps its position in the list, and a new Id is
        // appended at the end.
        UpsertById(list, template);
        await WriteListAtomicAsync(path, list).ConfigureAwait(false);
        _logger.LogDebug("Wizard template upserted: {Name} ({Id}) in {File}", template.Name, template.Id, Path.GetFileName(path));
    }

    public async Task SaveAsync(ImportTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        var path = GetImportTemplatesPath();
        var list = await LoadListForWriteAsync<ImportTemplate>(path).ConfigureAwait(false);
        UpsertById(list, template);
        await WriteListAtomicAsync(path, list).ConfigureAwait(false);
        _logger.LogDebug("Wizard template upserted: {Name} ({Id}) in {File}", template.Name, template.Id, Path.GetFileName(path));
    }

    public async Task SaveAsync(DeduplicationTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        var path = GetDeduplicationTemplatesPath();
        var list = await LoadListForWriteAsync<DeduplicationTemplate>(path).ConfigureAwait(false);
        UpsertById(list, template);
        await WriteListAtomicAsync(path, list).ConfigureAwait(false);
        _logger.LogDebug("Wizard template upserted: {Name} ({Id}) in {File}", template.Name, template.Id, Path.GetFileName(path));
    }

    /// <summary>
    /// The file is rewritten only when at least one entry was removed, so an unknown id leaves the
    /// file untouched and logs nothing. A kind outside the three handled values throws.
    /// </summary>
    public async Task DeleteAsync(Guid id, WizardTemplateKind kind)
    {
        switch (kind)
        {
            case WizardTemplateKind.Import:
            {
                var path = GetImportTemplatesPath();
                var list = await LoadListForWriteAsync<ImportTemplate>(path).ConfigureAwait(false);
                // RemoveAll drops every entry carrying this id, so duplicates sharing an Id are
                // removed together.
                if (list.RemoveAll(t => t.Id == id) > 0)
                {
                    await WriteListAtomicAsync(path, list).ConfigureAwait(false);
                    _logger.LogDebug("Wizard templates deleted: {Id} from {File} ({Kind})", id, Path.GetFileName(path), kind);
                }

                break;
            }

            case WizardTemplateKind.Deduplication:
            {
                var path = GetDeduplicationTemplatesPath();
                var list = await LoadListForWriteAsync<DeduplicationTemplate>(path).ConfigureAwait(false);
                if (list.RemoveAll(t => t.Id == id) > 0)
                {
                    await WriteListAtomicAsync(path, list).ConfigureAwait(false);
                    _logger.LogDebug("Wizard templates deleted: {Id} from {File} ({Kind})", id, Path.GetFileName(path), kind);
                }

                break;
            }

            case WizardTemplateKind.Export:
            {
                var path = GetExportTemplatesPath();
                var list = await LoadListForWriteAsync<ExportTemplate>(path).ConfigureAwait(false);
                if (list.RemoveAll(t => t.Id == id) > 0)
                {
                    await WriteListAtomicAsync(path, list).ConfigureAwait(false);
                    _logger.LogDebug("Wizard templates deleted: {Id} from {File} ({Kind})", id, Path.GetFileName(path), kind);
                }

                break;
            }

            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    /// <summary>
    /// Null or whitespace names report false. An unrecognised kind also reports false here, whereas
    /// DeleteAsync throws for it.
    /// </summary>
    public bool NameExists(string name, WizardTemplateKind kind)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        return kind switch
        {
            WizardTemplateKind.Import => NameExistsInFile<ImportTemplate>(GetImportTemplatesPath(), name),
            WizardTemplateKind.Deduplication => NameExistsInFile<DeduplicationTemplate>(GetDeduplicationTemplatesPath(), name),
            WizardTemplateKind.Export => NameExistsInFile<ExportTemplate>(GetExportTemplatesPath(), name),
            _ => false
        };
    }

    /// <summary>
    /// Any failure, including malformed JSON or a read error, is reported as "no match" and not
    /// thrown.
    /// </summary>
    private static bool NameExistsInFile<T>(string path, string name)
        where T : WizardTemplateMetadata
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            var items = JsonSerializer.Deserialize<List<T>>(json, JsonOptions);
            // If the JSON is the literal null, items is null and the comparison with true yields
            // false. For example, a stored name "Daily Export" matches the query "daily export".
            return items?.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) == true;
        }
        catch
        {
            return false;
        }
    }

    private static void UpsertById<T>(List<T> list, T item)
        where T : WizardTemplateMetadata
    {
        // Matching is by Id only, so a new Id with an existing name is appended. Callers wanting
        // unique names must check NameExists first.
        var index = list.FindIndex(t => t.Id == item.Id);
        if (index >= 0)
        {
            list[index] = item;
        }
        else
        {
            list.Add(item);
        }
    }

    /// <summary>
    /// Unlike LoadListForWriteAsync, this method never lets read or parse errors escape, and each
    /// outcome (miss, loaded count, or failure type) is logged at debug level.
    /// </summary>
    private async Task<List<T>> LoadListAsync<T>(string path)
    {
        var fileName = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            _logger.LogDebug("Wizard templates load miss: {File}", fileName);
            return new List<T>();
        }

        try
        {
            var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            // A file containing just null deserializes to null and becomes an empty list.
            var items = JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? new List<T>();
            _logger.LogDebug("Wizard templates loaded: {Count} template(s) from {File}", items.Count, fileName);
            return items;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            _logger.LogDebug("Wizard templates load skipped: deserialize failed for {File} ({Reason})", fileName, ex.GetType().Name);
            return new List<T>();
        }
    }

    /// <summary>
    /// Loads the list ahead of a rewrite; read or deserialize errors propagate so the file is kept.
    /// </summary>
    private static async Task<List<T>> LoadListForWriteAsync<T>(string path)
    {
        if (!File.Exists(path))
        {
            return new List<T>();
        }

        var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? new List<T>();
    }

    private async Task WriteListAtomicAsync<T>(string finalPath, List<T> list)
    {
        // Path.GetDirectoryName can return null or an empty string for a bare file name, and then
        // the directory step is skipped. CreateDirectory does nothing when the folder already
        // exists.
        var directory = Path.GetDirectoryName(finalPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits beside the target. A .tmp left behind by an earlier failed write
        // is simply overwritten by the next write.
        var tempPath = finalPath + ".tmp";
        var json = JsonSerializer.Serialize(list, JsonOptions);
        // UTF8Encoding(false) writes UTF-8 with no byte order mark.
        await File.WriteAllTextAsync(tempPath, json, new UTF8Encoding(false)).ConfigureAwait(false);

        // File.Move without the overwrite flag throws if the destination exists, so the old file
        // is deleted first. Between the delete and the move the target is absent, and a load in
        // that window sees a miss and returns an empty list.
        if (File.Exists(finalPath))
        {
            File.Delete(finalPath);
        }

        File.Move(tempPath, finalPath);
        _logger.LogDebug(
            "Wizard templates saved atomically: {Count} template(s) to {File}",
            list.Count, Path.GetFileName(finalPath));
    }

    /// <summary>
    /// Resolves to the per-user roaming application data folder, then GarveRa\Templates, with one
    /// JSON file per preset kind.
    /// </summary>
    private static string GetTemplatesDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarveRa",
            "Templates");
    }

    private static string GetImportTemplatesPath()
    {
        // All three path helpers rebuild the path on each call from the current user's application
        // data folder.
        return Path.Combine(GetTemplatesDirectory(), ImportTemplatesFileName);
    }

    private static string GetDeduplicationTemplatesPath()
    {
        return Path.Combine(GetTemplatesDirectory(), DeduplicationTemplatesFileName);
    }

    private static string GetExportTemplatesPath()
    {
        return Path.Combine(GetTemplatesDirectory(), ExportTemplatesFileName);
    }

    /// <summary>
    /// These options are shared by reads and writes. Output is indented, property names match
    /// case-insensitively on read, and null properties are left out on write, so they come back as
    /// defaults when the file is read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
