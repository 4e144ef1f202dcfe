/*
 * Keeps duplicate rollback snapshots as files under the user's local application data folder. Each
 * snapshot is serialized to camel-case JSON and encrypted with Windows DPAPI for the current user,
 * using fixed entropy. SaveSnapshotAsync returns the new file's path, which LoadAsync and Delete
 * take back. The two list methods decrypt every matching file, skip any that fail, and sort the
 * rest newest first by CreatedAtUtc. One lock per instance serializes all file access made through
 * that instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.Services.Duplicates;

public sealed class ProtectedFileDuplicateRollbackCache : IDuplicateRollbackCache
{
    /// <summary>
    /// The same entropy must be used at Protect and Unprotect. If it changes, existing files fail
    /// to decrypt: LoadAsync then returns null and the list methods skip them.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("GarveRa.DuplicateRollback.v1");
    /// <summary>
    /// Shared by writing and reading, so the camel-case property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions StorageJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private readonly ILogger<ProtectedFileDuplicateRollbackCache> _logger;
    private readonly string _directoryPath;
    /// <summary>
    /// This lock is an instance field. It does not coordinate separate instances or other processes
    /// touching the same folder.
    /// </summary>
    private readonly object _ioLock = new();

    public ProtectedFileDuplicateRollbackCache(ILogger<ProtectedFileDuplicateRollbackCache> logger)
    {
        _logger = logger;
        _directoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarveRa",
            "DuplicateRollback");
        // CreateDirectory does nothing if the folder already exists. It runs only here, so saves
        // assume the folder still exists. The list methods re-check it.
        Directory.CreateDirectory(_directoryPath);
    }

    public Task<string> SaveSnapshotAsync(DuplicateRollbackSnapshot snapshot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        cancellationToken.ThrowIfCancellationRequested();
        // The UTC time is used only for the file name. The snapshot's own CreatedAtUtc, which the
        // lists sort by, is not set here.
        var createdAt = DateTime.UtcNow;
        var timestamp = createdAt.ToString("yyyyMMdd-HHmmss");
        // A second-resolution timestamp alone could collide when two saves land in the same
        // second. The first 8 hex digits of a new GUID separate them.
        var uniqueId = Guid.NewGuid().ToString("N").Substring(0, 8);
        // The name must keep the "duplicate-rollback-" prefix and ".json" suffix, or the list
        // methods' search pattern will not find the file.
        var fileName = $"duplicate-rollback-{timestamp}-{uniqueId}.json";
        var filePath = Path.Combine(_directoryPath, fileName);

        // Serialize, encrypt and write happen under the lock. Any exception, including a missing
        // folder, reaches the caller uncaught.
        lock (_ioLock)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(snapshot, StorageJsonOptions);
            var protectedBytes = ProtectedData.Protect(payload, OptionalEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(filePath, protectedBytes);
        }

        // A null Items collection is logged as 0 items.
        var itemCount = snapshot.Items?.Count ?? 0;
        _logger.LogDebug("Duplicate rollback cache saved: {ItemCount} item(s) to {File}", itemCount, fileName);
        // All work runs synchronously. Cancellation is checked only before the write.
        return Task.FromResult(filePath);
    }

    public Task<DuplicateRollbackSnapshot?> LoadAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_ioLock)
        {
            var fileLabel = GetFileLabel(path);
            // A blank or nonexistent path is a cache miss that returns null, not an exception.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                _logger.LogDebug("Duplicate rollback cache miss: {File}", fileLabel);
                return Task.FromResult<DuplicateRollbackSnapshot?>(null);
            }

            try
            {
                var protectedBytes = File.ReadAllBytes(path);
                var payload = ProtectedData.Unprotect(protectedBytes, OptionalEntropy, DataProtectionScope.CurrentUser);
                var snapshot = JsonSerializer.Deserialize<DuplicateRollbackSnapshot>(payload, StorageJsonOptions);
                // JSON "null" deserializes to a null snapshot and is treated like a bad payload.
                if (snapshot is null)
                {
                    _logger.LogDebug("Duplicate rollback cache load skipped: invalid payload in {File}", fileLabel);
                    return Task.FromResult<DuplicateRollbackSnapshot?>(null);
                }

                var itemCount = snapshot.Items?.Count ?? 0;
                _logger.LogDebug("Duplicate rollback cache hit: {ItemCount} item(s) from {File}", itemCount, fileLabel);
                return Task.FromResult<DuplicateRollbackSnapshot?>(snapshot);
            }
            catch (CryptographicException)
            {
                _logger.LogDebug("Duplicate rollback cache load skipped: DPAPI unprotect failed for {File}", fileLabel);
                return Task.FromResult<DuplicateRollbackSnapshot?>(null);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _logger.LogDebug("Duplicate rollback cache load skipped: corrupt or invalid payload in {File} ({Reason})", fileLabel, ex.GetType().Name);
                return Task.FromResult<DuplicateRollbackSnapshot?>(null);
            }
        }
    }

    public Task<IReadOnlyList<DuplicateRollbackSnapshot>> ListAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Unlike the other methods, the scan runs on a thread-pool thread. The token cancels it
        // before it starts and is checked again per file, throwing OperationCanceledException.
        return Task.Run<IReadOnlyList<DuplicateRollbackSnapshot>>(() =>
        {
            lock (_ioLock)
            {
                if (!Directory.Exists(_directoryPath))
                {
                    return Array.Empty<DuplicateRollbackSnapshot>();
                }

                var files = Directory.GetFiles(_directoryPath, "duplicate-rollback-*.json", SearchOption.TopDirectoryOnly);
                var snapshots = new List<DuplicateRollbackSnapshot>();
                var skipped = 0;
                foreach (var filePath in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Files that fail to read are counted, not thrown, so one damaged file cannot
                    // hide the rest.
                    if (TryReadSnapshotFile(filePath, out var snapshot))
                    {
                        snapshots.Add(snapshot!);
                    }
                    else
                    {
                        skipped++;
                    }
                }

                // Descending order: snapshots created at 10:00 and 11:00 come back as [11:00,
                // 10:00].
                snapshots.Sort(static (left, right) => right.CreatedAtUtc.CompareTo(left.CreatedAtUtc));
                _logger.LogDebug("Duplicate rollback cache listed: {LoadedCount} snapshot(s), {SkippedCount} skipped", snapshots.Count, skipped);
                return snapshots;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Same scan as ListAsync, but each snapshot is paired with its file path so a caller can later
    /// pass it to LoadAsync or Delete.
    /// </summary>
    public Task<IReadOnlyList<DuplicateRollbackSnapshotEntry>> ListWithPathsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.Run<IReadOnlyList<DuplicateRollbackSnapshotEntry>>(() =>
        {
            lock (_ioLock)
            {
                if (!Directory.Exists(_directoryPath))
                {
                    return Array.Empty<DuplicateRollbackSnapshotEntry>();
                }

                var files = Directory.GetFiles(_directoryPath, "duplicate-rollback-*.json", SearchOption.TopDirectoryOnly);
                var snapshots = new List<DuplicateRollbackSnapshotEntry>();
                var skipped = 0;
                foreach (var filePath in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (TryReadSnapshotFile(filePath, out var snapshot))
                    {
                        snapshots.Add(new DuplicateRollbackSnapshotEntry(snapshot!, filePath));
                    }
                    else
                    {
                        skipped++;
                    }
                }

                snapshots.Sort(static (left, right) => right.Snapshot.CreatedAtUtc.CompareTo(left.Snapshot.CreatedAtUtc));
                _logger.LogDebug("Duplicate rollback cache listed: {LoadedCount} snapshot(s), {SkippedCount} skipped", snapshots.Count, skipped);
                return snapshots;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Runs synchronously. A blank or missing path is a silent no-op, while errors from File.Delete
    /// propagate.
    /// </summary>
    public void Delete(string path)
    {
        lock (_ioLock)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            File.Delete(path);
            _logger.LogDebug("Duplicate rollback cache deleted: {File}", Path.GetFileName(path));
        }
    }

    /// <summary>
    /// Takes no lock itself, so callers call it while holding _ioLock. It catches every exception
    /// and reports false with a null snapshot.
    /// </summary>
    private bool TryReadSnapshotFile(string fullPath, out DuplicateRollbackSnapshot? snapshot)
    {
        var fileLabel = Path.GetFileName(fullPath);
        try
        {
            var protectedBytes = File.ReadAllBytes(fullPath);
            var payload = ProtectedData.Unprotect(protectedBytes, OptionalEntropy, DataProtectionScope.CurrentUser);
            snapshot = JsonSerializer.Deserialize<DuplicateRollbackSnapshot>(payload, StorageJsonOptions);
            if (snapshot is not null)
            {
                return true;
            }

            _logger.LogDebug("Duplicate rollback cache list skipped: unreadable {File} (InvalidPayload)", fileLabel);
            snapshot = null;
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Duplicate rollback cache list skipped: unreadable {File} ({Reason})", fileLabel, ex.GetType().Name);
            snapshot = null;
            return false;
        }
    }

    /// <summary>
    /// Logs carry only the file name, never the full directory path.
    /// </summary>
    private static string GetFileLabel(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "<none>";
        }

        return Path.GetFileName(path);
    }
}
