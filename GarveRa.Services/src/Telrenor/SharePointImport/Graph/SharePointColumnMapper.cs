/*
 * Converts one deserialized Graph column into the domain metadata record. Map first settles the
 * column type through DetectType, which tries the trimmed, lower-cased type string and falls back
 * to probing facet objects in a fixed order. Map then flattens the flags, the default value and
 * the content-type details. Finally it hands the column to ExtractValidation, which gathers
 * validation text and per-facet settings into a fresh ColumnValidationInfo. All methods are static
 * and keep no state between calls.
 */
using System;
using System.Text.Json;
using Telrenor.SharePointImport.Models;

namespace Telrenor.SharePointImport.Graph;

/// <summary>
/// Maps Graph column definition DTOs to <see cref="SharePointColumnMetadata"/> (domain).
/// </summary>
public static class SharePointColumnMapper
{
    /// <summary>
    /// The column must be non-null, because its members are read directly. A missing Id or Name
    /// becomes an empty string, and each nullable flag becomes false unless it is exactly true.
    /// DisplayName falls back to Name when it is null or empty, so a column named "Title" with an
    /// empty displayName shows "Title". Validation is never null, because ExtractValidation always
    /// builds a new object.
    /// </summary>
    public static SharePointColumnMetadata Map(GraphColumnDefinition column)
    {
        var detectedType = DetectType(column);

        return new SharePointColumnMetadata
        {
            Id = column.Id ?? string.Empty,
            InternalName = column.Name ?? string.Empty,
            DisplayName = !string.IsNullOrEmpty(column.DisplayName)
                ? column.DisplayName
                : (column.Name ?? string.Empty),
            ColumnType = detectedType,
            Required = column.Required == true,
            ReadOnly = column.ReadOnly == true,
            Hidden = column.Hidden == true,
            Indexed = column.Indexed == true,
            EnforceUniqueValues = column.EnforceUniqueValues == true,
            DefaultValue = DefaultValueToString(column.DefaultValue),
            SourceContentTypeId = column.SourceContentType?.Id,
            SourceContentTypeName = column.SourceContentType?.Name,
            Validation = ExtractValidation(column, detectedType)
        };
    }

    /// <summary>
    /// A null column returns Unknown. A recognised type string wins even if the facets suggest
    /// another type; a blank or unrecognised string falls through to facet detection.
    /// </summary>
    public static SharePointColumnType DetectType(GraphColumnDefinition? column)
    {
        if (column is null) return SharePointColumnType.Unknown;

        if (!string.IsNullOrWhiteSpace(column.Type))
        {
            // Trimming and lower-casing make the match tolerant, so " DateTime " matches the
            // "datetime" case.
            var t = column.Type.Trim().ToLowerInvariant();
            switch (t)
            {
                case "text": return SharePointColumnType.Text;
                case "note": return SharePointColumnType.Note;
                case "choice": return SharePointColumnType.Choice;
                case "datetime": return SharePointColumnType.DateTime;
                case "number": return SharePointColumnType.Number;
                case "currency": return SharePointColumnType.Currency;
                case "user": return SharePointColumnType.User;
                case "boolean": return SharePointColumnType.Boolean;
                case "url": return SharePointColumnType.Url;
                case "location": return SharePointColumnType.Location;
                case "geolocation": return SharePointColumnType.Geolocation;
                case "thumbnail": return SharePointColumnType.Thumbnail;
                case "term": return SharePointColumnType.Term;
                case "lookup": return SharePointColumnType.Lookup;
                case "calculated": return SharePointColumnType.Calculated;
                case "contentapprovalstatus": return SharePointColumnType.ContentApprovalStatus;
                case "unknownfuturevalue": return SharePointColumnType.UnknownFutureValue;
            }
        }

        // This is also reached for a non-blank type that no case lists, such as "hyperlink", which
        // leaves the facets to decide.
        return DetectTypeFromFacet(column);
    }

    /// <summary>
    /// The facets are checked in a fixed order and the first non-null one decides, so a column
    /// carrying both a text facet and a choice facet is reported as Text or Note.
    /// </summary>
    private static SharePointColumnType DetectTypeFromFacet(GraphColumnDefinition column)
    {
        // A text facet whose allowMultipleLines is true yields Note; false or null yields Text.
        if (column.Text is not null)
        {
            if (column.Text.AllowMultipleLines == true)
                return SharePointColumnType.Note;
            return SharePointColumnType.Text;
        }

        if (column.Choice is not null) return SharePointColumnType.Choice;
        if (column.DateTime is not null) return SharePointColumnType.DateTime;
        if (column.Number is not null) return SharePointColumnType.Number;
        if (column.Currency is not null) return SharePointColumnType.Currency;
        if (column.PersonOrGroup is not null) return SharePointColumnType.User;
        if (column.Boolean is not null) return SharePointColumnType.Boolean;
        if (column.HyperlinkOrPicture is not null) return SharePointColumnType.Url;
        if (column.Geolocation is not null) return SharePointColumnType.Geolocation;
        if (column.Thumbnail is not null) return SharePointColumnType.Thumbnail;
        if (column.Term is not null) return SharePointColumnType.Term;
        if (column.Lookup is not null) return SharePointColumnType.Lookup;

        // With no facet present, as in a payload holding only id and name, the result is Unknown.
        return SharePointColumnType.Unknown;
    }

    /// <summary>
    /// Renders Graph <c>defaultValue.value</c> as a short display string.
    /// </summary>
    private static string? DefaultValueToString(DefaultColumnValue? defaultValue)
    {
        // Returns null when there is no defaultValue object or when it holds no value.
        if (defaultValue?.Value is not { } element) return null;

        // Strings come back unquoted and numbers keep their JSON spelling, so 3.50 stays "3.50".
        // Booleans become lower-case words, JSON null gives null, and objects or arrays return
        // their raw JSON text.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => null,
            _ => element.GetRawText()
        };
    }

    /// <summary>
    /// Turns the validation's defaultLanguage into text. A JsonElement string is unwrapped, any
    /// other JsonElement gives its raw JSON, and other objects use ToString.
    /// </summary>
    private static string? ObjectToString(object? o) => o switch
    {
        null => null,
        string s => s,
        JsonElement je => je.ValueKind == JsonValueKind.String ? je.GetString() : je.GetRawText(),
        _ => o.ToString()
    };

    /// <summary>
    /// Prefers the validation's own message. Otherwise it uses the first description if that is
    /// non-empty, without looking past it, and it returns null when neither has text.
    /// </summary>
    private static string? ValidationMessageFromGraph(GraphColumnValidation? v)
    {
        if (v == null) return null;
        if (!string.IsNullOrEmpty(v.Message)) return v.Message;
        if (v.Descriptions is { Count: > 0 })
        {
            var first = v.Descriptions[0];
            if (!string.IsNullOrEmpty(first.Description)) return first.Description;
        }

        return null;
    }

    /// <summary>
    /// Maps the decimal-places word to a count, ignoring case and surrounding spaces. "Three" gives
    /// 3 and "none" gives 0, while "automatic" or a blank value gives null.
    /// </summary>
    private static int? MapGraphNumberDecimalPlaces(string? graphDecimalPlaces)
    {
        if (string.IsNullOrWhiteSpace(graphDecimalPlaces)) return null;

        switch (graphDecimalPlaces.Trim().ToLowerInvariant())
        {
            case "automatic":
                return null;
            case "none":
                return 0;
            case "one":
                return 1;
            case "two":
                return 2;
            case "three":
                return 3;
            case "four":
                return 4;
            case "five":
                return 5;
            default:
                // Any other value is tried as an integer, so "7" gives 7 and an unparseable word
                // gives null.
                return int.TryParse(graphDecimalPlaces, out var n) ? n : null;
        }
    }

    /// <summary>
    /// Each block runs only when its source object is present, and several blocks can run for one
    /// column. Fields that belong to absent facets stay null, and every call returns a new object.
    /// </summary>
    public static ColumnValidationInfo ExtractValidation(
        GraphColumnDefinition column,
        SharePointColumnType detectedType)
    {
        var v = new ColumnValidationInfo();

        if (column.Validation != null)
        {
            v.Formula = column.Validation.Formula;
            v.Message = ValidationMessageFromGraph(column.Validation);
            v.DefaultLanguage = ObjectToString(column.Validation.DefaultLanguage);
        }

        if (column.Text != null)
        {
            v.MaxLength = column.Text.MaxLength;
            v.AllowMultipleLines = column.Text.AllowMultipleLines;
            v.AppendChangesToExistingText = column.Text.AppendChangesToExistingText;
            v.TextType = column.Text.TextType;
        }

        if (column.Choice != null)
        {
            // The facet's list is shared by reference, so later changes to it show through
            // AllowedChoices.
            v.AllowedChoices = column.Choice.Choices;
            v.AllowTextEntry = column.Choice.AllowTextEntry;
        }

        if (column.Number != null)
        {
            v.Minimum = column.Number.Minimum;
            v.Maximum = column.Number.Maximum;
            v.DecimalPlaces = MapGraphNumberDecimalPlaces(column.Number.DecimalPlaces);
        }

        if (column.DateTime != null)
        {
            v.DateFormat = column.DateTime.DateFormat;
            v.DateDisplayAs = column.DateTime.DisplayAs;
        }

        if (column.Currency != null)
        {
            v.CurrencyLocale = column.Currency.Locale;
        }

        if (column.PersonOrGroup != null)
        {
            v.AllowMultipleSelection = column.PersonOrGroup.AllowMultipleSelection;
            v.PersonChooseFromType = column.PersonOrGroup.ChooseFromType;
        }

        if (column.HyperlinkOrPicture != null)
        {
            v.IsPicture = column.HyperlinkOrPicture.IsPicture;
        }

        if (column.Lookup != null)
        {
            v.LookupAllowMultipleValues = column.Lookup.AllowMultipleValues;
            v.LookupAllowUnlimitedLength = column.Lookup.AllowUnlimitedLength;
            v.LookupListId = column.Lookup.ListId;
            v.LookupColumnName = column.Lookup.ColumnName;
        }

        if (column.Term != null)
        {
            v.TermAllowMultipleValues = column.Term.AllowMultipleValues;
            v.TermShowFullyQualifiedName = column.Term.ShowFullyQualifiedName;
        }

        return v;
    }
}
