// Stand-in for Microsoft Graph / SharePoint Online (a server that can't be had here): an
// HttpMessageHandler answering the Graph v1.0 calls the service library makes from the in-memory
// SharePointStore: GET of me, sites (search, subsites), lists, columns, content types and items; POST of
// items, PATCH of an item's fields, DELETE of items; $expand=fields, paging with @odata.nextLink, $batch
// and Graph-shaped errors. It is handed to the named HttpClient "MicrosoftGraph" as its
// primary handler, so the code keeps its https://graph.microsoft.com/v1.0 URLs.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace SharePointGraph;

/// <summary>Answers Graph v1.0 requests (raw JSON and the Graph SDK's Kiota URLs, where "$" comes as "%24").</summary>
public sealed class SharePointGraphHandler : HttpMessageHandler
{
    private const string Root = "https://graph.microsoft.com/v1.0";

    public SharePointStore Store { get; } = new();

    /// <summary>Page size for list items when the request gives no $top (Graph's default is 200).</summary>
    public int PageSize { get; set; } = 200;

    /// <summary>Page size for sites, subsites and lists.</summary>
    public int CollectionPageSize { get; set; } = 200;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var text = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonNode? body = null;
        (int Status, JsonNode? Body) answer;
        try
        {
            body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            answer = string.IsNullOrWhiteSpace(request.Headers.Authorization?.Parameter) || request.Headers.Authorization.Scheme != "Bearer"
                ? (401, Error("InvalidAuthenticationToken", "Access token is empty."))
                : Answer(request.Method.Method, request.RequestUri!, body);
        }
        catch (System.Text.Json.JsonException e)
        {
            answer = (400, Error("BadRequest", "Invalid JSON: " + e.Message));
        }

        var (status, json) = answer;

        var response = new HttpResponseMessage((HttpStatusCode)status) { RequestMessage = request };
        if (json != null) response.Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json");
        return response;
    }

    private (int Status, JsonNode? Body) Answer(string method, Uri uri, JsonNode? body)
    {
        try
        {
            var path = uri.AbsolutePath;
            if (!uri.Host.Equals("graph.microsoft.com", StringComparison.OrdinalIgnoreCase) || !path.StartsWith("/v1.0/", StringComparison.Ordinal))
                return (404, Error("itemNotFound", $"Unknown resource '{uri}'"));
            var seg = path["/v1.0/".Length..].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            var query = ParseQuery(uri.Query);
            if (seg is ["$batch"] && method == "POST") return (200, Batch(body));
            lock (Store.Gate)
            {
                return Route(method, uri, seg, query, body);
            }
        }
        catch (GraphError e)
        {
            return (e.Status, Error(e.Code, e.Message));
        }
    }

    private (int, JsonNode?) Route(string method, Uri uri, string[] seg, Dictionary<string, string> query, JsonNode? body)
    {
        if (seg is ["me"] && method == "GET")
            return (200, new JsonObject { ["id"] = "d3b07384-0000-4000-8000-000000000011", ["displayName"] = "Stand-in User",
                ["userPrincipalName"] = "user@" + SharePointStore.Host.Replace("sharepoint.com", "onmicrosoft.com") });
        if (seg.Length == 0 || seg[0] != "sites") throw new GraphError(400, "BadRequest", $"Resource not found for the segment '{seg.FirstOrDefault()}'.");
        if (seg.Length == 1 && method == "GET")
        {
            var term = query.GetValueOrDefault("search", "*").Trim('"');
            var sites = Store.Sites.Where(s => term == "*" || s.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase)
                                               || s.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
            return (200, Page(sites.Select(SiteJson), uri, query, CollectionPageSize));
        }

        var site = Store.Site(seg[1]);
        switch (seg.Length, method)
        {
            case (3, "GET") when seg[2] == "sites":
                return (200, Page(Store.Sites.Where(s => s.ParentId == site.Id).Select(SiteJson), uri, query, CollectionPageSize));
            case (3, "GET") when seg[2] == "lists": return (200, Page(site.Lists.Select(l => ListJson(site, l)), uri, query, CollectionPageSize));
        }

        if (seg.Length < 4 || seg[2] != "lists") throw new GraphError(400, "BadRequest", $"Resource not found for the segment '{seg[^1]}'.");
        var list = Store.List(site.Id, seg[3]);
        var rest = seg[4..];
        switch (rest, method)
        {
            case ([], "GET"): return (200, ListJson(site, list));
            case (["columns"], "GET"): return (200, Page(list.Columns.Select(c => c.ToJson()), uri, query, int.MaxValue));
            case (["columns", var name], "GET"):
                var column = list.Columns.FirstOrDefault(c => c.Id.Equals(name, StringComparison.OrdinalIgnoreCase) || c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                             ?? throw new GraphError(404, "itemNotFound", $"Column '{name}' does not exist.");
                return (200, column.ToJson());
            case (["contentTypes"], "GET"):
                return (200, Page(new[] { new JsonObject { ["id"] = list.ContentTypeId, ["name"] = "Item", ["description"] = "Create a new list item.",
                    ["group"] = "List Content Types", ["hidden"] = false } }, uri, query, int.MaxValue));
            case (["contentTypes", var ct, "columns"], "GET"):
                if (!ct.Equals(list.ContentTypeId, StringComparison.OrdinalIgnoreCase)) throw new GraphError(404, "itemNotFound", "Content type not found.");
                return (200, Page(list.Columns.Where(c => !c.BuiltIn || c.Name == "Title").Select(c =>
                {
                    var o = c.ToJson();
                    o["sourceContentType"] = new JsonObject { ["id"] = list.ContentTypeId, ["name"] = "Item" };
                    return o;
                }), uri, query, int.MaxValue));
            case (["items"], "GET"):
                var expand = Expands(query);
                return (200, Page(list.Items.Values.Select(i => ItemJson(site, list, i, expand)), uri, query, PageSize));
            case (["items"], "POST"):
                var fields = body?["fields"] as JsonObject ?? throw new GraphError(400, "invalidRequest", "Invalid request: 'fields' is required.");
                return (201, ItemJson(site, list, Store.CreateItem(list, fields), true));
            case (["items", var id], "GET"): return (200, ItemJson(site, list, SharePointStore.Item(list, id), Expands(query)));
            case (["items", var id], "DELETE"):
                list.Items.Remove(SharePointStore.Item(list, id).Id);
                return (204, null);
            case (["items", var id, "fields"], "PATCH"):
                var item = SharePointStore.Item(list, id);
                Store.UpdateFields(list, item, body as JsonObject ?? throw new GraphError(400, "invalidRequest", "Invalid request body."));
                return (200, SharePointStore.FieldsJson(item));
        }

        throw new GraphError(405, "methodNotAllowed", $"{method} is not supported on '{uri.AbsolutePath}'.");
    }

    /// <summary>JSON batching: up to 20 parts, each answered with its id, status, headers and body.</summary>
    private JsonObject Batch(JsonNode? body)
    {
        if (body?["requests"] is not JsonArray parts) throw new GraphError(400, "BadRequest", "Invalid batch payload format.");
        if (parts.Count > 20) throw new GraphError(400, "BadRequest", "Number of requests exceeds the limit of 20.");
        var responses = new JsonArray();
        foreach (var part in parts)
        {
            var url = part?["url"]?.GetValue<string>() ?? "";
            var (status, answer) = Answer(part?["method"]?.GetValue<string>()?.ToUpperInvariant() ?? "GET",
                new Uri(Root + (url.StartsWith('/') ? url : "/" + url)), part?["body"]?.DeepClone());
            var r = new JsonObject { ["id"] = part?["id"]?.DeepClone(), ["status"] = status,
                ["headers"] = new JsonObject { ["Content-Type"] = "application/json" } };
            if (answer != null) r["body"] = answer;
            responses.Add(r);
        }

        return new JsonObject { ["responses"] = responses };
    }

    /// <summary>One page of rows; further pages are reached by an absolute @odata.nextLink with $skiptoken.</summary>
    private static JsonObject Page(IEnumerable<JsonNode> rows, Uri uri, Dictionary<string, string> query, int pageSize)
    {
        var size = int.TryParse(query.GetValueOrDefault("top"), out var top) && top > 0 ? top : pageSize;
        var skip = int.TryParse(query.GetValueOrDefault("skiptoken"), out var s) ? s : 0;
        var all = rows.ToList();
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(size).ToArray()) };
        if (skip + size < all.Count)
        {
            var keep = query.Where(kv => kv.Key != "skiptoken")
                .Select(kv => (kv.Key == "search" ? "" : "$") + kv.Key + "=" + Uri.EscapeDataString(kv.Value));
            page["@odata.nextLink"] = $"{uri.GetLeftPart(UriPartial.Path)}?{string.Join("&", keep.Append("$skiptoken=" + (skip + size)))}";
        }

        return page;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]).TrimStart('$').ToLowerInvariant();
            result[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }

        return result;
    }

    private static bool Expands(Dictionary<string, string> query) =>
        query.GetValueOrDefault("expand", "").Split(',').Any(e => e.Trim().StartsWith("fields", StringComparison.OrdinalIgnoreCase));

    private static JsonObject SiteJson(SiteEntry s) => new()
    {
        ["id"] = s.Id, ["name"] = s.Name, ["displayName"] = s.DisplayName, ["webUrl"] = s.WebUrl,
    };

    private static JsonObject ListJson(SiteEntry site, ListEntry l) => new()
    {
        ["id"] = l.Id, ["name"] = l.DisplayName.Replace(" ", ""), ["displayName"] = l.DisplayName,
        ["webUrl"] = $"{site.WebUrl}/Lists/{l.DisplayName.Replace(" ", "")}",
        ["list"] = new JsonObject { ["contentTypesEnabled"] = false, ["hidden"] = l.Hidden, ["template"] = l.Template },
    };

    private static JsonObject ItemJson(SiteEntry site, ListEntry list, ItemEntry i, bool expandFields)
    {
        var fields = SharePointStore.FieldsJson(i);
        var o = new JsonObject
        {
            ["@odata.etag"] = fields["@odata.etag"]?.DeepClone(), ["id"] = i.Id.ToString(CultureInfo.InvariantCulture),
            ["createdDateTime"] = SharePointStore.Iso(i.Created), ["lastModifiedDateTime"] = SharePointStore.Iso(i.Modified),
            ["webUrl"] = $"{site.WebUrl}/Lists/{list.DisplayName.Replace(" ", "")}/DispForm.aspx?ID={i.Id}",
            ["contentType"] = new JsonObject { ["id"] = list.ContentTypeId, ["name"] = "Item" },
        };
        if (expandFields) o["fields"] = fields;
        return o;
    }

    private static JsonObject Error(string code, string message) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}
