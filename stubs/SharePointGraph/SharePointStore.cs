// Stand-in for Microsoft Graph / SharePoint Online (a server that can't be had here): the in-memory
// tenant behind SharePointGraphHandler. Sites, lists, columns, the list's "Item" content type and
// items, with the field rules SharePoint applies when an item is written.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SharePointGraph;

/// <summary>Column kinds the stand-in knows, each answered with its Graph facet.</summary>
public enum ColumnKind { Text, Number, Boolean, DateTime, Choice, Lookup, Person, Counter, Computed }

/// <summary>A Graph-shaped failure: HTTP status, Graph error code and message.</summary>
public sealed class GraphError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class SiteEntry
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public required string WebUrl { get; init; }
    public string? ParentId { get; init; }
    public List<ListEntry> Lists { get; } = new();
}

public sealed class ListEntry
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public string Template { get; init; } = "genericList";
    public bool Hidden { get; init; }
    public string ContentTypeId { get; } = "0x0100" + Guid.NewGuid().ToString("N").ToUpperInvariant();
    public List<ColumnEntry> Columns { get; } = new();
    /// <summary>Items by id; each holds only the field values written to it.</summary>
    public SortedDictionary<int, ItemEntry> Items { get; } = new();
    internal int NextId = 1;
}

public sealed class ColumnEntry
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public ColumnKind Kind { get; init; }
    public bool Required { get; init; }
    public bool ReadOnly { get; init; }
    public bool BuiltIn { get; init; }
    public List<string> Choices { get; init; } = new();
    public string? LookupListId { get; init; }
    public string LookupColumnName { get; init; } = "Title";
    public string? DefaultValue { get; init; }

    /// <summary>The column as GET .../columns answers it (facet per kind).</summary>
    public JsonObject ToJson()
    {
        // The hidden, indexed and enforceUniqueValues flags and the empty description are fixed
        // values in this stub for every column, whereas SharePoint reports each column's own
        // settings.
        var o = new JsonObject
        {
            ["columnGroup"] = BuiltIn ? "_Hidden" : "Custom Columns", ["description"] = "",
            ["displayName"] = DisplayName, ["enforceUniqueValues"] = false, ["hidden"] = false,
            ["id"] = Id, ["indexed"] = false, ["name"] = Name, ["readOnly"] = ReadOnly, ["required"] = Required,
        };
        switch (Kind)
        {
            // Every text column reports a fixed single-line, 255-character facet in this stub,
            // whereas SharePoint reports the column's own allowMultipleLines and maxLength.
            case ColumnKind.Text: o["text"] = new JsonObject { ["allowMultipleLines"] = false, ["maxLength"] = 255 }; break;
            case ColumnKind.Number: o["number"] = new JsonObject { ["decimalPlaces"] = "automatic", ["displayAs"] = "number" }; break;
            case ColumnKind.Boolean: o["boolean"] = new JsonObject(); break;
            case ColumnKind.DateTime: o["dateTime"] = new JsonObject { ["displayAs"] = "default", ["format"] = "dateTime" }; break;
            case ColumnKind.Choice:
                o["choice"] = new JsonObject { ["allowTextEntry"] = false, ["displayAs"] = "dropDownMenu",
                    ["choices"] = new JsonArray(Choices.Select(c => (JsonNode?)c).ToArray()) };
                break;
            case ColumnKind.Lookup:
                o["lookup"] = new JsonObject { ["allowMultipleValues"] = false, ["allowUnlimitedLength"] = false,
                    ["columnName"] = LookupColumnName, ["listId"] = LookupListId };
                break;
            case ColumnKind.Person: o["personOrGroup"] = new JsonObject { ["allowMultipleSelection"] = false, ["chooseFromType"] = "peopleOnly" }; break;
        }
        if (DefaultValue != null) o["defaultValue"] = new JsonObject { ["value"] = DefaultValue };
        return o;
    }
}

public sealed class ItemEntry
{
    public int Id { get; init; }
    public DateTime Created { get; init; }
    public DateTime Modified { get; set; }
    /// <summary>Written values by internal name (lookups under "{Name}LookupId").</summary>
    public JsonObject Fields { get; } = new();
}

/// <summary>The in-memory tenant: seeding methods for tests and the write rules SharePoint applies.</summary>
public sealed class SharePointStore
{
    public const string Host = "contoso.sharepoint.com";
    public const int AuthorLookupId = 11;
    private readonly object _gate = new();
    public List<SiteEntry> Sites { get; } = new();

    internal object Gate => _gate;

    public SiteEntry AddSite(string displayName, string? parentSiteId = null)
    {
        lock (_gate)
        {
            var name = displayName.Replace(" ", "");
            var parent = parentSiteId == null ? null : Site(parentSiteId);
            var site = new SiteEntry
            {
                Id = $"{Host},{Guid.NewGuid()},{Guid.NewGuid()}", Name = name, DisplayName = displayName, ParentId = parent?.Id,
                WebUrl = parent == null ? $"https://{Host}/sites/{name}" : $"{parent.WebUrl}/{name}",
            };
            Sites.Add(site);
            return site;
        }
    }

    /// <summary>Adds a list with SharePoint's built-in columns (Title required, ID, Created, ...).</summary>
    public ListEntry AddList(string siteId, string displayName, string template = "genericList", bool hidden = false)
    {
        lock (_gate)
        {
            var list = new ListEntry { Id = Guid.NewGuid().ToString(), DisplayName = displayName, Template = template, Hidden = hidden };
            list.Columns.Add(new ColumnEntry { Name = "Title", DisplayName = "Title", Kind = ColumnKind.Text, Required = true, BuiltIn = true });
            foreach (var (n, k) in new[] { ("ID", ColumnKind.Counter), ("ContentType", ColumnKind.Computed), ("Created", ColumnKind.DateTime),
                         ("Modified", ColumnKind.DateTime), ("Author", ColumnKind.Person), ("Editor", ColumnKind.Person) })
            {
                list.Columns.Add(new ColumnEntry { Name = n, DisplayName = n == "Author" ? "Created By" : n == "Editor" ? "Modified By" : n,
                    Kind = k, ReadOnly = true, BuiltIn = true });
            }
            Site(siteId).Lists.Add(list);
            return list;
        }
    }

    public ColumnEntry AddColumn(string siteId, string listId, string name, ColumnKind kind, bool required = false,
        bool readOnly = false, string? displayName = null, IEnumerable<string>? choices = null, string? lookupListId = null)
    {
        lock (_gate)
        {
            var column = new ColumnEntry
            {
                Name = name, DisplayName = displayName ?? name, Kind = kind, Required = required, ReadOnly = readOnly,
                Choices = choices?.ToList() ?? new(), LookupListId = lookupListId,
            };
            List(siteId, listId).Columns.Add(column);
            return column;
        }
    }

    /// <summary>Adds an item as POST .../items would (same rules); returns its id.</summary>
    public int AddItem(string siteId, string listId, IDictionary<string, object?> fields)
    {
        lock (_gate)
        {
            return CreateItem(List(siteId, listId), (JsonObject)JsonSerializer.SerializeToNode(fields)!).Id;
        }
    }

    public SiteEntry Site(string siteId) =>
        Sites.FirstOrDefault(s => string.Equals(s.Id, siteId, StringComparison.OrdinalIgnoreCase))
        ?? throw new GraphError(404, "itemNotFound", "The provided path does not exist, or does not represent a site");

    public ListEntry List(string siteId, string listId) =>
        Site(siteId).Lists.FirstOrDefault(l => string.Equals(l.Id, listId, StringComparison.OrdinalIgnoreCase)
                                               || string.Equals(l.DisplayName, listId, StringComparison.OrdinalIgnoreCase))
        ?? throw new GraphError(404, "itemNotFound", "List does not exist.");

    internal static ItemEntry Item(ListEntry list, string itemId) =>
        int.TryParse(itemId, out var id) && list.Items.TryGetValue(id, out var item)
            ? item
            : throw new GraphError(404, "itemNotFound", "Item not found");

    internal ItemEntry CreateItem(ListEntry list, JsonObject fields)
    {
        var now = Now();
        var item = new ItemEntry { Id = list.NextId, Created = now, Modified = now };
        ApplyFields(list, item, fields);
        list.NextId++;
        list.Items[item.Id] = item;
        return item;
    }

    internal void UpdateFields(ListEntry list, ItemEntry item, JsonObject fields)
    {
        var probe = new ItemEntry { Id = item.Id, Created = item.Created };
        foreach (var kv in item.Fields) probe.Fields[kv.Key] = kv.Value?.DeepClone();
        ApplyFields(list, probe, fields);
        item.Fields.Clear();
        foreach (var kv in probe.Fields.ToList()) { probe.Fields.Remove(kv.Key); item.Fields[kv.Key] = kv.Value; }
        item.Modified = Now();
    }

    /// <summary>Writes fields into item under SharePoint's rules; throws GraphError(400) before a partial write.</summary>
    private static void ApplyFields(ListEntry list, ItemEntry item, JsonObject fields)
    {
        foreach (var (key, value) in fields)
        {
            if (key.StartsWith("@odata", StringComparison.Ordinal)) continue;
            var isLookupId = key.EndsWith("LookupId", StringComparison.OrdinalIgnoreCase);
            var baseName = isLookupId ? key[..^"LookupId".Length] : key;
            var column = list.Columns.FirstOrDefault(c => string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase))
                         ?? list.Columns.FirstOrDefault(c => isLookupId && c.Kind == ColumnKind.Lookup
                                                             && string.Equals(c.Name, baseName, StringComparison.OrdinalIgnoreCase))
                         ?? throw Invalid($"Field '{key}' is not recognized");
            if (column.ReadOnly) throw Invalid($"Field '{column.Name}' is read-only");
            var storedName = column.Kind == ColumnKind.Lookup ? column.Name + "LookupId" : column.Name;
            if (column.Kind == ColumnKind.Lookup && !isLookupId) throw Invalid($"Field '{key}' is not recognized");
            var converted = Convert(column, value);
            if (converted == null) item.Fields.Remove(storedName);
            else item.Fields[storedName] = converted;
        }

        foreach (var column in list.Columns.Where(c => c.Required && !c.ReadOnly))
        {
            var storedName = column.Kind == ColumnKind.Lookup ? column.Name + "LookupId" : column.Name;
            if (!item.Fields.TryGetPropertyValue(storedName, out var v) || v == null || v.ToString().Length == 0)
                throw Invalid($"Field '{column.Name}' is required.");
        }
    }

    private static JsonNode? Convert(ColumnEntry column, JsonNode? value)
    {
        if (value == null || (value is JsonValue sv && sv.TryGetValue<string>(out var s0) && s0.Length == 0)) return null;
        if (value is not JsonValue v) throw Invalid($"Value for field '{column.Name}' must be a single value");
        var text = v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
        JsonNode Bad() => throw Invalid($"Cannot convert value '{text}' to {column.Kind} for field '{column.Name}'");
        switch (column.Kind)
        {
            case ColumnKind.Number:
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? JsonValue.Create(d) : Bad();
            case ColumnKind.Boolean:
                if (bool.TryParse(text, out var b)) return JsonValue.Create(b);
                return text is "1" or "0" ? JsonValue.Create(text == "1") : Bad();
            case ColumnKind.DateTime:
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
                    ? JsonValue.Create(Iso(dt)) : Bad();
            case ColumnKind.Lookup:
                return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0
                    ? JsonValue.Create(id.ToString(CultureInfo.InvariantCulture)) : Bad();
            case ColumnKind.Text when text.Length > 255:
                throw Invalid($"The value of field '{column.Name}' exceeds the maximum length of 255 characters");
            default:
                return JsonValue.Create(text);
        }
    }

    /// <summary>The item's "fields" object as Graph returns it with $expand=fields.</summary>
    internal static JsonObject FieldsJson(ItemEntry item)
    {
        // AuthorLookupId and EditorLookupId are the same fixed AuthorLookupId for every item in
        // this stub, whereas SharePoint gives the lookup ids of the users who created and last
        // modified the item.
        var o = new JsonObject
        {
            ["@odata.etag"] = $"\"{item.Id},{item.Modified.Ticks}\"", ["id"] = item.Id.ToString(CultureInfo.InvariantCulture),
            ["ContentType"] = "Item", ["Created"] = Iso(item.Created), ["Modified"] = Iso(item.Modified),
            ["AuthorLookupId"] = AuthorLookupId.ToString(CultureInfo.InvariantCulture),
            ["EditorLookupId"] = AuthorLookupId.ToString(CultureInfo.InvariantCulture),
        };
        foreach (var kv in item.Fields) o[kv.Key] = kv.Value?.DeepClone();
        return o;
    }

    internal static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static DateTime Now()
    {
        var now = DateTime.UtcNow;
        return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
    }

    private static GraphError Invalid(string message) => new(400, "invalidRequest", message);
}
