using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using GarveRa.WPF.Models.Duplicates;

namespace GarveRa.WPF.ViewModels.Restore;

/// <summary>
/// Een selecteerbaar snapshotitem voor de restore view.
/// </summary>
public partial class RestoreSelectableSnapshotItem : ObservableObject
{
    /// <summary>
    /// Filled on the first read of FieldsDisplay and never cleared, so the summary stays fixed for
    /// this instance even if Item.FieldsJson changes later.
    /// </summary>
    private string? _fieldsDisplayCache;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Het snapshot item met metadata.
    /// </summary>
    public DuplicateSnapshotItem Item { get; }

    /// <summary>
    /// Bestandsnaam (ListName).
    /// </summary>
    public string ListName => Item.ListName;

    /// <summary>
    /// Aanmaakdatum (Created).
    /// </summary>
    public DateTime? CreatedDateTime => Item.Created;

    /// <summary>
    /// Wijzigingsdatum (Modified).
    /// </summary>
    public DateTime? ModifiedDateTime => Item.Modified;

    /// <summary>
    /// Samengevoegde visualisatie van alle kolomwaarden (FieldsJson).
    /// </summary>
    public string FieldsDisplay => _fieldsDisplayCache ??= FormatFieldsJson(Item.FieldsJson);

    public RestoreSelectableSnapshotItem(DuplicateSnapshotItem item)
    {
        Item = item;
    }

    /// <summary>
    /// Formatteert FieldsJson naar een leesbare samenvatting.
    /// </summary>
    private static string FormatFieldsJson(string? fieldsJson)
    {
        if (string.IsNullOrWhiteSpace(fieldsJson))
            return string.Empty;

        try
        {
            using var doc = JsonDocument.Parse(fieldsJson);
            // An array or scalar at the root yields an empty summary rather than an error.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return string.Empty;

            var sb = new System.Text.StringBuilder();
            bool first = true;
            // Properties keep their JSON order. An object like
            // {"@odata.etag":"x","Title":"A","Size":3} gives "Title: A • Size: 3".
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Skip technische SharePoint metadata-velden
                if (prop.Name.StartsWith('@')) continue;

                // The separator goes only between shown fields, so an object whose fields all
                // start with '@' yields an empty string.
                if (!first) sb.Append(" • ");
                first = false;
                sb.Append(prop.Name).Append(": ").Append(JsonValueToString(prop.Value));
            }
            return sb.ToString();
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Strings are shown without quotes, numbers keep their raw JSON text, and null or undefined
    /// become empty. Objects and arrays fall through to their raw JSON.
    /// </summary>
    private static string JsonValueToString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? string.Empty,
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Undefined => string.Empty,
        JsonValueKind.Null => string.Empty,
        _ => el.GetRawText()
    };
}
