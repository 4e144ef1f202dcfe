/*
 * Stores one subscription verification cache entry per Windows user, encrypted with DPAPI in its
 * own file in the same local application data folder as the license status cache. The constructor
 * fixes the path, Save serializes and protects the entry over any existing file, Load decrypts and
 * deserializes it, and Clear removes it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// User-scoped DPAPI-backed cache for subscription verification results.
/// </summary>
public sealed class ProtectedFileSubscriptionVerifyCache : ISubscriptionVerifyCache
{
    /// <summary>
    /// This entropy differs from the license status cache's value, so each file decrypts only with
    /// its own class's bytes.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("GarveRa.SubscriptionVerify.v1");
    private static readonly JsonSerializerOptions StorageJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private readonly string _filePath;

    public ProtectedFileSubscriptionVerifyCache()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarveRa");
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "subscription-verify.cache");
    }

    public SubscriptionVerifyCacheEntry? Load()
    {
        if (!System.IO.File.Exists(_filePath))
            return null;

        // Only decryption and JSON errors become null; other exceptions, such as I/O failures
        // while reading, reach the caller.
        try
        {
            var bytes = System.IO.File.ReadAllBytes(_filePath);
            var unprotected = ProtectedData.Unprotect(bytes, OptionalEntropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SubscriptionVerifyCacheEntry>(unprotected, StorageJsonOptions);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(SubscriptionVerifyCacheEntry entry)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(entry, StorageJsonOptions);
        var cipher = ProtectedData.Protect(json, OptionalEntropy, DataProtectionScope.CurrentUser);
        System.IO.File.WriteAllBytes(_filePath, cipher);
    }

    public void Clear()
    {
        if (System.IO.File.Exists(_filePath))
            System.IO.File.Delete(_filePath);
    }
}
