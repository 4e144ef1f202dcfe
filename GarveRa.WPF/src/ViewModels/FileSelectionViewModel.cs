/*
 * Keeps an ordered list of import files for one wizard step, fed by a file dialog, by
 * drag-and-drop, or from paths already stored in the shared WizardData. Every source goes through
 * TryAddValidatedFileAsync, which validates, sizes, classifies and deduplicates a path before
 * appending it on the UI thread, so list order is arrival order. ReplaceFilesFromPathsAsync
 * rebuilds the list from WizardData and then writes the surviving paths back to it.
 * HasSelectedFiles and the status text are derived from the collection count, and collection
 * changes raise HasSelectedFiles notifications on the dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;
using GarveRa.WPF.Services;

namespace GarveRa.WPF.ViewModels;

/// <summary>
/// ViewModel for the multi-file selection step of the import wizard.
/// The order of <see cref="SelectedFiles"/> determines merge order for downstream steps.
/// </summary>
public partial class FileSelectionViewModel : ObservableObject
{
    private readonly ILogger<FileSelectionViewModel> _logger;
    private readonly IFileManagerService _fileService;
    private readonly WizardData _wizardData;

    [ObservableProperty]
    private string _statusMessage = "Select one or more Excel or CSV files";

    [ObservableProperty]
    private bool _isDragOver;

    [ObservableProperty]
    private bool _isPreparingFileList;

    public ObservableCollection<SelectedImportFileItem> SelectedFiles { get; } = new();

    public bool HasSelectedFiles => SelectedFiles.Count > 0;

    public FileSelectionViewModel(
        ILogger<FileSelectionViewModel> logger,
        IFileManagerService fileService,
        WizardData wizardData)
    {
        _logger = logger;
        _fileService = fileService;
        _wizardData = wizardData;
        // HasSelectedFiles is computed, so it only notifies bindings through this handler, which
        // runs on every add, remove and clear.
        SelectedFiles.CollectionChanged += OnSelectedFilesCollectionChanged;
    }

    private void OnSelectedFilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // A change raised off the UI thread has its notification invoked synchronously on the
        // dispatcher rather than raised from the background thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => OnPropertyChanged(nameof(HasSelectedFiles)));
            return;
        }

        OnPropertyChanged(nameof(HasSelectedFiles));
    }

    private static void ExecuteOnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application, the dispatcher is null and the action runs inline on the
        // caller's thread.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    public System.Collections.Generic.IReadOnlyList<string> GetOrderedFilePaths() =>
        SelectedFiles.Select(f => f.FilePath).ToList();

    public async Task PrepareWizardStepAsync()
    {
        // ImportFilePaths takes precedence. ExcelFilePath is used only when that list is empty,
        // and only if the file still exists.
        if (_wizardData.ImportFilePaths.Count > 0)
        {
            await ReplaceFilesFromPathsAsync(_wizardData.ImportFilePaths);
            return;
        }

        var legacyPath = _wizardData.ExcelFilePath;
        if (string.IsNullOrWhiteSpace(legacyPath) || !File.Exists(legacyPath))
            return;

        await ReplaceFilesFromPathsAsync(new[] { legacyPath });
    }

    private async Task ReplaceFilesFromPathsAsync(System.Collections.Generic.IReadOnlyList<string> paths)
    {
        // Takes a snapshot of the input, which can be WizardData.ImportFilePaths itself, before
        // the list is rebuilt.
        var pathList = paths.ToList();

        try
        {
            ExecuteOnUiThread(() => IsPreparingFileList = true);
            // Clearing first makes this a replace rather than a merge with whatever was selected
            // before.
            ExecuteOnUiThread(() => SelectedFiles.Clear());

            foreach (var path in pathList)
                await TryAddValidatedFileAsync(path);

            ExecuteOnUiThread(UpdateStatusFromSelection);
        }
        finally
        {
            // Runs even when validation throws, so the busy flag is always reset and WizardData
            // receives the paths that made it in, in order. The exception still reaches the
            // caller.
            ExecuteOnUiThread(() =>
            {
                IsPreparingFileList = false;
                _wizardData.ReplaceImportFilePaths(HasSelectedFiles ? GetOrderedFilePaths() : Array.Empty<string>());
            });
        }
    }

    [RelayCommand]
    private async Task SelectFileAsync()
    {
        try
        {
            StatusMessage = "Selecting files...";
            _logger.LogInformation("Starting multi file selection");

            var selected = await _fileService.SelectFilesAsync(
                "Excel or CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|All Files (*.*)|*.*");

            // A cancelled dialog leaves the existing selection untouched and only restores the
            // count-based status.
            if (selected.Count == 0)
            {
                StatusMessage = HasSelectedFiles ? StatusMessageForCount() : "No files selected";
                _logger.LogInformation("No files selected by user");
                return;
            }

            // New paths are appended after existing items, so they merge later; duplicates are
            // dropped inside TryAddValidatedFileAsync.
            foreach (var path in selected)
                await TryAddValidatedFileAsync(path);

            ExecuteOnUiThread(UpdateStatusFromSelection);
        }
        catch (Exception ex)
        {
            StatusMessage = "Error selecting files";
            _logger.LogError(ex, "Error during file selection");
        }
    }

    [RelayCommand]
    private void RemoveFile(SelectedImportFileItem? item)
    {
        if (item == null)
            return;

        try
        {
            // Removing an item that is not in the list does nothing, and the status is recomputed
            // either way.
            SelectedFiles.Remove(item);
            UpdateStatusFromSelection();
            _logger.LogInformation("Removed file from selection: {Path}", item.FilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing file");
        }
    }

    [RelayCommand]
    private void ClearAllFiles()
    {
        try
        {
            // WizardData is not updated here; only ReplaceFilesFromPathsAsync writes paths back to
            // it.
            SelectedFiles.Clear();
            StatusMessage = "Select one or more Excel or CSV files";
            _logger.LogInformation("All files cleared from selection");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing files");
        }
    }

    public async Task HandleFilesDroppedAsync(System.Collections.Generic.IEnumerable<string> filePaths)
    {
        try
        {
            StatusMessage = "Processing dropped files...";
            foreach (var path in filePaths)
                await TryAddValidatedFileAsync(path);

            ExecuteOnUiThread(UpdateStatusFromSelection);
        }
        catch (Exception ex)
        {
            StatusMessage = "Error processing dropped files";
            _logger.LogError(ex, "Error processing dropped files");
        }
    }

    private async Task TryAddValidatedFileAsync(string filePath)
    {
        // The normalized form is what gets stored and compared for duplicates, while validation
        // and sizing use the raw path.
        var normalized = WizardData.NormalizeImportFilePath(filePath);

        // After ConfigureAwait(false) the rest of the method may run on a pool thread, which is
        // why the collection is touched only inside ExecuteOnUiThread.
        if (!await _fileService.ValidateFileAsync(filePath).ConfigureAwait(false))
        {
            _logger.LogWarning("Skipped invalid import file: {FilePath}", filePath);
            return;
        }

        var size = await _fileService.GetFileSizeAsync(filePath).ConfigureAwait(false);
        var extension = Path.GetExtension(filePath);
        // Only a case-insensitive ".csv" extension counts as CSV. For example, ".CSV" gives "CSV",
        // while ".xls", ".xlsx" or any other extension gives "Excel workbook".
        var kind = string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase)
            ? "CSV"
            : "Excel workbook";

        ExecuteOnUiThread(() =>
        {
            // The duplicate check happens on the UI thread against normalized paths, ignoring
            // case. Adding the same file again keeps its first position and fires no change.
            if (SelectedFiles.Any(f => string.Equals(f.FilePath, normalized, StringComparison.OrdinalIgnoreCase)))
                return;

            SelectedFiles.Add(new SelectedImportFileItem
            {
                FilePath = normalized,
                FileSizeBytes = size,
                KindLabel = kind
            });
            _logger.LogInformation("Import file added: {FilePath}", filePath);
        });
    }

    private void UpdateStatusFromSelection()
    {
        StatusMessage = StatusForCount(SelectedFiles.Count);
    }

    /// <summary>
    /// For example, 0 gives the initial prompt, 1 gives the singular text, and 3 gives "3 files
    /// selected".
    /// </summary>
    private static string StatusForCount(int count) =>
        count switch
        {
            0 => "Select one or more Excel or CSV files",
            1 => "1 file selected",
            _ => $"{count} files selected"
        };

    private string StatusMessageForCount() => StatusForCount(SelectedFiles.Count);
}
