using System.Linq;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Represents a request to delete an item from a SharePoint list.
/// </summary>
/// <param name="SiteId">The SharePoint site ID.</param>
/// <param name="ListId">The SharePoint list ID.</param>
/// <param name="ItemId">The unique identifier of the item to delete.</param>
public sealed record GraphItemDeleteRequest(string SiteId, string ListId, string ItemId);
