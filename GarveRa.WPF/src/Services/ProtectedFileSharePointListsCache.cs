/*
 * Stores one snapshot of the SharePoint lists catalog for each Windows user in a single file, and
 * reads it back. Save maps the snapshot to compact records, serializes them as JSON into a Brotli
 * stream, and encrypts the bytes with DPAPI for the current user. Load reverses each of these
 * steps in the opposite order. One lock serializes Load, Save and Clear on an instance. Load
 * returns null for a missing, unreadable or malformed file instead of throwing, so callers see
 * each of these as a cache miss.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Persists the SharePoint lists catalog to a per-user file using brotli compression and
/// Windows DPAPI encryption. File lives at
/// <c>%LocalAppData%\GarveRa\sharepoint-lists.cache</c>.
/// </summary>
public sealed class ProtectedFileSharePointListsCache : ISharePointListsCache
{
    // The authorization boundary is the Windows user profile; the entropy ties the blob to this cache.
    private static readonly byte[] OptionalEntropy =
        Encoding.UTF8.GetBytes("GarveRa.SharePointLists.v1");

    /// <summary>
    /// WhenWritingDefault leaves out a false H and a zero T. On load those properties come back as
    /// the same defaults, so the round trip still holds.
    /// </summary>
    private static readonly JsonSerializerOptions StorageJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
    };

    private readonly ILogger<ProtectedFileSharePointListsCache> _logger;
    private readonly string _filePath;
    /// <summary>
    /// Guards the file only within this instance. Separate instances or processes using the same
    /// path are not coordinated by this lock.
    /// </summary>
    private readonly object _ioLock = new();

    public ProtectedFileSharePointListsCache(ILogger<ProtectedFileSharePointListsCache> logger)
    {
        _logger = logger;

        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarveRa");
        // Creating the folder here lets Save write straight to the path. The call does nothing if
        // the folder already exists.
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "sharepoint-lists.cache");
    }

    private string CacheFileName => Path.GetFileName(_filePath);

    public SharePointListsCacheSnapshot? Load()
    {
        lock (_ioLock)
        {
            if (!File.Exists(_filePath))
            {
                _logger.LogDebug("SharePoint lists cache miss: {File}", CacheFileName);
                return null;
            }

            try
            {
                var protectedBytes = File.ReadAllBytes(_filePath);
                // Unprotect needs the same entropy bytes and the same Windows user as Save. If the
                // entropy is changed, every existing file fails here and falls into the
                // CryptographicException branch.
                var compressed = ProtectedData.Unprotect(protectedBytes, OptionalEntropy, DataProtectionScope.CurrentUser);

                using var input = new MemoryStream(compressed);
                using var brotli = new BrotliStream(input, CompressionMode.Decompress);
                var cached = JsonSerializer.Deserialize<CachedSnapshot>(brotli, StorageJsonOptions)
                    ?? throw new JsonException("Cache payload deserialized to null.");

                var snapshot = FromCachedSnapshot(cached);
                var listCount = snapshot.Lists?.Count ?? 0;
                _logger.LogDebug(
                    "SharePoint lists cache hit: {ListCount} list(s) from {File}",
                    listCount,
                    CacheFileName);
                return snapshot;
            }
            catch (CryptographicException)
            {
                // Cache file is not readable by this Windows user (different user, tampering, etc.).
                _logger.LogDebug(
                    "SharePoint lists cache load skipped: DPAPI unprotect failed for {File}",
                    CacheFileName);
                return null;
            }
            catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException)
            {
                // This branch catches truncated Brotli data, JSON that does not fit the records,
                // and a file removed between the Exists check and the read. Any other exception
                // type still reaches the caller.
                _logger.LogDebug(
                    "SharePoint lists cache load skipped: corrupt or invalid payload in {File} ({Reason})",
                    CacheFileName,
                    ex.GetType().Name);
                return null;
            }
        }
    }

    public void Save(SharePointListsCacheSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        lock (_ioLock)
        {
            var cached = ToCachedSnapshot(snapshot);

            byte[] compressedBytes;
            using (var compressedStream = new MemoryStream())
            {
                // leaveOpen keeps compressedStream usable after the Brotli stream is disposed.
                // Both usings must close before ToArray: disposing the writer flushes the JSON
                // into Brotli, and disposing Brotli writes its final block, so reading earlier
                // gives a truncated payload.
                using (var brotli = new BrotliStream(compressedStream, CompressionLevel.Optimal, leaveOpen: true))
                using (var writer = new Utf8JsonWriter(brotli))
                {
                    JsonSerializer.Serialize(writer, cached, StorageJsonOptions);
                }

                compressedBytes = compressedStream.ToArray();
            }

            var protectedBytes = ProtectedData.Protect(
                compressedBytes,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);

            // The whole file is overwritten in one call. Exceptions from Protect or from the write
            // are not caught here and reach the caller.
            File.WriteAllBytes(_filePath, protectedBytes);
            var listCount = snapshot.Lists?.Count ?? 0;
            _logger.LogDebug(
                "SharePoint lists cache saved: {ListCount} list(s) to {File}",
                listCount,
                CacheFileName);
        }
    }

    public void Clear()
    {
        lock (_ioLock)
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
                _logger.LogDebug("SharePoint lists cache cleared: {File}", CacheFileName);
            }
        }
    }

    private static CachedSnapshot ToCachedSnapshot(SharePointListsCacheSnapshot snapshot)
    {
        // A null Lists is stored as an empty list and null strings as empty strings, so a round
        // trip never gives back null for these values.
        var lists = snapshot.Lists ?? Enumerable.Empty<SharePointListInfo>();
        return new CachedSnapshot(
            U: snapshot.UserKey ?? string.Empty,
            L: lists.Select(ToCachedRow).ToList(),
            T: snapshot.SavedAtUtc.ToUnixTimeMilliseconds());
    }

    private static CachedList ToCachedRow(SharePointListInfo list) =>
        new(
            I: list.Id ?? string.Empty,
            N: list.Name ?? string.Empty,
            Dn: list.DisplayName ?? string.Empty,
            D: list.Description ?? string.Empty,
            W: list.WebUrl ?? string.Empty,
            S: list.SiteId ?? string.Empty,
            H: list.IsHidden);

    private static SharePointListsCacheSnapshot FromCachedSnapshot(CachedSnapshot cachedSnapshot)
    {
        var lists = (cachedSnapshot.L ?? new List<CachedList>()).ConvertAll(FromCachedRow);
        // T keeps only whole milliseconds since the Unix epoch. For example, a SavedAtUtc of
        // 12:00:00.1234567 +02:00 is stored as 10:00:00.123 UTC and comes back with a zero offset.
        var savedAt = DateTimeOffset.FromUnixTimeMilliseconds(cachedSnapshot.T);
        return new SharePointListsCacheSnapshot(cachedSnapshot.U ?? string.Empty, lists, savedAt);
    }

    private static SharePointListInfo FromCachedRow(CachedList row)
    {
        var name = row.N ?? string.Empty;
        // Only the seven stored fields survive. Created and modified times, template and item
        // count come back as null, empty and zero. IsSystem is recomputed from the stored name
        // rather than saved.
        return new SharePointListInfo
        {
            Id = row.I ?? string.Empty,
            Name = name,
            DisplayName = row.Dn ?? string.Empty,
            Description = row.D ?? string.Empty,
            WebUrl = row.W ?? string.Empty,
            SiteId = row.S ?? string.Empty,
            CreatedDateTime = null,
            LastModifiedDateTime = null,
            IsSystem = SharePointSystemListNames.IsKnownSystem(row.N),
            IsHidden = row.H,
            ListTemplate = string.Empty,
            ItemCount = 0
        };
    }

    /// <summary>
    /// These records are the stored format, and camelCase turns their property names into the JSON
    /// keys u, l, t, dn and so on. Renaming a property makes older files load that field as null or
    /// its default.
    /// </summary>
    private sealed record CachedSnapshot(string U, List<CachedList> L, long T);
    private sealed record CachedList(string I, string N, string Dn, string D, string W, string S, bool H);
}
