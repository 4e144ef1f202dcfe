using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Methods for applying data cleaning, transformation and validation according to the import options.
/// </summary>
public static class DataProcessingUtility
{
    /// <summary>
    /// Applies all data processing transformations according to the given options.
    /// </summary>
    public static string ProcessStringValue(
        string value,
        BusinessImportOptions options)
    {
        // Null becomes an empty string, so callers never receive null.
        if (value == null)
            return string.Empty;

        var result = value;

        // Apply trimming according to options
        if (options.TrimWhitespace)
        {
            result = result.Trim();
        }

        // Apply casing according to options
        result = ApplyTextCasing(result, options.TextCasing);

        return result;
    }

    /// <summary>
    /// Applies text casing transformation according to the given policy.
    /// </summary>
    public static string ApplyTextCasing(string value, TextCasingPolicy casingPolicy)
    {
        return casingPolicy switch
        {
            TextCasingPolicy.UpperCase => value.ToUpperInvariant(),
            TextCasingPolicy.LowerCase => value.ToLowerInvariant(),
            TextCasingPolicy.TitleCase => ToTitleCase(value),
            TextCasingPolicy.Unchanged => value,
            _ => value
        };
    }

    /// <summary>
    /// Converts a string to title case.
    /// </summary>
    private static string ToTitleCase(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        var textInfo = System.Globalization.CultureInfo.CurrentCulture.TextInfo;
        // TextInfo.ToTitleCase leaves all-uppercase words as they are, so the value is lowercased
        // first. Otherwise "ACME CORP" would stay unchanged. The result follows the current
        // culture, so it can differ between machines.
        return textInfo.ToTitleCase(value.ToLowerInvariant());
    }

    /// <summary>
    /// Validates if a value is not null or empty when required.
    /// </summary>
    public static bool ValidateRequiredField(string value, string fieldName)
    {
        // Whitespace-only values count as missing.
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Validates a value against SharePoint schema constraints.
    /// </summary>
    public static bool ValidateAgainstSharePointSchema(string value, string fieldType, string fieldName)
    {
        // Empty values pass here; whether a value is present is checked only by
        // ValidateRequiredField. fieldType must not be null.
        if (string.IsNullOrEmpty(value))
            return true; // Empty values are handled by required field validation

        return fieldType.ToLowerInvariant() switch
        {
            "text" or "note" => ValidateTextValue(value),
            "number" or "currency" => ValidateNumberValue(value),
            "datetime" => ValidateDateTimeValue(value),
            "boolean" => ValidateBooleanValue(value),
            "url" => ValidateUrlValue(value),
            "email" => ValidateEmailValue(value),
            _ => true // Unknown types pass validation
        };
    }

    /// <summary>
    /// Validates a text value.
    /// </summary>
    private static bool ValidateTextValue(string value)
    {
        // SharePoint text fields have a reasonable default max length
        return value.Length <= 255;
    }

    /// <summary>
    /// Validates a number value.
    /// </summary>
    private static bool ValidateNumberValue(string value)
    {
        // NumberStyles.Any accepts currency symbols, thousands separators and parentheses. Under
        // the invariant culture "1,5" parses as 15.
        return double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Validates a datetime value.
    /// </summary>
    private static bool ValidateDateTimeValue(string value)
    {
        // The current culture is tried first, so local formats win when a string could be read
        // both ways. The invariant culture is the fallback.
        return DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out _) ||
               DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
    }

    /// <summary>
    /// Validates a boolean value.
    /// </summary>
    private static bool ValidateBooleanValue(string value)
    {
        // This trims on its own, so padded values such as " yes " pass even when TrimWhitespace is
        // off.
        var normalized = value.Trim().ToLowerInvariant();
        return normalized == "true" || normalized == "false" || 
               normalized == "1" || normalized == "0" ||
               normalized == "yes" || normalized == "no";
    }

    /// <summary>
    /// Validates a URL value.
    /// </summary>
    private static bool ValidateUrlValue(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out _);
    }

    /// <summary>
    /// Validates an email value.
    /// </summary>
    private static bool ValidateEmailValue(string value)
    {
        try
        {
            var regex = new System.Text.RegularExpressions.Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return regex.IsMatch(value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates a business key from specified field values.
    /// </summary>
    public static string CreateBusinessKey(
        Dictionary<string, object> fieldValues,
        IEnumerable<string> businessKeyColumns)
    {
        var keyParts = new List<string>();
        
        foreach (var columnName in businessKeyColumns)
        {
            if (fieldValues.TryGetValue(columnName, out var value))
            {
                keyParts.Add(value?.ToString() ?? string.Empty);
            }
            else
            {
                keyParts.Add(string.Empty);
            }
        }
        
        // For columns A and B, where A holds "x" and B is absent, the key is "x|". Its column
        // order follows businessKeyColumns, so keys match only when callers pass the columns in
        // the same order.
        return string.Join("|", keyParts);
    }

    /// <summary>
    /// Checks if a business key is complete (no empty values).
    /// </summary>
    public static bool IsBusinessKeyComplete(string businessKey)
    {
        if (string.IsNullOrWhiteSpace(businessKey))
            return false;

        var parts = businessKey.Split('|');
        // Any value that itself contains '|' adds an extra part. A column missing from the row
        // gives an empty part, so the key counts as incomplete; for example "x|" splits into "x"
        // and "", which returns false.
        return parts.All(part => !string.IsNullOrWhiteSpace(part));
    }

    /// <summary>
    /// Applies default values for required fields that are missing.
    /// </summary>
    public static Dictionary<string, object> ApplyDefaultValues(
        Dictionary<string, object> fieldValues,
        Dictionary<string, object> defaultValues,
        bool onlyIfEmpty = true)
    {
        // Copying keeps the caller's dictionary unchanged. The copy uses the default key comparer,
        // not the one the source dictionary may have had.
        var result = new Dictionary<string, object>(fieldValues);

        foreach (var defaultKvp in defaultValues)
        {
            var fieldName = defaultKvp.Key;
            var defaultValue = defaultKvp.Value;

            if (onlyIfEmpty)
            {
                // A missing key, a null value and a value that is empty or only whitespace once
                // trimmed all count as empty and receive the default.
                if (!result.ContainsKey(fieldName) || 
                    result[fieldName] == null || 
                    result[fieldName].ToString()?.Trim() == string.Empty)
                {
                    result[fieldName] = defaultValue;
                }
            }
            else
            {
                result[fieldName] = defaultValue;
            }
        }

        return result;
    }
}
