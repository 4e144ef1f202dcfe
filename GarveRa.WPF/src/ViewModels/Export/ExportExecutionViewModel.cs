/*
 * Runs the last step of an export wizard: it reads the list, columns, rows and format already
 * chosen in the shared ExportWizardData, lets the user adjust format and output path, then runs
 * the export service on a worker thread with live progress, an elapsed-time clock and
 * cancellation. Format and output path are written back into the wizard data through the generated
 * change hooks, so the two stay in step in both directions. RefreshSummary has to run before
 * StartExport so the summary fields and path are filled in. The IsExecuting, IsCompleted and
 * IsCancelling flags drive the computed visibility properties and the enabled state of the
 * commands. After a successful run it offers to save the configuration as a reusable template, and
 * it tracks subscription changes to keep the template offer and the row-limit notice current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarveRa.Services.Services.Export;
using GarveRa.Services.Services.Licensing;
using GarveRa.WPF.Licensing;
using GarveRa.WPF.Models.Export;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using GarveRa.WPF.ViewModels.Templates;

namespace GarveRa.WPF.ViewModels.Export;

public partial class ExportExecutionViewModel : ObservableObject
{
    private readonly ILogger<ExportExecutionViewModel> _logger;
    private readonly ExportWizardData _wizardData;
    private readonly IExportService _exportService;
    private readonly IAuthenticationService _authenticationService;
    private readonly ILicenseService _licenseService;
    private readonly IWizardTemplateService _wizardTemplateService;
    private readonly IExportPreferences _exportPreferences;
    private readonly ISubscriptionEntitlementSource _subscriptionEntitlementSource;
    /// <summary>
    /// Times only the current run; restarted at each start and stopped in the finally block, so
    /// ElapsedTime keeps the last run's duration after it ends.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _stopwatch = new();
    /// <summary>
    /// Created on first use and reused for later runs; it ticks on the UI dispatcher once a second
    /// to refresh ElapsedTime.
    /// </summary>
    private DispatcherTimer? _elapsedTimer;
    /// <summary>
    /// Non-null only between the start of a run and its finally block; CancelExport treats null as
    /// "nothing to cancel".
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Fixed list of the two formats the view can bind to; the chosen value goes to SelectedFormat.
    /// </summary>
    public IReadOnlyList<ExportFormatOption> Formats { get; } = new[]
    {
        new ExportFormatOption(ExportFormat.Xlsx, "Excel workbook (.xlsx)"),
        new ExportFormatOption(ExportFormat.Csv, "CSV (.csv)"),
    };

    [ObservableProperty]
    private ExportFormat _selectedFormat;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartExportCommand))]
    private string _outputPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageTitle))]
    private string _listName = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<string> _columnLabels = Array.Empty<string>();

    [ObservableProperty]
    private int _rowsSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColumnsDisplay))]
    private int _columnsSelected;

    [ObservableProperty]
    private int _rowsExported;

    /// <summary>True while an export is running (export button locked).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartExportCommand))]
    [NotifyCanExecuteChangedFor(nameof(BrowseCommand))]
    [NotifyPropertyChangedFor(nameof(ShowReadyScreen))]
    [NotifyPropertyChangedFor(nameof(ShowDashboard))]
    [NotifyPropertyChangedFor(nameof(BannerKind))]
    [NotifyPropertyChangedFor(nameof(ShowStopButton))]
    private bool _isExecuting;

    /// <summary>True once a run finished successfully; clear with <see cref="ExportAgain"/>.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartExportCommand))]
    [NotifyPropertyChangedFor(nameof(ShowReadyScreen))]
    [NotifyPropertyChangedFor(nameof(ShowDashboard))]
    [NotifyPropertyChangedFor(nameof(ShowSuccessActions))]
    private bool _isCompleted;

    /// <summary>True while a cancelled export is winding down (stop clicked, run not finished).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStopButton))]
    private bool _isCancelling;

    public string PageTitle => string.IsNullOrWhiteSpace(ListName) ? "Export" : $"Export {ListName}";
    public bool ShowReadyScreen => !IsExecuting && !IsCompleted;
    public bool ShowDashboard => IsExecuting || IsCompleted;
    /// <summary>
    /// Running takes priority over success; an error or idle state gives an empty string, so the
    /// error banner is driven by IsBannerError instead.
    /// </summary>
    public string BannerKind => IsExecuting ? "Running" : IsBannerSuccess ? "Success" : string.Empty;

    /// <summary>The Stop button is visible only while a run is actually cancellable.</summary>
    public bool ShowStopButton => IsExecuting && !IsCancelling;
    public bool ShowSuccessActions => IsCompleted && IsBannerSuccess;
    /// <summary>
    /// Adds one to the number of selected columns because ColumnLabels always starts with the extra
    /// "ID" label; with 3 selected columns this shows "4".
    /// </summary>
    public string ColumnsDisplay => (ColumnsSelected + 1).ToString("N0");

    [ObservableProperty]
    private double _overallProgress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BannerKind))]
    [NotifyPropertyChangedFor(nameof(ShowSuccessActions))]
    private bool _isBannerSuccess;

    [ObservableProperty]
    private bool _isBannerError;

    /// <summary>
    /// Not a generated property: it checks the disk on each read, so code that changes its inputs
    /// must raise its change notice by hand.
    /// </summary>
    public bool CanOpenResult => IsCompleted && File.Exists(OutputPath);

    /// <summary>True when the run exported fewer rows than were selected because of the active subscription tier.</summary>
    [ObservableProperty]
    private bool _showRowsLimitNotice;

    [ObservableProperty]
    private string _elapsedTime = "00:00:00";

    [ObservableProperty]
    private string _currentOperation = string.Empty;

    [ObservableProperty]
    private string _bannerTitle = string.Empty;

    [ObservableProperty]
    private string _bannerSubtitle = string.Empty;

    [ObservableProperty]
    private string _rowsLimitNoticeText = string.Empty;

    /// <summary>Set by the view so the parent dialog can navigate back to the list (Start over).</summary>
    public Action? RequestStartOver { get; set; }

    // =====================================================================
    // Save-as-template panel state (hosted by the panel view on this page)
    // =====================================================================

    public SaveTemplatePanelViewModel SaveTemplatePanel { get; }

    public ExportExecutionViewModel(
        ILogger<ExportExecutionViewModel> logger,
        ExportWizardData wizardData,
        IExportService exportService,
        IAuthenticationService authenticationService,
        ILicenseService licenseService,
        IWizardTemplateService wizardTemplateService,
        IExportPreferences exportPreferences,
        ISubscriptionEntitlementSource subscriptionEntitlementSource,
        ILogger<SaveTemplatePanelViewModel> saveTemplatePanelLogger)
    {
        _logger = logger;
        _wizardData = wizardData;
        _exportService = exportService;
        _authenticationService = authenticationService;
        _licenseService = licenseService;
        _wizardTemplateService = wizardTemplateService;
        _exportPreferences = exportPreferences;

        _subscriptionEntitlementSource = subscriptionEntitlementSource;
        // The panel gets the save routine below as its callback and a delegate that asks the
        // licence service each time, so the feature check reflects the current plan rather than
        // the plan at construction.
        SaveTemplatePanel = new SaveTemplatePanelViewModel(
            wizardTemplateService,
            saveTemplatePanelLogger,
            WizardTemplateKind.Export,
            BuildAndSaveExportTemplateAsync,
            () => _licenseService.IsFeatureEnabled(GarveRa.Licensing.Contracts.AppFeature.UserTemplates));
        _subscriptionEntitlementSource.Changed += OnSubscriptionEntitlementsChanged;
    }

    /// <summary>
    /// Keep save-as-template and the rows-limit notice in step with the active subscription.
    /// </summary>
    private void OnSubscriptionEntitlementsChanged(object? sender, EventArgs e)
    {
        // Marshals the work onto the UI dispatcher because the panel and notice properties are
        // bound to the view; if there is no running Application nothing is updated.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Only ever turns the offer off here; turning it on happens after a successful export
            // in OfferSaveTemplateAsync.
            if (!_licenseService.IsFeatureEnabled(GarveRa.Licensing.Contracts.AppFeature.UserTemplates))
            {
                SaveTemplatePanel.CanOffer = false;
            }

            SaveTemplatePanel.RaiseOfferUiAfterLicenseMayHaveChanged();
            RefreshLimitNotice();
        });
    }

    /// <summary>
    /// Draft export template built from the current wizard data. Returns null if it cannot be built.
    /// </summary>
    public ExportTemplate? BuildTemplateDraft()
    {
        try
        {
            var now = DateTime.UtcNow;
            // A draft has an empty name, a new Id and the same time for created and modified
            // dates; any failure while snapshotting the wizard data is logged and turned into
            // null.
            return WizardTemplateSnapshots.BuildExportTemplate(_wizardData, string.Empty, Guid.NewGuid(), now, now);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not build export template draft");
            return null;
        }
    }

    private async Task BuildAndSaveExportTemplateAsync(string name)
    {
        // Names are matched ignoring case, so saving as "weekly" when "Weekly" exists reuses that
        // template's Id and original CreatedDate instead of minting a new one.
        var existing = (await _wizardTemplateService.LoadExportTemplatesAsync().ConfigureAwait(false))
            .FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        var now = DateTime.UtcNow;
        // ConfigureAwait(false) is fine here because this path sets no bound properties after the
        // awaits.
        var candidate = WizardTemplateSnapshots.BuildExportTemplate(_wizardData, name, existing?.Id ?? Guid.NewGuid(), now, existing?.CreatedDate ?? now);
        await _wizardTemplateService.SaveAsync(candidate).ConfigureAwait(false);
    }

    /// <summary>
    /// Offer after a successful export: ask whether to save the current config as a reusable
    /// template. Skipped entirely if the user's plan has no user-template access, and skipped (with an
    /// inline note instead) when an identical template already exists.
    /// </summary>
    private async Task OfferSaveTemplateAsync()
    {
        // Checked before any loading so a plan without user templates never touches the template
        // store.
        if (!_licenseService.IsFeatureEnabled(GarveRa.Licensing.Contracts.AppFeature.UserTemplates))
        {
            _logger.LogInformation("Save-as-template not offered: user templates are not part of the current plan");
            return;
        }

        try
        {
            // Compares a signature of the current wizard data with the signature of each saved
            // template; the first match shows the "already saved" note with that template's name
            // instead of the offer.
            var signature = WizardTemplateSnapshots.ComputeExportSignature(_wizardData);
            var existingTemplates = await _wizardTemplateService.LoadExportTemplatesAsync();
            var match = existingTemplates.FirstOrDefault(t => WizardTemplateSnapshots.ComputeExportSignature(t) == signature);
            if (match != null)
            {
                _logger.LogInformation("Save-as-template not offered: an identical export template already exists");
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => SaveTemplatePanel.ShowAlreadySaved(match.Name));
                return;
            }
        }
        catch (Exception ex)
        {
            // A failed lookup is not fatal: it falls through and offers the panel, so the user may
            // be offered a duplicate.
            _logger.LogWarning(ex, "Could not check for matching export templates; offering save panel anyway");
        }

        // The panel state is set through the dispatcher because it is bound to the view.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => SaveTemplatePanel.CanOffer = true);

        _logger.LogInformation("Save-as-template offered after export");
    }

    /// <summary>Pull fresh selections and column labels from the wizard data.</summary>
    public void RefreshSummary()
    {
        // Prefers the list's display name, then its internal name, then empty, which makes
        // PageTitle fall back to plain "Export".
        ListName = _wizardData.SelectedList?.DisplayName ?? _wizardData.SelectedList?.Name ?? string.Empty;
        // A null column selection counts as zero.
        ColumnsSelected = _wizardData.SelectedColumnNames?.Count ?? 0;
        RowsSelected = _wizardData.SelectedRowCount;

        // Label each selected column with its display name.
        var displayNames = _wizardData.LoadedColumns
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().DisplayName, StringComparer.OrdinalIgnoreCase);
        var labels = new List<string> { "ID" };
        // Each selected name falls back to itself when it has no entry or a blank display name, so
        // a column "Title" with display name "Heading" shows "Heading" and an unknown "Foo" shows
        // "Foo".
        labels.AddRange((_wizardData.SelectedColumnNames ?? Array.Empty<string>())
            .Select(n => displayNames.TryGetValue(n, out var display) && !string.IsNullOrWhiteSpace(display) ? display : n));
        ColumnLabels = labels;

        // Format is set before the path on purpose: SuggestOutputPath reads SelectedFormat, so the
        // suggested name gets the right extension.
        SelectedFormat = _wizardData.Format;
        // A stored path from the wizard data wins; only a blank one is replaced by a fresh
        // suggestion.
        OutputPath = string.IsNullOrWhiteSpace(_wizardData.OutputPath) ? SuggestOutputPath() : _wizardData.OutputPath;

        RefreshLimitNotice();
    }

    private string SuggestOutputPath()
        => Path.Combine(_exportPreferences.GetSuggestedDirectory(), DefaultFileName(ExtensionFor(SelectedFormat)));

    /// <summary>Shows the "we exported fewer rows than you selected" notice when the active tier caps the run.</summary>
    private void RefreshLimitNotice()
    {
        var limit = _licenseService.GetLimit(GarveRa.Services.Services.Licensing.LicenseLimit.MaxExportRows);
        // Caps the expected row count at the plan limit: 5,000 selected with a limit of 1,000
        // gives 1,000, and a null limit leaves 5,000; the formatter decides whether the notice is
        // shown.
        var exported = limit.HasValue ? Math.Min(RowsSelected, limit.Value) : RowsSelected;
        var (show, text) = ExportRowsLimitNoticeFormatter.Build(_licenseService, exported, RowsSelected);
        ShowRowsLimitNotice = show;
        RowsLimitNoticeText = text;
    }

    /// <summary>
    /// Any format other than Csv maps to .xlsx.
    /// </summary>
    private static string ExtensionFor(ExportFormat format) => format == ExportFormat.Csv ? ".csv" : ".xlsx";

    private string DefaultFileName(string extension)
    {
        var baseName = string.IsNullOrWhiteSpace(ListName) ? "Export" : ListName;
        // Replaces each character the file system forbids in a file name with an underscore, so a
        // list called "Q1/Q2" becomes "Q1_Q2" where '/' is forbidden.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            baseName = baseName.Replace(c, '_');
        }

        // Appends the local time to the minute, so two exports within the same minute get the same
        // suggested name.
        return $"{baseName}_{DateTime.Now:yyyyMMdd-HHmm}{extension}";
    }

    // ---------------------------------------------------------------------
    // Browse
    // ---------------------------------------------------------------------

    private bool CanBrowse() => !IsExecuting;

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private void Browse()
    {
        var extension = ExtensionFor(SelectedFormat);
        // The dialog is seeded with just the file name; the folder comes from
        // ResolveInitialDirectory, and the filter and default extension follow the current format.
        var dialog = new SaveFileDialog
        {
            Title = "Export to",
            Filter = SelectedFormat == ExportFormat.Csv
                ? "CSV file (*.csv)|*.csv"
                : "Excel workbook (*.xlsx)|*.xlsx",
            DefaultExt = extension,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = string.IsNullOrWhiteSpace(OutputPath) ? DefaultFileName(extension) : Path.GetFileName(OutputPath),
            InitialDirectory = ResolveInitialDirectory(),
        };

        // ShowDialog returns a nullable bool; cancelling or closing the dialog leaves the path and
        // saved directory untouched.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        OutputPath = dialog.FileName;
        // Remembers the chosen folder so later suggestions start there.
        _exportPreferences.SaveLastDirectoryFromFilePath(dialog.FileName);
    }

    private string ResolveInitialDirectory()
    {
        try
        {
            // Uses the folder of the current path only when it still exists; a blank path or a
            // missing folder falls back to the suggested directory.
            var current = string.IsNullOrWhiteSpace(OutputPath) ? null : Path.GetDirectoryName(OutputPath);
            if (!string.IsNullOrEmpty(current) && Directory.Exists(current))
            {
                return current;
            }
        }
        catch (ArgumentException)
        {
            // Path has illegal characters – fall back to the suggested directory.
        }

        return _exportPreferences.GetSuggestedDirectory();
    }

    // ---------------------------------------------------------------------
    // Export
    // ---------------------------------------------------------------------

    private bool CanStartExport() => !IsExecuting && !IsCompleted && !string.IsNullOrWhiteSpace(OutputPath);

    [RelayCommand(CanExecute = nameof(CanStartExport))]
    private async Task StartExportAsync()
    {
        var list = _wizardData.SelectedList;
        var columns = _wizardData.SelectedColumnNames;
        // Guards against reaching this page without a list or columns; the banner shows the error
        // and no run starts.
        if (list == null || columns == null || columns.Count == 0)
        {
            ShowError("Nothing to export", "Go back and choose a list and at least one column.");
            return;
        }

        var outputPath = OutputPath.Trim();
        // Adds the format's extension when missing or different, so "report" becomes "report.csv"
        // for Csv, while "report.xlsx" becomes "report.xlsx.csv" rather than being renamed.
        if (!string.Equals(Path.GetExtension(outputPath), ExtensionFor(SelectedFormat), StringComparison.OrdinalIgnoreCase))
        {
            outputPath += ExtensionFor(SelectedFormat);
        }

        // A fresh source per run; it is disposed and cleared in the finally block.
        _cts = new CancellationTokenSource();

        IsBannerSuccess = false;
        IsBannerError = false;
        BannerTitle = "Exporting " + ListName;
        BannerSubtitle = "Reading the list and writing the file.";

        OverallProgress = 0;
        RowsExported = 0;
        CurrentOperation = "Starting…";
        StartElapsedTimer();

        // Set after the banner, progress and timer are reset so the dashboard first appears
        // already in its running state; this also disables Start and Browse through their
        // CanExecute notices.
        IsExecuting = true;

        // Created on the UI thread, so Progress reports are posted back to it and OnProgress can
        // set bound properties directly.
        var progress = new Progress<ExportProgress>(OnProgress);

        try
        {
            // A missing token becomes an ordinary failure, caught below and shown as "Export
            // failed".
            var accessToken = await _authenticationService.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken))
            {
                throw new InvalidOperationException("No access token available. Please authenticate first.");
            }

            var options = new ExportOptions
            {
                SiteId = list.SiteId,
                ListId = list.Id,
                OutputPath = outputPath,
                Format = SelectedFormat,
                ColumnNames = columns,
                ItemIds = _wizardData.SelectedItemIds,
                // Plan row limit for the active tier; null means no limit.
                MaxRows = _licenseService.GetLimit(GarveRa.Services.Services.Licensing.LicenseLimit.MaxExportRows),

                // Worksheet gets the list's own name.
                SheetName = ListName,
            };

            var token = _cts.Token;
            // The service runs on a pool thread so the UI stays live; the token is passed both to
            // Task.Run and to the service, so cancelling before the work starts also surfaces as
            // OperationCanceledException.
            var result = await Task.Run(() => _exportService.ExportListAsync(accessToken, options, progress, token), token);

            // The path the service actually wrote replaces the edited one, so Open File and Open
            // Folder target the real file.
            OutputPath = result.FilePath;
            _exportPreferences.SaveLastDirectoryFromFilePath(result.FilePath);
            RowsExported = result.RowsExported;
            OverallProgress = 100;
            CurrentOperation = "Done";
            BannerTitle = "Export complete";
            BannerSubtitle = result.LimitApplied
                ? $"{result.RowsExported:N0} of {result.RowsMatched:N0} row(s) exported (Free account limit)."
                : $"{result.RowsExported:N0} row(s) exported in {result.Duration.TotalSeconds:0.0}s.";
            IsBannerSuccess = true;
            IsCompleted = true;
            // Raised by hand because CanOpenResult depends on IsCompleted and on the file now
            // existing.
            OnPropertyChanged(nameof(CanOpenResult));

            // Runs after the success state is set, so the result screen is already shown while
            // templates are checked.
            await OfferSaveTemplateAsync();
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Export cancelled by user");
            // Cancellation is reported through the error banner like any failure.
            ShowError("Export cancelled", "No file was written.");
        }
        catch (IOException ioEx)
        {
            _logger.LogError(ioEx, "Export failed writing {Path}", outputPath);
            // I/O errors get extra advice because a common cause is the target file being open
            // elsewhere.
            ShowError("Could not write the file", ioEx.Message + " Close the file if it is open in another program, or choose another location.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export failed");
            ShowError("Export failed", ex.Message);
        }
        finally
        {
            // Runs for success, failure and cancellation alike, so the timer always stops and the
            // Stop button and flags always reset.
            StopElapsedTimer();
            IsExecuting = false;
            IsCancelling = false;
            _cts?.Dispose();
            _cts = null;
            // Raised explicitly after all flags are cleared so the Start button reflects the final
            // state.
            StartExportCommand.NotifyCanExecuteChanged();
        }
    }

    private void OnProgress(ExportProgress p)
    {
        switch (p.Phase)
        {
            case ExportPhase.LoadingColumns:
                CurrentOperation = "Reading list columns…";
                break;
            case ExportPhase.DownloadingItems:
                CurrentOperation = $"Downloading items… {p.Done:N0} loaded";
                break;
            case ExportPhase.WritingFile:
                // Only the writing phase moves the bar: 250 of 1,000 rows gives 25; a missing or
                // zero total gives 0, and the other phases leave the bar where it was until
                // Completed sets 100.
                OverallProgress = p.Total is > 0 ? 100.0 * p.Done / p.Total!.Value : 0;
                CurrentOperation = $"Writing file… {p.Done:N0} of {p.Total:N0} row(s)";
                break;
            case ExportPhase.Completed:
                OverallProgress = 100;
                break;
        }
    }

    private void StartElapsedTimer()
    {
        _stopwatch.Restart();
        ElapsedTime = "00:00:00";
        // The handler is removed before it is added, so reusing the timer over many runs never
        // attaches it twice.
        _elapsedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick -= OnElapsedTick;
        _elapsedTimer.Tick += OnElapsedTick;
        _elapsedTimer.Start();
    }

    private void StopElapsedTimer()
    {
        _elapsedTimer?.Stop();
        _stopwatch.Stop();
        // Shows the final duration as hours, minutes and seconds once the run ends.
        ElapsedTime = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
    }

    private void OnElapsedTick(object? sender, EventArgs e) => ElapsedTime = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");

    private void ShowError(string title, string subtitle)
    {
        // Leaves IsCompleted false, so after an error the ready screen returns and Start can be
        // pressed again.
        IsBannerError = true;
        IsBannerSuccess = false;
        BannerTitle = title;
        BannerSubtitle = subtitle;
        CurrentOperation = string.Empty;
    }

    [RelayCommand]
    private void CancelExport()
    {
        // Ignores presses when no run is active or a cancel is already pending.
        if (_cts == null || IsCancelling)
        {
            return;
        }

        // Setting IsCancelling hides the Stop button until the finally block of the run clears it.
        IsCancelling = true;
        CurrentOperation = "Cancelling…";
        _cts.Cancel();
    }

    // ---------------------------------------------------------------------
    // Done-state commands
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void OpenFile()
    {
        // Does nothing unless the run finished and the file is still on disk.
        if (!CanOpenResult)
        {
            return;
        }

        try
        {
            // UseShellExecute so the file opens in its associated application.
            Process.Start(new ProcessStartInfo { FileName = OutputPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed launch is only logged; the user sees no banner change.
            _logger.LogWarning(ex, "Could not open exported file {Path}", OutputPath);
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (!CanOpenResult)
        {
            return;
        }

        try
        {
            // Opens Explorer on the file's folder with the file selected.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{OutputPath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not reveal exported file {Path}", OutputPath);
        }
    }

    [RelayCommand]
    private void StartOver() => RequestStartOver?.Invoke();

    /// <summary>Reset progress/banner for another export run while keeping wizard selections.</summary>
    [RelayCommand]
    private void ExportAgain()
    {
        // Clears the banner and progress but keeps the wizard selections, so the next run repeats
        // the same list and columns.
        IsBannerSuccess = false;
        IsBannerError = false;
        BannerTitle = string.Empty;
        BannerSubtitle = string.Empty;
        OverallProgress = 0;
        CurrentOperation = string.Empty;
        SaveTemplatePanel.Reset();
        IsCompleted = false;
        // A new suggestion with a fresh timestamp avoids reusing the previous file name.
        OutputPath = SuggestOutputPath();
        OnPropertyChanged(nameof(CanOpenResult));
        StartExportCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedFormatChanged(ExportFormat value)
    {
        // Keeps the wizard data in step with the chosen format.
        _wizardData.Format = value;

        // Keep the suggested file name in step with the chosen format.
        if (!string.IsNullOrWhiteSpace(OutputPath))
        {
            // Swaps only the extension, so "report.xlsx" becomes "report.csv" when switching to
            // CSV; setting OutputPath also writes the new path into the wizard data.
            OutputPath = Path.ChangeExtension(OutputPath, ExtensionFor(value));
        }
    }

    /// <summary>
    /// Mirrors every path change, including those from Browse, the format hook and a successful
    /// run, back into the wizard data.
    /// </summary>
    partial void OnOutputPathChanged(string value) => _wizardData.OutputPath = value;
}
