using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.Models;

/// <summary>
/// Data structure representing the current state of the wizard workflow.
/// </summary>
public class WizardData : INotifyPropertyChanged
{
    /// <summary>
    /// Reads saved per-file mapping JSON; consulted only when the selected list has both a site id
    /// and a list id.
    /// </summary>
    private readonly IColumnMappingJsonStore _columnMappingJsonStore;
    private readonly ILogger<WizardData> _logger;
    private string _excelFilePath = string.Empty;
    private string _sheetName = string.Empty;
    private string _sharePointSiteUrl = string.Empty;
    private string _selectedListName = string.Empty;
    private SharePointListInfo? _selectedSharePointList;
    /// <summary>
    /// Case-insensitive so header lookups match regardless of casing; every replacement below keeps
    /// this comparer.
    /// </summary>
    private Dictionary<string, string> _columnMappings = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _importFilePaths = new();
    /// <summary>
    /// Keyed by normalized full path, so two files with the same name in different folders keep
    /// separate mappings.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _columnMappingsByImportFilePath =
        new(StringComparer.OrdinalIgnoreCase);
    private List<string> _businessKeys = new();
    private List<Telrenor.SharePointImport.Models.ColumnInfo> _selectedColumns = new();
    private bool _isAuthenticated;
    private bool _isDataValidated;
    private string _currentUser = string.Empty;
    private string _listSearchText = string.Empty;
    private Telrenor.SharePointImport.Models.BusinessImportOptions? _businessImportOptions;
    /// <summary>
    /// Plain field, not raised through SetProperty: assigning a new scope never fires
    /// PropertyChanged.
    /// </summary>
    private ImportRowScopeCache? _importRowScopeCache;

    public WizardData(IColumnMappingJsonStore columnMappingJsonStore, ILogger<WizardData> logger)
    {
        _columnMappingJsonStore = columnMappingJsonStore;
        _logger = logger;
    }

    public string ExcelFilePath
    {
        get => _excelFilePath;
        set => SetProperty(ref _excelFilePath, value);
    }

    public string SheetName
    {
        get => _sheetName;
        set => SetProperty(ref _sheetName, value);
    }

    public string SharePointSiteUrl
    {
        get => _sharePointSiteUrl;
        set => SetProperty(ref _sharePointSiteUrl, value);
    }

    public string SelectedListName
    {
        get => _selectedListName;
        set => SetProperty(ref _selectedListName, value);
    }

    public SharePointListInfo? SelectedSharePointList
    {
        get => _selectedSharePointList;
        set => SetProperty(ref _selectedSharePointList, value);
    }

    /// <summary>
    /// Last saved column mapping for a single import source, or an empty dictionary if none was saved.
    /// Empty state does not indicate validation failure.
    /// </summary>
    public Dictionary<string, string> ColumnMappings
    {
        get => _columnMappings;
        set => SetProperty(ref _columnMappings, value);
    }

    /// <summary>
    /// One local file path (<see cref="ExcelFilePath"/>) or many (<see cref="ImportFilePaths"/> when multi-file import is enabled;
    /// per-column import merges files in order). Paths are normalized.
    /// </summary>
    public IReadOnlyList<string> ImportFilePaths => _importFilePaths;

    /// <summary>
    /// Latest SharePoint column mappings per import file (normalized full path). Empty inner map when no saved row.
    /// When an entry is missing for a file in <see cref="ImportFilePaths"/>, consumers fall back to per-file
    /// on-disk JSON or, in the legacy single-file case, <see cref="ColumnMappings"/>.
    /// </summary>
    public IReadOnlyDictionary<string, Dictionary<string, string>> ColumnMappingsByImportFilePath => _columnMappingsByImportFilePath;

    public List<string> BusinessKeys
    {
        get => _businessKeys;
        set => SetProperty(ref _businessKeys, value);
    }

    public List<Telrenor.SharePointImport.Models.ColumnInfo> SelectedColumns
    {
        get => _selectedColumns;
        set => SetProperty(ref _selectedColumns, value);
    }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        set => SetProperty(ref _isAuthenticated, value);
    }

    public bool IsDataValidated
    {
        get => _isDataValidated;
        set => SetProperty(ref _isDataValidated, value);
    }

    public string CurrentUser
    {
        get => _currentUser;
        set => SetProperty(ref _currentUser, value);
    }

    public Telrenor.SharePointImport.Models.BusinessImportOptions? BusinessImportOptions
    {
        get => _businessImportOptions;
        set => SetProperty(ref _businessImportOptions, value);
    }

    /// <summary>
    /// Import file row filtering for business-key existence queries (scope chosen on the import folder summary grid).
    /// Null until the user picks a scope for the current import path/sheet/site/list.
    /// </summary>
    public ImportRowScopeCache? ImportRowScopeCache
    {
        get => _importRowScopeCache;
        // No change notification here, unlike the other properties.
        set => _importRowScopeCache = value;
    }

    public string ListSearchText
    {
        get => _listSearchText;
        // Null is stored as empty, so bindings never see a null search text.
        set => SetProperty(ref _listSearchText, value ?? string.Empty);
    }

    /// <summary>
    /// Normalizes a local import path for id resolution and composite keys (full path, not file name only).
    /// </summary>
    public static string NormalizeImportFilePath(string path)
    {
        // Blank input yields empty, which callers treat as "no key" and skip.
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // GetFullPath throws on invalid characters or unsupported formats; the trimmed raw
            // path is then used as the key instead of failing.
            return Path.GetFullPath(path);
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Prefer <see cref="ImportFilePaths"/> when non-empty; otherwise single <see cref="ExcelFilePath"/>.
    /// </summary>
    public IReadOnlyList<string> GetEffectiveImportFilePaths()
    {
        // The multi-file list wins even when ExcelFilePath differs, because ReplaceImportFilePaths
        // keeps the first entry in ExcelFilePath.
        if (_importFilePaths.Count > 0)
        {
            return _importFilePaths;
        }

        if (!string.IsNullOrWhiteSpace(_excelFilePath))
        {
            return new[] { _excelFilePath };
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Replaces the multi-file list and keeps <see cref="ExcelFilePath"/> aligned (first path, or empty when none).
    /// </summary>
    public void ReplaceImportFilePaths(IEnumerable<string>? paths)
    {
        // Normalize before Distinct so "a.xlsx" and ".\A.XLSX" in the same folder collapse to one
        // entry; first occurrence order is kept.
        var list = (paths ?? Enumerable.Empty<string>())
            .Select(NormalizeImportFilePath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Skips notifications and the mapping reset when the caller re-sends the same ordered
        // list, e.g. re-selecting the same files.
        if (PathsSequenceEqual(_importFilePaths, list))
        {
            return;
        }

        _logger.LogDebug("Import file paths replaced: {Count} file(s)", list.Count);
        _importFilePaths.Clear();
        _importFilePaths.AddRange(list);
        OnPropertyChanged(nameof(ImportFilePaths));
        if (_importFilePaths.Count > 0)
        {
            // Keeps the single-file property pointing at the first path so code reading only
            // ExcelFilePath still works.
            ExcelFilePath = _importFilePaths[0];
        }
        else
        {
            ExcelFilePath = string.Empty;
        }

        // With zero or several files the single legacy table cannot represent them, so it is
        // cleared; with exactly one it is refreshed from the per-file entry.
        if (_importFilePaths.Count != 1)
        {
            ColumnMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            MirrorLegacyColumnMappingsIfSingleFile();
        }
    }

    /// <summary>
    /// Records the actual SharePoint column names used for import for a single source file path (normalized internally).
    /// Keys are import file column headers; values are SharePoint list column names (trimmed, empty pairs omitted).
    /// </summary>
    public void SetColumnMappingsForImportFile(string importPath, IReadOnlyDictionary<string, string> mappings)
    {
        // Normalized so a later lookup with a relative or differently cased path finds the same
        // entry.
        var key = NormalizeImportFilePath(importPath);
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Stores a fresh trimmed copy so later edits to the caller's dictionary do not change
        // saved state.
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in mappings)
        {
            if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
            {
                continue;
            }

            // Trimmed keys can collide, e.g. "Name" and "Name " both map to "Name"; the later
            // entry wins.
            copy[kv.Key.Trim()] = kv.Value.Trim();
        }

        _columnMappingsByImportFilePath[key] = copy;
        OnPropertyChanged(nameof(ColumnMappingsByImportFilePath));
        _logger.LogDebug(
            "Per-file column mappings set for {File}: {MappedCount} mapped column(s)",
            Path.GetFileName(key),
            copy.Count);
        // Done after storing so the legacy table reflects this mapping when exactly one file is
        // selected.
        MirrorLegacyColumnMappingsIfSingleFile();
    }

    /// <summary>
    /// Returns the saved mapping for one import file path, or <c>null</c> if none was stored for that path.
    /// </summary>
    public Dictionary<string, string>? GetColumnMappingsForImportFile(string importPath)
    {
        var key = NormalizeImportFilePath(importPath);
        return _columnMappingsByImportFilePath.TryGetValue(key, out var dict) ? dict : null;
    }

    /// <summary>
    /// When upgrading from a build that only saved <see cref="ColumnMappings"/>, copies that table to
    /// <see cref="ColumnMappingsByImportFilePath"/> for one file that still has no per-file entry.
    /// </summary>
    public void SeedPerFileMappingsFromLegacyColumnMappings(string importPath)
    {
        var key = NormalizeImportFilePath(importPath);
        // Nothing to seed from an empty legacy table, and an existing per-file entry is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(key) || _columnMappings.Count == 0)
        {
            return;
        }

        if (_columnMappingsByImportFilePath.ContainsKey(key))
        {
            return;
        }

        SetColumnMappingsForImportFile(key, _columnMappings);
    }

    /// <summary>
    /// Column mappings for each import file: in-memory when present, overlaid with on-disk JSON when the selected list is known.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> GetColumnMappingsByPathForImportService()
    {
        var paths = GetEffectiveImportFilePaths();
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var selectedList = SelectedSharePointList;
        // Ids are trimmed because the mapping id built from them must match the one used when the
        // JSON was saved.
        var siteId = selectedList?.SiteId?.Trim();
        var listId = selectedList?.Id?.Trim();
        var canResolveFromDisk = selectedList != null
            && !string.IsNullOrEmpty(siteId)
            && !string.IsNullOrEmpty(listId);

        foreach (var path in paths)
        {
            var normalized = NormalizeImportFilePath(path);
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An empty stored map counts as absent, letting the legacy table fill in for a single
            // file.
            if (_columnMappingsByImportFilePath.TryGetValue(normalized, out var stored) && stored.Count > 0)
            {
                foreach (var kv in stored)
                {
                    merged[kv.Key] = kv.Value;
                }
            }
            else if (paths.Count == 1 && _columnMappings.Count > 0)
            {
                foreach (var kv in _columnMappings)
                {
                    merged[kv.Key] = kv.Value;
                }
            }

            if (canResolveFromDisk)
            {
                // Uses the raw path, not the normalized one, to build the id.
                var mappingId = ColumnMappingIdHelper.BuildMappingId(path, siteId!, listId!);
                if (_columnMappingJsonStore.TryRead(mappingId, out var loaded) && loaded != null)
                {
                    var rows = loaded.Rows;
                    if (rows is { Count: > 0 })
                    {
                        foreach (var row in loaded.Rows)
                        {
                            var fh = row.FileColumnHeader?.Trim() ?? string.Empty;
                            var spField = row.SharePointFieldKey?.Trim() ?? string.Empty;
                            if (!string.IsNullOrEmpty(fh) && !string.IsNullOrEmpty(spField))
                            {
                                // On-disk rows are applied last, so they override in-memory values
                                // for the same file header.
                                merged[fh] = spField;
                            }
                        }
                    }
                }
            }

            // Files with no mapping at all are left out of the result rather than given an empty
            // map.
            if (merged.Count > 0)
            {
                result[normalized] = merged;
            }
        }

        _logger.LogDebug(
            "Column mappings resolved for import: {FileCount} file(s), {MappedFileCount} with mappings",
            paths.Count,
            result.Count);

        return result;
    }

    /// <summary>
    /// Keeps legacy <see cref="ColumnMappings"/> in sync for exactly one import path (template/backup grid).
    /// </summary>
    public void MirrorLegacyColumnMappingsIfSingleFile()
    {
        if (_importFilePaths.Count != 1)
        {
            return;
        }

        var path = NormalizeImportFilePath(_importFilePaths[0]);
        // An empty per-file map leaves the existing legacy table unchanged.
        if (!_columnMappingsByImportFilePath.TryGetValue(path, out var dict) || dict.Count == 0)
        {
            return;
        }

        // A copy, so edits to ColumnMappings never alter the per-file entry.
        ColumnMappings = new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase);
    }

    private static bool PathsSequenceEqual(List<string> a, List<string> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            // Order matters: the same files in a different order count as a change, since import
            // merges files in order.
            if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Reference types compare by reference, so assigning a new but equal collection still
        // raises the event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Resets all wizard data to initial state.
    /// </summary>
    public void Reset()
    {
        _logger.LogDebug("Wizard data reset");
        
        ExcelFilePath = string.Empty;
        SheetName = string.Empty;
        SharePointSiteUrl = string.Empty;
        SelectedListName = string.Empty;
        SelectedSharePointList = null;
        ColumnMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _importFilePaths.Clear();
        OnPropertyChanged(nameof(ImportFilePaths));
        _columnMappingsByImportFilePath.Clear();
        OnPropertyChanged(nameof(ColumnMappingsByImportFilePath));
        // Cleared in place, so the same list instances stay bound and no change event is raised
        // for them.
        BusinessKeys.Clear();
        SelectedColumns.Clear();
        IsAuthenticated = false;
        IsDataValidated = false;
        CurrentUser = string.Empty;
        BusinessImportOptions = null;
        ListSearchText = string.Empty;
        ImportRowScopeCache = null;
    }
}
