using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Pairs a persisted <see cref="DuplicateRollbackSnapshot"/> with the file path it was loaded
/// from. The path is retained so the source file can be deleted once the snapshot has been
/// unwound.
/// </summary>
public sealed record DuplicateRollbackSnapshotEntry(
    DuplicateRollbackSnapshot Snapshot,
    string? FilePath);
