using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Supplies the SharePoint list catalog to views and notifies them when it changes.
/// </summary>
public interface ISharePointListCatalogPresenter : IDisposable
{
    /// <summary>
    /// Raised with the whole current catalog, not a delta.
    /// </summary>
    event Action<IReadOnlyList<SharePointListInfo>>? ListsUpdated;

    /// <summary>
    /// setLoading is called with true while work runs and false when it ends.
    /// </summary>
    Task<bool> PrepareAsync(Action<bool>? setLoading = null, CancellationToken cancellationToken = default);

    Task ReloadAsync(Action<bool>? setLoading = null, CancellationToken cancellationToken = default);
}
