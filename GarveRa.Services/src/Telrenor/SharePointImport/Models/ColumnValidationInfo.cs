/*
 * Flat holder for one column's validation text and type-specific settings, filled by
 * SharePointColumnMapper.ExtractValidation. Every property is nullable, and a null means the
 * source payload lacked the matching facet or value. Readers should therefore not treat null as
 * false or zero.
 */
using System.Collections.Generic;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Normalized rendering hints and constraint facets for one list column (from Graph).
/// </summary>
public sealed class ColumnValidationInfo
{
    public string? Formula { get; set; }

    public string? Message { get; set; }

    public string? DefaultLanguage { get; set; }

    public int? MaxLength { get; set; }

    public bool? AllowMultipleLines { get; set; }

    public bool? AppendChangesToExistingText { get; set; }

    public string? TextType { get; set; }

    /// <summary>
    /// This refers to the same list instance as the Graph choice facet; the read-only interface
    /// does not stop changes made through that list.
    /// </summary>
    public IReadOnlyList<string>? AllowedChoices { get; set; }

    public bool? AllowTextEntry { get; set; }

    public double? Minimum { get; set; }

    public double? Maximum { get; set; }

    /// <summary>
    /// This is already converted from the word form; null covers both "automatic" and an absent
    /// number facet.
    /// </summary>
    public int? DecimalPlaces { get; set; }

    public string? DateFormat { get; set; }

    public string? DateDisplayAs { get; set; }

    public string? CurrencyLocale { get; set; }

    public bool? AllowMultipleSelection { get; set; }

    public string? PersonChooseFromType { get; set; }

    public bool? IsPicture { get; set; }

    public bool? LookupAllowMultipleValues { get; set; }

    public bool? LookupAllowUnlimitedLength { get; set; }

    public string? LookupListId { get; set; }

    public string? LookupColumnName { get; set; }

    public bool? TermAllowMultipleValues { get; set; }

    public bool? TermShowFullyQualifiedName { get; set; }
}
