/*
 * Holds the rollback snapshot picked in the restore wizard, both as an object and as a file path,
 * and raises PropertyChanged when either changes so bound views refresh; Reset clears both back to
 * null.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace GarveRa.WPF.Models;

/// <summary>
/// Data structure for deduplication rollback wizard steps.
/// </summary>
public sealed class RestoreWizardData : INotifyPropertyChanged
{
    private readonly ILogger<RestoreWizardData> _logger;
    /// <summary>
    /// Set separately from the path below; nothing in this class keeps the two in step.
    /// </summary>
    private GarveRa.WPF.Models.Duplicates.DuplicateRollbackSnapshot? _selectedSnapshot;
    private string? _selectedSnapshotPath;

    public GarveRa.WPF.Models.Duplicates.DuplicateRollbackSnapshot? SelectedSnapshot
    {
        get => _selectedSnapshot;
        set => SetField(ref _selectedSnapshot, value);
    }

    public string? SelectedSnapshotPath
    {
        get => _selectedSnapshotPath;
        set => SetField(ref _selectedSnapshotPath, value);
    }

    public RestoreWizardData(ILogger<RestoreWizardData> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Resets all data to initial values.
    /// </summary>
    public void Reset()
    {
        _logger.LogDebug("Restore wizard data reset");
        // Assigning through the setters means each clear raises PropertyChanged, unless the value
        // was already null.
        SelectedSnapshot = null;
        SelectedSnapshotPath = null;
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Reassigning an equal value stores nothing and raises no event, so repeated sets of the
        // same snapshot stay silent.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion
}
