namespace Telrenor.SharePointImport.Models;

/// <summary>
/// How to handle an item whose key already exists in the list.
/// </summary>
public enum DuplicateRecordPolicy
{
    /// <summary>
    /// Numeric values are fixed so stored settings keep their meaning; add new members at the end.
    /// </summary>
    UpdateExisting = 0,
    Skip = 1,
    CreateNew = 2
}

/// <summary>
/// Outcome of an import simulation for a single row.
/// </summary>
public enum ImportSimulationAction
{
    /// <summary>
    /// Unknown is the default so an unset action is not mistaken for Create.
    /// </summary>
    Unknown = 0,
    Create = 1,
    Update = 2,
    SkipMissingBusinessKey = 3,
    SkipDuplicatePolicy = 4,
    SkipInFileDuplicate = 5,
    WouldFailPolicy = 6,
    ErrorDuringAnalysis = 7
}

/// <summary>
/// Severity of an import validation finding.
/// </summary>
public enum ImportValidationSeverity
{
    /// <summary>
    /// Ordered by rising severity, so comparisons like severity &gt;= Warning work.
    /// </summary>
    Ok = 0,
    Warning = 1,
    Error = 2
}

/// <summary>
/// Manual resolution for a group of duplicate rows within a file.
/// </summary>
public enum InFileDuplicateManualResolution
{
    KeepRow = 0,
    SkipGroup = 1
}

/// <summary>
/// How to handle duplicate rows within a file.
/// </summary>
public enum InFileDuplicatePolicy
{
    /// <summary>
    /// Default KeepFirst keeps the first row of each duplicate group.
    /// </summary>
    KeepFirst = 0,
    SkipAll = 1,
    KeepByFilePriority = 2,
    Manual = 3
}

/// <summary>
/// Column type inferred from file content.
/// </summary>
public enum InferredFileColumnType
{
    /// <summary>
    /// Unknown is the default; Empty is separate, for columns whose sampled value is blank.
    /// </summary>
    Unknown = 0,
    Empty = 1,
    Boolean = 2,
    Number = 3,
    DateTime = 4,
    Text = 5
}

/// <summary>
/// How to handle a row without a key.
/// </summary>
public enum MissingKeyPolicy
{
    /// <summary>
    /// SkipRow is the default policy for rows without a key.
    /// </summary>
    SkipRow = 0,
    InsertAnyway = 1,
    FailImport = 2
}

/// <summary>
/// SharePoint column types.
/// </summary>
public enum SharePointColumnType
{
    /// <summary>
    /// Unknown is the default for unrecognized column types; UnknownFutureValue is a distinct
    /// member.
    /// </summary>
    Unknown = 0,
    Text = 1,
    Note = 2,
    Choice = 3,
    DateTime = 4,
    Number = 5,
    Currency = 6,
    User = 7,
    Boolean = 8,
    Url = 9,
    Location = 10,
    Geolocation = 11,
    Thumbnail = 12,
    Term = 13,
    Lookup = 14,
    Calculated = 15,
    ContentApprovalStatus = 16,
    UnknownFutureValue = 17
}

/// <summary>
/// Casing applied to text values on import.
/// </summary>
public enum TextCasingPolicy
{
    Unchanged = 0,
    UpperCase = 1,
    LowerCase = 2,
    TitleCase = 3
}
