/*
 * Fetches every item of a SharePoint list through Microsoft Graph and turns each one into an
 * ItemInfo whose field values are flattened to plain display values. The public method requests
 * the first page with fields expanded, then follows each page's OdataNextLink through the client's
 * request adapter. Each page goes through AppendPageItems, and the running count is reported after
 * every page. AppendPageItems converts each field with ExtractDisplayValue, which unwraps wrapper
 * objects and collections recursively. Failures are logged and rethrown, and cancellation
 * exceptions pass through unchanged.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Services.Services.Import;

public partial class ImportService
{
    /// <summary>
    /// Items come back in page order. TotalHint is reported as null every time because total is
    /// never assigned. For example, pages of 200, 200 and 50 items report (200, null), (400, null)
    /// and (450, null).
    /// </summary>
    public async Task<List<ItemInfo>> GetAllListItemsWithProgressAsync(
        string accessToken,
        string siteId,
        string listId,
        IProgress<(int Completed, int? TotalHint)>? progress,
        CancellationToken cancellationToken,
        bool assumeAccessTokenAlreadyValidated = false)
    {
        _logger.LogDebug("List items fetch started (with progress) for site {SiteId}, list {ListId}", siteId, listId);

        // IMPORTANT: Do NOT use `using` here.
        // The factory may cache and reuse a single GraphServiceClient instance across calls;
        // disposing it would break subsequent operations.
        var graphClient = _authenticationService.CreateGraphClient(accessToken);

        var allItems = new List<ItemInfo>();

        try
        {
            // Fetch the first page explicitly and stream progress after each batch.
            var page = await graphClient.Sites[siteId]
                .Lists[listId]
                .Items
                .GetAsync(rc =>
                {
                    // Expanding fields puts each item's column values into Fields.AdditionalData.
                    // Without this, AppendPageItems would only receive Ids, and Title, Created and
                    // Modified would stay null.
                    rc.QueryParameters.Expand = ["fields"];
                }, cancellationToken)
                .ConfigureAwait(false);

            int? total = null;

            // Initial batch
            AppendPageItems(page?.Value, allItems);
            // The first page is reported even when it is empty, so a caller with a progress sink
            // always receives at least one report, such as (0, null).
            progress?.Report((allItems.Count, total));

            // Now follow pagination manually but report after each page
            while (!cancellationToken.IsCancellationRequested &&
                   !string.IsNullOrEmpty(page?.OdataNextLink))
            {
                try
                {
                    // Use the low-level request adapter to GET the next link
                    var requestInfo = new RequestInformation
                    {
                        HttpMethod = Method.GET,
                        UrlTemplate = page.OdataNextLink
                    };
                    // The next link becomes the whole URL template, so the request goes to the
                    // address the previous page supplied rather than being rebuilt from the fluent
                    // builder. If the response is null, page?.OdataNextLink is also null, and the
                    // loop ends.
                    page = await graphClient.RequestAdapter.SendAsync(
                        requestInfo,
                        ListItemCollectionResponse.CreateFromDiscriminatorValue,
                        cancellationToken: cancellationToken).ConfigureAwait(false);

                    AppendPageItems(page?.Value, allItems);
                    progress?.Report((allItems.Count, total));
                }
                catch (OperationCanceledException)
                {
                    // Propagate cancellation so the caller can handle it.
                    throw;
                }
                catch (Exception pageEx)
                {
                    _logger.LogError(pageEx, "Error retrieving next page of items from site {SiteId}, list {ListId}", siteId, listId);
                    // A failure on a later page stops paging and is rethrown, so the caller never
                    // receives a partial item list as if it were complete.
                    throw;
                }
            }

            _logger.LogDebug("Retrieved {ItemCount} items (with progress) from site {SiteId}, list {ListId}", allItems.Count, siteId, listId);
            return allItems;
        }
        catch (OperationCanceledException)
        {
            // Bubble up cancellations unchanged.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving items (with progress) from site {SiteId}, list {ListId}", siteId, listId);
            throw;
        }
    }

    /// <summary>
    /// A null page adds nothing. An item without an Id gets an empty string. Because AdditionalData
    /// is a dictionary, each field key is written at most once per item.
    /// </summary>
    private static void AppendPageItems(IList<ListItem>? values, List<ItemInfo> target)
    {
        if (values == null) return;
        foreach (var listItem in values)
        {
            var itemInfo = new ItemInfo
            {
                Id = listItem.Id ?? string.Empty
            };

            if (listItem.Fields?.AdditionalData != null)
            {
                foreach (var kvp in listItem.Fields.AdditionalData)
                {
                    var displayValue = ExtractDisplayValue(kvp.Value);
                    // ExtractDisplayValue returns null for null inputs, and the null-forgiving
                    // operator stores that null in Fields as is.
                    itemInfo.Fields[kvp.Key] = displayValue!;
                }
            }

            // Title, Created and Modified stand among the fields.
            itemInfo.Title = itemInfo.Fields.GetValueOrDefault("Title")?.ToString();
            // Created and Modified are parsed from values that ExtractDisplayValue has already
            // converted, not from the raw Graph objects.
            itemInfo.Created = TryParseSharePointDateField(itemInfo.Fields.GetValueOrDefault("Created"));
            itemInfo.Modified = TryParseSharePointDateField(itemInfo.Fields.GetValueOrDefault("Modified"));

            target.Add(itemInfo);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: pass-through primitives, decimal, then a Value property
    /// (recursing), then LookupValue, DisplayName, Url, then collections, and finally ToString. For
    /// example, a wrapper whose Value holds decimal 3.5 recurses once and returns 3.5 as a double.
    /// </summary>
    private static object? ExtractDisplayValue(object? fieldValue)
    {
        if (fieldValue == null)
            return null;

        // These types pass through unchanged; decimal, Kiota's type for JSON numbers, becomes double.
        // Other numerics, such as long, fall to the final ToString.
        if (fieldValue is string || fieldValue is int || fieldValue is double || fieldValue is bool || fieldValue is DateTime)
            return fieldValue;
        if (fieldValue is decimal number)
            return (double)number;

        var fieldType = fieldValue.GetType();
        // A Value property that exists but is null does not return here; the value falls through
        // to the later property checks.
        if (fieldType.GetProperty("Value") is not null)
        {
            var innerValue = fieldType.GetProperty("Value")?.GetValue(fieldValue);
            if (innerValue != null)
                return ExtractDisplayValue(innerValue);
        }

        if (fieldType.GetProperty("LookupValue") is not null)
        {
            var lookupValue = fieldType.GetProperty("LookupValue")?.GetValue(fieldValue);
            if (lookupValue != null)
                return lookupValue.ToString();
        }

        if (fieldType.GetProperty("Value") is not null)
        {
            var userValue = fieldType.GetProperty("Value")?.GetValue(fieldValue);
            if (userValue != null)
                return userValue.ToString();
        }

        if (fieldType.GetProperty("DisplayName") is not null)
        {
            var displayName = fieldType.GetProperty("DisplayName")?.GetValue(fieldValue);
            if (displayName != null)
                return displayName.ToString();
        }

        if (fieldType.GetProperty("Url") is not null)
        {
            var url = fieldType.GetProperty("Url")?.GetValue(fieldValue);
            if (url != null)
                return url.ToString();
        }

        // Each element is converted recursively, and nulls are dropped. For example, the elements
        // "a", null and decimal 5 become "a; 5". A collection that also exposes Value,
        // LookupValue, DisplayName or Url is caught by those checks first.
        if (fieldValue is System.Collections.IEnumerable enumerable && fieldValue is not string)
        {
            var results = new List<string?>();
            foreach (var item in enumerable)
            {
                var extractedItem = ExtractDisplayValue(item);
                if (extractedItem != null)
                    results.Add(extractedItem.ToString());
            }
            return string.Join("; ", results);
        }

        // Any remaining type, such as long or Guid, becomes its ToString text, so the value is
        // stored as a string rather than its original type.
        return fieldValue.ToString();
    }
}
