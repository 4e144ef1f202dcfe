using System.Collections.Generic;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Represents a request to create an item in a SharePoint list.
/// </summary>
/// <param name="SiteId">The SharePoint site ID.</param>
/// <param name="ListId">The SharePoint list ID.</param>
/// <param name="Fields">The field values for the new item.</param>
public sealed record GraphItemCreateRequest(
    string SiteId,
    string ListId,
    IReadOnlyDictionary<string, object> Fields);
