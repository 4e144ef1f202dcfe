/*
 * Persists one desktop license status snapshot per Windows user as camel-cased JSON encrypted with
 * DPAPI in a fixed file under local application data. Save serializes, then protects and
 * overwrites the file; Load reverses those steps; Clear deletes the file; all three share the one
 * path fixed by the constructor.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// User-scoped DPAPI-backed desktop license status cache.
/// </summary>
public sealed class ProtectedFileDesktopLicenseStatusCache : IDesktopLicenseStatusCache
{
    /// <summary>
    /// DPAPI Unprotect needs the same entropy bytes that Protect used, so changing this value makes
    /// existing cache files fail to decrypt, which Load treats as having no cache.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("GarveRa.DesktopLicenseStatus.v2");
    private static readonly JsonSerializerOptions StorageJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private readonly string _filePath;

    public ProtectedFileDesktopLicenseStatusCache()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarveRa");
        // Creates the folder if it is absent and leaves an existing folder as it is.
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "desktop-license-status.cache");
    }

    public DesktopLicenseStatusCacheSnapshot? Load()
    {
        if (!System.IO.File.Exists(_filePath))
            return null;

        try
        {
            var protectedBytes = System.IO.File.ReadAllBytes(_filePath);
            // With CurrentUser scope, a file written under another Windows account fails here with
            // CryptographicException and Load returns null.
            var unprotectedBytes = ProtectedData.Unprotect(protectedBytes, OptionalEntropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<DesktopLicenseStatusCacheSnapshot>(unprotectedBytes, StorageJsonOptions);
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

    public void Save(DesktopLicenseStatusCacheSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var json = JsonSerializer.SerializeToUtf8Bytes(snapshot, StorageJsonOptions);
        var protectedBytes = ProtectedData.Protect(json, OptionalEntropy, DataProtectionScope.CurrentUser);
        System.IO.File.WriteAllBytes(_filePath, protectedBytes);
    }

    public void Clear()
    {
        if (System.IO.File.Exists(_filePath))
            System.IO.File.Delete(_filePath);
    }
}
