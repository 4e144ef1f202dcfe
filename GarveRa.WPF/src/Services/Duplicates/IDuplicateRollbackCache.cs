using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Persists duplicate-resolution rollback snapshots to a plain JSON file. Every deletion
/// run writes one, so anything removed by this tool can be reconstructed later.
/// </summary>
public interface IDuplicateRollbackCache
{
    /// <summary>
    /// Returns the path of the written file, which may differ from the snapshot id.
    /// </summary>
    Task<string> SaveSnapshotAsync(DuplicateRollbackSnapshot snapshot, CancellationToken cancellationToken);

    Task<DuplicateRollbackSnapshot?> LoadAsync(string path, CancellationToken cancellationToken);

    /// <summary>Lists saved snapshots, newest first.</summary>
    Task<IReadOnlyList<DuplicateRollbackSnapshot>> ListAsync(CancellationToken cancellationToken);

    /// <summary>Same as <see cref="ListAsync"/> but each snapshot paired with its file path (on-disk filename may not match <see cref="DuplicateRollbackSnapshot.SnapshotId"/>).</summary>
    Task<IReadOnlyList<DuplicateRollbackSnapshotEntry>> ListWithPathsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a file path, not a snapshot id, since the file name may not match the id.
    /// </summary>
    void Delete(string path);
}
