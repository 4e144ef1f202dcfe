/*
 * Persists one license status snapshot; Load's nullable return means callers must handle an absent
 * snapshot.
 */
using GarveRa.Core.Contracts.Desktop;

namespace GarveRa.Services.Services.Licensing;

public interface IDesktopLicenseStatusCache
{
    DesktopLicenseStatusCacheSnapshot? Load();

    void Save(DesktopLicenseStatusCacheSnapshot snapshot);

    void Clear();
}
