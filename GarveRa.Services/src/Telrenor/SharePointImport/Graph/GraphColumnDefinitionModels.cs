/*
 * Data shapes that System.Text.Json fills from a Graph list-column response, with each JSON
 * property bound by its JsonPropertyName attribute. Every scalar is nullable, so a property
 * missing from the payload stays null rather than taking a default. SharePointColumnMapper reads
 * these objects. It uses the type string or, failing that, whichever facet object is non-null to
 * pick a column type, and it copies facet settings into ColumnValidationInfo.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telrenor.SharePointImport.Graph;

/// <summary>
/// Raw list column payload returned by <c>GET /sites/{id}/lists/{id}/columns</c>.
/// </summary>
public sealed class GraphColumnDefinition
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// This is nullable so an absent flag can be told apart from false; the mapper collapses null
    /// to false for this and the other flags it copies.
    /// </summary>
    [JsonPropertyName("required")]
    public bool? Required { get; set; }

    [JsonPropertyName("readOnly")]
    public bool? ReadOnly { get; set; }

    [JsonPropertyName("hidden")]
    public bool? Hidden { get; set; }

    [JsonPropertyName("indexed")]
    public bool? Indexed { get; set; }

    [JsonPropertyName("enforceUniqueValues")]
    public bool? EnforceUniqueValues { get; set; }

    [JsonPropertyName("isDeletable")]
    public bool? IsDeletable { get; set; }

    [JsonPropertyName("isReorderable")]
    public bool? IsReorderable { get; set; }

    [JsonPropertyName("isSealed")]
    public bool? IsSealed { get; set; }

    [JsonPropertyName("propagateChanges")]
    public bool? PropagateChanges { get; set; }

    /// <summary>Graph <c>type</c> discriminator: text, choice, datetime, number, …</summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// This is null when the payload has no defaultValue object; the mapper renders its inner value
    /// as a string, or as null.
    /// </summary>
    [JsonPropertyName("defaultValue")]
    public DefaultColumnValue? DefaultValue { get; set; }

    [JsonPropertyName("validation")]
    public GraphColumnValidation? Validation { get; set; }

    /// <summary>
    /// The mapper reads only its Id and Name, and passes each through as null when this object is
    /// absent.
    /// </summary>
    [JsonPropertyName("sourceContentType")]
    public SourceContentTypeInfo? SourceContentType { get; set; }

    // ---- Column type facets ----

    [JsonPropertyName("text")]
    public TextColumnSettings? Text { get; set; }

    /// <summary>
    /// Each facet property is non-null only when the payload carries that facet. When the type
    /// string is blank or unrecognised, the mapper picks the column type from the first non-null
    /// facet in its fixed order, so Text outranks Choice, Choice outranks DateTime, and so on.
    /// </summary>
    [JsonPropertyName("choice")]
    public ChoiceColumnSettings? Choice { get; set; }

    [JsonPropertyName("dateTime")]
    public DateTimeColumnSettings? DateTime { get; set; }

    [JsonPropertyName("number")]
    public NumberColumnSettings? Number { get; set; }

    [JsonPropertyName("currency")]
    public CurrencyColumnSettings? Currency { get; set; }

    [JsonPropertyName("personOrGroup")]
    public PersonOrGroupColumnSettings? PersonOrGroup { get; set; }

    [JsonPropertyName("boolean")]
    public BooleanColumnSettings? Boolean { get; set; }

    [JsonPropertyName("hyperlinkOrPicture")]
    public HyperlinkOrPictureColumnSettings? HyperlinkOrPicture { get; set; }

    [JsonPropertyName("geolocation")]
    public GeolocationColumnSettings? Geolocation { get; set; }

    [JsonPropertyName("thumbnail")]
    public ThumbnailColumnSettings? Thumbnail { get; set; }

    [JsonPropertyName("term")]
    public TermColumnSettings? Term { get; set; }

    [JsonPropertyName("lookup")]
    public LookupColumnSettings? Lookup { get; set; }
}

/// <summary>
/// Value is a JsonElement so that a default of any JSON kind (string, number, boolean, object or
/// array) is kept unparsed; the mapper renders it according to its kind.
/// </summary>
public sealed class DefaultColumnValue
{
    [JsonPropertyName("value")]
    public JsonElement? Value { get; set; }
}

public sealed class TextColumnSettings
{
    [JsonPropertyName("allowMultipleLines")]
    public bool? AllowMultipleLines { get; set; }

    [JsonPropertyName("appendChangesToExistingText")]
    public bool? AppendChangesToExistingText { get; set; }

    /// <summary>
    /// This is copied as is into ColumnValidationInfo.MaxLength; null means the payload stated no
    /// length.
    /// </summary>
    [JsonPropertyName("maxLength")]
    public int? MaxLength { get; set; }

    [JsonPropertyName("textType")]
    public string? TextType { get; set; }
}

public sealed class ChoiceColumnSettings
{
    [JsonPropertyName("allowTextEntry")]
    public bool? AllowTextEntry { get; set; }

    /// <summary>
    /// This list instance itself, not a copy, becomes ColumnValidationInfo.AllowedChoices.
    /// </summary>
    [JsonPropertyName("choices")]
    public List<string>? Choices { get; set; }
}

public sealed class DateTimeColumnSettings
{
    [JsonPropertyName("dateFormat")]
    public string? DateFormat { get; set; }

    [JsonPropertyName("displayAs")]
    public string? DisplayAs { get; set; }
}

public sealed class NumberColumnSettings
{
    [JsonPropertyName("minimum")]
    public double? Minimum { get; set; }

    [JsonPropertyName("maximum")]
    public double? Maximum { get; set; }

    /// <summary>
    /// This is a string rather than a number because the mapper converts word values: "two" becomes
    /// 2, "automatic" becomes null, and other values fall back to integer parsing.
    /// </summary>
    [JsonPropertyName("decimalPlaces")]
    public string? DecimalPlaces { get; set; }
}

public sealed class CurrencyColumnSettings
{
    [JsonPropertyName("locale")]
    public string? Locale { get; set; }
}

public sealed class PersonOrGroupColumnSettings
{
    [JsonPropertyName("allowMultipleSelection")]
    public bool? AllowMultipleSelection { get; set; }

    [JsonPropertyName("chooseFromType")]
    public string? ChooseFromType { get; set; }
}

/// <summary>
/// It has no properties because only its presence matters: a non-null Boolean facet makes the
/// mapper detect a Boolean column.
/// </summary>
public sealed class BooleanColumnSettings
{
}

public sealed class HyperlinkOrPictureColumnSettings
{
    [JsonPropertyName("isPicture")]
    public bool? IsPicture { get; set; }
}

/// <summary>
/// Like BooleanColumnSettings it is empty, and its presence alone leads the mapper to the
/// Geolocation type.
/// </summary>
public sealed class GeolocationColumnSettings
{
}

public sealed class ThumbnailColumnSettings
{
}

public sealed class TermColumnSettings
{
    [JsonPropertyName("allowMultipleValues")]
    public bool? AllowMultipleValues { get; set; }

    [JsonPropertyName("showFullyQualifiedName")]
    public bool? ShowFullyQualifiedName { get; set; }
}

public sealed class LookupColumnSettings
{
    [JsonPropertyName("allowMultipleValues")]
    public bool? AllowMultipleValues { get; set; }

    [JsonPropertyName("allowUnlimitedLength")]
    public bool? AllowUnlimitedLength { get; set; }

    /// <summary>
    /// This is copied, with ColumnName, into ColumnValidationInfo as LookupListId and
    /// LookupColumnName.
    /// </summary>
    [JsonPropertyName("listId")]
    public string? ListId { get; set; }

    [JsonPropertyName("columnName")]
    public string? ColumnName { get; set; }
}
