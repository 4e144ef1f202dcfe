using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Models.Templates;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Models;

/// <summary>
/// Holds the state shared across the duplicate wizard steps; every property except
/// PendingGroupResolutions raises PropertyChanged through SetField.
/// </summary>
public sealed class DuplicateWizardData : INotifyPropertyChanged
{
    private readonly ILogger<DuplicateWizardData> _logger;

    private IReadOnlyList<SharePointListInfo> _selectedLists = Array.Empty<SharePointListInfo>();
    /// <summary>
    /// Keys are compared ignoring case; the null fallback in the setter keeps the same comparer.
    /// </summary>
    private Dictionary<string, IReadOnlyList<ColumnInfo>> _businessKeyColumnsByList = new(StringComparer.OrdinalIgnoreCase);
    private DuplicateScanOptions _scanOptions = new();
    private List<DuplicateGroup> _groups = new();
    private int _totalGroupsFound;
    private bool _deletionConfirmed;
    private string? _lastSnapshotPath;
    private string _lastApplyErrorMessage = string.Empty;
    private IReadOnlyList<DuplicateResolutionResult> _lastResolutionResults = Array.Empty<DuplicateResolutionResult>();

    public DuplicateWizardData(ILogger<DuplicateWizardData> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Lists selected for duplicate scanning.
    /// </summary>
    public IReadOnlyList<SharePointListInfo> SelectedLists
    {
        get => _selectedLists;
        // Null is replaced with an empty list, so bindings and readers never see null here.
        set => SetField(ref _selectedLists, value ?? Array.Empty<SharePointListInfo>());
    }

    /// <summary>
    /// Business key columns per list identity key (<see cref="WizardData.SharePointListIdentityKey"/>).
    /// </summary>
    public Dictionary<string, IReadOnlyList<ColumnInfo>> BusinessKeyColumnsByList
    {
        get => _businessKeyColumnsByList;
        set => SetField(ref _businessKeyColumnsByList, value ?? new Dictionary<string, IReadOnlyList<ColumnInfo>>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Optional scan configuration.
    /// </summary>
    public DuplicateScanOptions ScanOptions
    {
        get => _scanOptions;
        set => SetField(ref _scanOptions, value ?? new DuplicateScanOptions());
    }

    /// <summary>
    /// Duplicate groups produced by the scan phase.
    /// </summary>
    public List<DuplicateGroup> Groups
    {
        get => _groups;
        set => SetField(ref _groups, value ?? new List<DuplicateGroup>());
    }

    /// <summary>
    /// Total number of duplicate groups found in the most recent scan.
    /// </summary>
    public int TotalGroupsFound
    {
        get => _totalGroupsFound;
        set => SetField(ref _totalGroupsFound, value);
    }

    /// <summary>
    /// Set once the user confirms deletion.
    /// </summary>
    public bool DeletionConfirmed
    {
        get => _deletionConfirmed;
        set => SetField(ref _deletionConfirmed, value);
    }

    /// <summary>
    /// File path of the last rollback snapshot written before destructive apply.
    /// </summary>
    public string? LastSnapshotPath
    {
        get => _lastSnapshotPath;
        set => SetField(ref _lastSnapshotPath, value);
    }

    /// <summary>
    /// Surfaced when snapshot save or deletion apply fails.
    /// </summary>
    public string LastApplyErrorMessage
    {
        get => _lastApplyErrorMessage;
        set => SetField(ref _lastApplyErrorMessage, value ?? string.Empty);
    }

    /// <summary>
    /// Per-row outcomes from the last confirmed deletion apply batch.
    /// </summary>
    public IReadOnlyList<DuplicateResolutionResult> LastResolutionResults
    {
        get => _lastResolutionResults;
        set => SetField(ref _lastResolutionResults, value ?? Array.Empty<DuplicateResolutionResult>());
    }

    /// <summary>
    /// Plain auto-property: assigning it raises no PropertyChanged, unlike the rest of this class.
    /// </summary>
    public IReadOnlyList<DeduplicationGroupResolutionSnapshot>? PendingGroupResolutions { get; set; }

    /// <summary>
    /// Clears all duplicate wizard state (selection, columns, scan options, results) for restart or back navigation.
    /// </summary>
    public void Reset()
    {
        _logger.LogDebug("Duplicate wizard data reset");

        // Each assignment goes through the setter, so bound views get a change notification for
        // every reset field that actually changed.
        SelectedLists = Array.Empty<SharePointListInfo>();
        BusinessKeyColumnsByList = new Dictionary<string, IReadOnlyList<ColumnInfo>>(StringComparer.OrdinalIgnoreCase);
        ScanOptions = new DuplicateScanOptions();
        Groups = new List<DuplicateGroup>();
        TotalGroupsFound = 0;
        DeletionConfirmed = false;
        LastSnapshotPath = null;
        LastApplyErrorMessage = string.Empty;
        LastResolutionResults = Array.Empty<DuplicateResolutionResult>();
        PendingGroupResolutions = null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Reference types compare by reference here, so assigning a new but equal list still
        // raises a notification.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
