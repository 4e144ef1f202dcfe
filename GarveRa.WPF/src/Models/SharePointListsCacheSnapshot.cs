/*
 * Record holding one user key's SharePoint lists and the time they were saved.
 */
namespace GarveRa.WPF.Models;

public sealed record SharePointListsCacheSnapshot(
    string UserKey,
    List<SharePointListInfo> Lists,
    DateTimeOffset SavedAtUtc);
