/*
 * Persists a fuzzy-find snapshot as one per-user file. Save writes a binary payload and encrypts
 * it with DPAPI for the current Windows user, Load decrypts and parses it back, and Clear deletes
 * the file. All three hold the same instance lock, so a read never interleaves with a write on
 * this instance. Load treats a missing, undecryptable, mismatched or truncated file as a cache
 * miss and returns null.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.Models.FuzzyFind;

namespace GarveRa.WPF.Services.FuzzyFind;

/// <summary>
/// Per-user fuzzy-find payload in LocalApplicationData, protected with DPAPI (current user only).
/// </summary>
public sealed class ProtectedFileFuzzyFindItemsCache : IFuzzyFindItemsCache
{
    private readonly ILogger<ProtectedFileFuzzyFindItemsCache> _logger;
    private readonly string _filePath;
    private readonly object _ioLock = new();

    /// <summary>
    /// Must be the same on Protect and Unprotect. Data protected with other entropy fails to
    /// unprotect, and Load then reports a miss.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("GarveRa.FuzzyFindItems.v1");
    private const int MagicHeader = 0x46555A59; // "FUZY"

    public ProtectedFileFuzzyFindItemsCache(ILogger<ProtectedFileFuzzyFindItemsCache> logger)
    {
        _logger = logger;

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarveRa");
        // The folder is created at construction so Save can write without checking. Creating an
        // existing folder does nothing.
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "fuzzy-find-items.cache");
    }

    private string CacheFileName => Path.GetFileName(_filePath);

    public FuzzyFindCacheSnapshot? Load()
    {
        lock (_ioLock)
        {
            if (!File.Exists(_filePath))
            {
                _logger.LogDebug("Fuzzy-find items cache miss: {File}", CacheFileName);
                return null;
            }

            try
            {
                var enc = File.ReadAllBytes(_filePath);
                // CurrentUser scope means only the same Windows account can decrypt. A file from
                // another account raises the CryptographicException handled below.
                var plain = ProtectedData.Unprotect(enc, OptionalEntropy, DataProtectionScope.CurrentUser);
                using var ms = new MemoryStream(plain);
                using var br = new BinaryReader(ms, Encoding.UTF8, leaveOpen: false);
                var snapshot = Deserialize(br);
                var itemCount = snapshot.Items?.Count ?? 0;
                _logger.LogDebug(
                    "Fuzzy-find items cache hit: {ItemCount} item(s) from {File}",
                    itemCount,
                    CacheFileName);
                return snapshot;
            }
            catch (CryptographicException)
            {
                _logger.LogDebug(
                    "Fuzzy-find items cache load skipped: DPAPI unprotect failed for {File}",
                    CacheFileName);
                return null;
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IOException)
            {
                // A bad magic value or version raises InvalidDataException from Deserialize, and a
                // truncated payload raises EndOfStreamException; both become a miss. Other
                // exception types propagate.
                _logger.LogDebug(
                    "Fuzzy-find items cache load skipped: corrupt or invalid payload in {File} ({Reason})",
                    CacheFileName,
                    ex.GetType().Name);
                return null;
            }
        }
    }

    public void Save(FuzzyFindCacheSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        lock (_ioLock)
        {
            using var ms = new MemoryStream();
            // The writer's using block ends before ToArray, so everything written is flushed into
            // the stream. leaveOpen leaves the MemoryStream to the outer using.
            using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                Serialize(bw, snapshot);
            }

            var plain = ms.ToArray();
            var enc = ProtectedData.Protect(plain, OptionalEntropy, DataProtectionScope.CurrentUser);
            // Replaces any previous file in full.
            File.WriteAllBytes(_filePath, enc);

            var itemCount = snapshot.Items?.Count ?? 0;
            _logger.LogDebug(
                "Fuzzy-find items cache saved: {ItemCount} item(s) to {File}",
                itemCount,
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
                _logger.LogDebug("Fuzzy-find items cache cleared: {File}", CacheFileName);
            }
        }
    }

    /// <summary>
    /// The layout is int magic, int version, user key, UTC ticks as a long, and item count. Each
    /// item then has five strings, a field count and key/value string pairs. BinaryWriter writes
    /// strings length-prefixed in UTF-8. Nulls are written as empty, so they read back as empty
    /// strings.
    /// </summary>
    private static void Serialize(BinaryWriter writer, FuzzyFindCacheSnapshot snapshot)
    {
        writer.Write(MagicHeader);
        writer.Write(FuzzyFindCacheSnapshot.CurrentVersion);

        writer.Write(snapshot.UserKey ?? string.Empty);
        writer.Write(snapshot.SavedAtUtc.UtcTicks);

        var items = snapshot.Items;
        writer.Write(items.Count);
        foreach (var item in items)
        {
            writer.Write(item.SiteId ?? string.Empty);
            writer.Write(item.ListId ?? string.Empty);
            writer.Write(item.ListDisplayName ?? string.Empty);
            writer.Write(item.ListWebUrl ?? string.Empty);
            writer.Write(item.ItemId ?? string.Empty);

            writer.Write(item.Fields.Count);
            foreach (var kvp in item.Fields)
            {
                writer.Write(kvp.Key ?? string.Empty);
                writer.Write(kvp.Value ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// Reads fields in exactly the order Serialize writes them, so a change to one must be mirrored
    /// in the other. Files written with a different CurrentVersion are rejected here.
    /// </summary>
    private static FuzzyFindCacheSnapshot Deserialize(BinaryReader reader)
    {
        var magic = reader.ReadInt32();
        if (magic != MagicHeader)
            throw new InvalidDataException("Unexpected cache header.");

        var version = reader.ReadInt32();
        if (version != FuzzyFindCacheSnapshot.CurrentVersion)
            throw new InvalidDataException("Unsupported cache version.");

        // The ticks are rebuilt with a zero offset, matching the UtcTicks written by Serialize.
        var snapshot = new FuzzyFindCacheSnapshot
        {
            Version = version,
            UserKey = reader.ReadString(),
            SavedAtUtc = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero),
        };

        var itemCount = reader.ReadInt32();
        snapshot.Items = new List<FuzzyFindItem>(itemCount);
        for (var i = 0; i < itemCount; i++)
        {
            var item = new FuzzyFindItem
            {
                SiteId = reader.ReadString(),
                ListId = reader.ReadString(),
                ListDisplayName = reader.ReadString(),
                ListWebUrl = reader.ReadString(),
                ItemId = reader.ReadString(),
            };

            var fieldCount = reader.ReadInt32();
            // A repeated key in the payload overwrites the earlier value instead of throwing.
            item.Fields = new Dictionary<string, string>(fieldCount);
            for (var f = 0; f < fieldCount; f++)
            {
                var key = reader.ReadString();
                var value = reader.ReadString();
                item.Fields[key] = value;
            }

            snapshot.Items.Add(item);
        }

        return snapshot;
    }
}
