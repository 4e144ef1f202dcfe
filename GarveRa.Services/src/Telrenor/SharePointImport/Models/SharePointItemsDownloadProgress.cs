namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Progress report for downloading items from a SharePoint list.
/// </summary>
/// <param name="Downloaded">Number of items downloaded so far.</param>
/// <param name="Total">Total number of items in the list (if known; null otherwise).</param>
public readonly record struct SharePointItemsDownloadProgress(int Downloaded, int? Total);
