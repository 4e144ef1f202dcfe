/*
 * Turns stored list-item field JSON into dictionaries for creating items, and builds column-name
 * sets from list definitions. There are two filters. ToCreatePayload drops a broad set of system
 * and file fields. ToRestoreCreatePayload drops only the id, created and modified fields and the
 * author and editor fields. Both filters drop blank names and names starting with '@', and both
 * match names ignoring case. Values become plain CLR values through JsonElementToObject. The
 * column helpers split columns on ReadOnly and add both the trimmed internal name and the trimmed
 * display name.
 */
using System.Text.Json;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Services.Duplicates;

/// <summary>
/// Maps stored item JSON for restore via list item create (POST), excluding read-only/system fields.
/// </summary>
public static class DuplicateRestoreFieldMapper
{
    /// <summary>Parses <paramref name="fieldsJson"/> and returns a create body, or empty when null/blank.</summary>
    public static Dictionary<string, object?> ToCreatePayload(string? fieldsJson)
    {
        if (string.IsNullOrWhiteSpace(fieldsJson))
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }

        // Malformed JSON throws here. A root that is not an object throws when enumerated. Values
        // are converted before the document is disposed, so none of them refer to it.
        using var doc = JsonDocument.Parse(fieldsJson);
        return ToCreatePayload(doc.RootElement);
    }

    public static Dictionary<string, object?> ToCreatePayload(JsonElement fieldsRoot)
    {
        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in fieldsRoot.EnumerateObject())
        {
            if (ShouldExclude(prop.Name))
            {
                continue;
            }

            // Because the dictionary ignores case, a later property whose name differs only in
            // case overwrites an earlier one.
            dict[prop.Name] = JsonElementToObject(prop.Value);
        }

        return dict;
    }

    public static Dictionary<string, object?> ToRestoreCreatePayload(string? fieldsJson)
    {
        if (string.IsNullOrWhiteSpace(fieldsJson))
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }

        // Same parse and disposal rules as ToCreatePayload; only the exclusion filter differs.
        using var doc = JsonDocument.Parse(fieldsJson);
        return ToRestoreCreatePayload(doc.RootElement);
    }

    public static Dictionary<string, object?> ToRestoreCreatePayload(JsonElement fieldsRoot)
    {
        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in fieldsRoot.EnumerateObject())
        {
            if (ShouldExcludeRestoreKey(prop.Name))
            {
                continue;
            }

            dict[prop.Name] = JsonElementToObject(prop.Value);
        }

        return dict;
    }

    /// <summary>Restore filter only (no @odata/odata suffix keys); keys are often display names.</summary>
    public static bool ShouldExcludeRestoreKey(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        // Drops annotation properties such as "@odata.etag", which Graph adds to responses and
        // which are not fields.
        if (name.StartsWith('@'))
        {
            return true;
        }

        // This list is much narrower than ExcludedKeys, so fields such as ContentType or
        // Attachments pass through on restore.
        return RestoreCreateReadOnlyKeys.Contains(name);
    }

    public static bool ShouldExclude(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        if (name.StartsWith('@'))
        {
            return true;
        }

        return ExcludedKeys.Contains(name);
    }

    /// <summary>Columns from the list definition that SharePoint marks read-only.</summary>
    public static HashSet<string> GetReadOnlyFieldKeysFromColumns(IEnumerable<ColumnInfo> columns)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in columns)
        {
            if (!c.ReadOnly)
            {
                continue;
            }

            // Both names are added because stored keys may be internal names or display names, and
            // either one must match.
            if (!string.IsNullOrWhiteSpace(c.Name))
            {
                keys.Add(c.Name.Trim());
            }

            if (!string.IsNullOrWhiteSpace(c.DisplayName))
            {
                keys.Add(c.DisplayName.Trim());
            }
        }

        // Always read-only on the server.
        keys.Add("AuthorLookupId");
        keys.Add("EditorLookupId");
        keys.Add("AppAuthorLookupId");
        keys.Add("AppEditorLookupId");
        return keys;
    }

    /// <summary>Columns whose current values should drive "in-use" checks (not read-only/computed).</summary>
    public static HashSet<string> GetUserColumnFieldKeysFromColumns(IEnumerable<ColumnInfo> columns)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in columns)
        {
            // This is the complement of GetReadOnlyFieldKeysFromColumns, but without the four
            // lookup-ID keys added there.
            if (c.ReadOnly)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(c.Name))
            {
                keys.Add(c.Name.Trim());
            }

            if (!string.IsNullOrWhiteSpace(c.DisplayName))
            {
                keys.Add(c.DisplayName.Trim());
            }
        }

        return keys;
    }

    /// <summary>System keys that are read-only on create — never copy from source JSON.</summary>
    private static readonly HashSet<string> RestoreCreateReadOnlyKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "Modified",
        "Created",
        "Author",
        "AuthorLookupId",
        "Editor",
        "EditorLookupId",
        "AppAuthor",
        "AppAuthorLookupId",
        "AppEditor",
        "AppEditorLookupId",
    };

    private static readonly HashSet<string> ExcludedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "ID", "Id", "Created", "Modified", "Author", "Editor", "ContentType", "Attachments",
        "AppAuthor", "AppEditor", "ComplianceAssetId", "CopySource", "Edit", "GUID", "UID",
        "OData__UIVersionString", "_ModerationStatus", "FileLeafRef", "FileRef", "FileDirRef",
        "UniqueId", "FSObjType", "SortChildren", "ParentLeafName", "ParentUniqueId", "SyncClientId",
        "ProgId", "ScopeId", "MetaInfo", "<HTML>", "Thumbnail", "_HasAttachment", "_PreviewExists",
        "_ShortcutUrl", "_ShortcutSiteId", "_ShortcutWebId", "_ShortcutUniqueId", "MediaServiceMetadata",
        "MediaServiceFastMetadata", "PreviewExists", "IRMgrDocId", "_CommentFlags", "_CommentCount"
    };

    private static object? JsonElementToObject(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.Number:
                // Whole numbers become long and other numbers become double, so 42 gives 42L and
                // 4.5 gives 4.5. Any other number falls back to its raw text.
                if (el.TryGetInt64(out var l))
                {
                    return l;
                }

                if (el.TryGetDouble(out var d))
                {
                    return d;
                }

                return el.GetRawText();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                return null;
            default:
                // Objects and arrays are deserialized from their raw text into object, which
                // System.Text.Json returns as a JsonElement built from that text. It does not
                // depend on the disposed source document.
                return JsonSerializer.Deserialize<object>(el.GetRawText());
        }
    }
}
