namespace GarveRa.Services.Services.Export;

/// <summary>
/// Coarse phase of work in an export (UI can format accordingly).
/// </summary>
public enum ExportPhase
{
    /// <summary>
    /// Values are fixed so persisted or logged phase numbers keep their meaning; phases are
    /// reported in this order during an export.
    /// </summary>
    LoadingColumns = 0,
    DownloadingItems = 1,
    WritingFile = 2,
    Completed = 3
}

/// <summary>
/// Progress of an export.
/// </summary>
/// <remarks>
/// <see cref="Phase"/> is <see cref="ExportPhase.DownloadingItems"/> only while reporting item downloads from Graph;
/// <see cref="Total"/> is <c>null</c> if the server total is unknown. <see cref="Done"/> is items retrieved so far.
/// </remarks>
public readonly record struct ExportProgress(ExportPhase Phase, int Done, int? Total);
