using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// File-backed persistence for the SharePoint lists exposed by the application.
/// </summary>
public interface ISharePointListsCache
{
    /// <summary>
    /// Null when no snapshot exists on disk.
    /// </summary>
    SharePointListsCacheSnapshot? Load();

    void Save(SharePointListsCacheSnapshot snapshot);

    void Clear();
}
