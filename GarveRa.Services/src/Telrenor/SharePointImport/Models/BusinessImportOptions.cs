namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Configuration options for business-focused SharePoint imports
/// </summary>
public class BusinessImportOptions
{
    /// <summary>
    /// Target SharePoint list to import into
    /// </summary>
    public string TargetListName { get; set; } = string.Empty;
    
    /// <summary>
    /// Business key columns for duplicate detection.
    /// Pick one column in simple cases, or multiple when one business key is composed from several source columns
    /// (for example customer id + vendor code).
    /// </summary>
    public List<string> BusinessKeyColumns { get; set; } = new();
    
    /// <summary>
    /// What to do when duplicates are found
    /// </summary>
    public DuplicateRecordPolicy DuplicatePolicy { get; set; }
    
    /// <summary>
    /// What to do when business key is missing
    /// </summary>
    public MissingKeyPolicy MissingKeyHandling { get; set; }
    
    /// <summary>
    /// Distinct file paths that need a manual in-file duplicate tie-break (user must pick one row per set).
    /// Rows from other paths are imported unchanged; matching rows from these paths use <see cref="InFileDuplicateManualDecisions"/>
    /// instead of <see cref="InFileDuplicateHandling"/>.
    /// </summary>
    public List<string> InFileDuplicatePriorityFilePaths { get; set; } = new();

    /// <summary>
    /// Manual in-file duplicate decisions keyed by business key (same key used during analysis).
    /// </summary>
    public Dictionary<string, InFileDuplicateGroupDecision> InFileDuplicateManualDecisions { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rule for repeated business keys inside uploaded files.
    /// Use <see cref="PickOne"/> when one surviving row per key is required; use <see cref="ImportAll"/> for legitimate multi-row imports.
    /// </summary>
    public InFileDuplicatePolicy InFileDuplicateHandling { get; set; }

    /// <summary>
    /// Zero-based order of workbook/CSV primary paths chosen by the user (aligned with the source file list in the UI).
    /// Used with per-file ranges to run in-file duplicate analysis only on those ranges.
    /// </summary>
    public List<string> ImportSourceFilePathsOrdered { get; set; } = new();
    
    /// <summary>
    /// Whether to replace existing values with new values (false keeps existing non-empty values)
    /// </summary>
    public bool ReplaceExistingValues { get; set; }
    
    /// <summary>
    /// Whether to only replace if new value is not null/empty (ignored when <see cref="ReplaceExistingValues"/> is false).
    /// </summary>
    public bool OnlyReplaceIfNotEmpty { get; set; } = true;
    
    /// <summary>
    /// Default values to apply for empty fields
    /// </summary>
    public Dictionary<string, object> DefaultValues { get; set; } = new();
    
    /// <summary>
    /// Whether to trim whitespace from all text fields
    /// </summary>
    public bool TrimWhitespace { get; set; } = true;
    
    /// <summary>
    /// Text casing policy
    /// </summary>
    public TextCasingPolicy TextCasing { get; set; }
    
    /// <summary>
    /// Required fields that must not be empty
    /// </summary>
    public List<string> RequiredFields { get; set; } = new();
    
    /// <summary>
    /// Whether to validate data types against SharePoint schema before import
    /// </summary>
    public bool ValidateAgainstSharePointSchema { get; set; } = true;
    
    /// <summary>
    /// Whether to perform pre-import validation and fail fast on validation errors
    /// </summary>
    public bool EnablePreImportValidation { get; set; } = true;

    /// <summary>
    /// When <see langword="true"/> (default), importing is allowed even if non-fatal per-row import validation warnings are present
    /// (for example a required Excel column is totally blank for every row).
    /// </summary>
    public bool AllowProceedWithWarnings { get; set; } = true;
    
    /// <summary>
    /// 1-based ordinal of the first data row (excluding headers) to be imported.
    /// </summary>
    public int ImportRowRangeStartOrdinal { get; set; } = 1;

    /// <summary>
    /// 1-based inclusive last data row ordinal.
    /// </summary>
    public int ImportRowRangeEndOrdinal { get; set; }

    /// <summary>
    /// When a file path is present, overrides the global row range for that file only (1-based ordinal within that source file).
    /// Used when the UI uses one source per workbook tab.
    /// </summary>
    public Dictionary<string, PerFileImportRowRange> ImportRowRangeBySourceFilePath { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Whether to run in preview mode without writing into SharePoint.
    /// </summary>
    public bool PreviewMode { get; set; }

    /// <summary>
    /// Maximum allowed percentage of records with errors.
    /// </summary>
    public double MaxAllowedErrorRecordPercent { get; set; }

    /// <summary>
    /// User consent to import rows that fail pre-import checks.
    /// </summary>
    public bool SkipPreImportValidationErrors { get; set; }
    
    /// <summary>
    /// Batch size for processing large datasets
    /// </summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>
    /// Whether to fire Power Automate flows when a new SharePoint item is created.
    /// </summary>
    public bool TriggerWorkflows { get; set; }

    /// <summary>
    /// Optional note saved as a column value for every row ingested in this session.
    /// Leave empty to omit this annotation.
    /// </summary>
    public string ImportNote { get; set; } = string.Empty;
}

/// <summary>
/// Optional 1-based inclusive data row ordinals within one workbook/file chosen for import.
/// </summary>
public class PerFileImportRowRange
{
    /// <summary>
    /// StartOrdinal defaults to 1 and EndOrdinal to 0. No check in this file rejects a range where
    /// EndOrdinal is less than StartOrdinal.
    /// </summary>
    public int StartOrdinal { get; set; } = 1;
    public int EndOrdinal { get; set; }
}

/// <summary>
/// Manual resolution for one repeated-key group when <see cref="BusinessImportOptions.InFileDuplicateHandling"/> is <see cref="InFileDuplicatePolicy.PickOne"/>.
/// </summary>
public class InFileDuplicateGroupDecision
{
    /// <summary>
    /// KeepRowKey is only read when Resolution is UseSelectedRow, and it must then match a
    /// candidate's RowKey.
    /// </summary>
    public InFileDuplicateManualResolution Resolution { get; set; }

    /// <summary>
    /// Required when <see cref="InFileDuplicateManualResolution.UseSelectedRow"/> applies: must equal one of the candidates' <see cref="InFileDuplicateRow.RowKey"/> values.
    /// </summary>
    public string KeepRowKey { get; set; } = string.Empty;
}

/// <summary>
/// Identifies where a repeated business key appeared during the pre-import scan.
/// </summary>
public class InFileDuplicateRow
{
    public string SheetKey { get; set; } = string.Empty;

    public string SourceFilePath { get; set; } = string.Empty;

    public string InnerSheetName { get; set; } = string.Empty;

    public int? ExcelRowNumber { get; set; }

    /// <summary>
    /// RowKey is the value that InFileDuplicateGroupDecision.KeepRowKey must match when the user
    /// selects a row to keep.
    /// </summary>
    public string RowKey { get; set; } = string.Empty;

    public string BusinessKeyDisplay { get; set; } = string.Empty;

    /// <summary>
    /// Non-business-key columns for tie-break UI when multiple workbooks repeat the set.
    /// </summary>
    public Dictionary<string, string> RawFields { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Fluent builder for creating BusinessImportOptions with easier configuration
/// </summary>
public class BusinessImportOptionsBuilder
{
    private readonly BusinessImportOptions _options;
    
    public BusinessImportOptionsBuilder()
    {
        _options = new BusinessImportOptions();
    }
    
    /// <summary>
    /// Specify the target SharePoint list
    /// </summary>
    public BusinessImportOptionsBuilder ForList(string listName)
    {
        // The list name is stored exactly as given, untrimmed; only null, empty or whitespace-only
        // names are rejected.
        if (string.IsNullOrWhiteSpace(listName))
            throw new ArgumentException("List name cannot be null or empty.", nameof(listName));
            
        _options.TargetListName = listName;
        return this;
    }
    
    /// <summary>
    /// Specify business key columns so one logical key can be one column or a composite of several columns.
    /// </summary>
    public BusinessImportOptionsBuilder WithBusinessKey(params string[] columns)
    {
        if (columns == null || columns.Length == 0)
            throw new ArgumentException("At least one business key column must be specified.", nameof(columns));
            
        if (columns.Any(c => string.IsNullOrWhiteSpace(c)))
            throw new ArgumentException("Business key columns cannot be null or empty.", nameof(columns));
            
        // Each call replaces the key columns instead of adding to them, so only the last
        // WithBusinessKey call counts. The column order is kept as passed, for example FirstName,
        // LastName, Email.
        _options.BusinessKeyColumns.Clear();
        _options.BusinessKeyColumns.AddRange(columns);
        return this;
    }
    
    /// <summary>
    /// Specify how to handle duplicate records
    /// </summary>
    public BusinessImportOptionsBuilder WithDuplicatePolicy(DuplicateRecordPolicy policy)
    {
        _options.DuplicatePolicy = policy;
        return this;
    }
    
    /// <summary>
    /// Specify how to handle missing business keys
    /// </summary>
    public BusinessImportOptionsBuilder WithMissingKeyPolicy(MissingKeyPolicy policy)
    {
        _options.MissingKeyHandling = policy;
        return this;
    }
    
    /// <summary>
    /// Configure whether to replace existing values.
    /// </summary>
    /// <param name="replaceExisting">When false, existing non-empty SharePoint values are kept and blank Excel cells do not wipe them.</param>
    /// <returns></returns>
    public BusinessImportOptionsBuilder ReplaceExistingValues(bool replaceExisting = true)
    {
        _options.ReplaceExistingValues = replaceExisting;
        return this;
    }
    
    /// <summary>
    /// Configure whether to only replace if new value is not empty.
    /// Has no effect when <see cref="BusinessImportOptions.ReplaceExistingValues"/> is false.
    /// </summary>
    /// <param name="onlyIfNotEmpty">Skip assignment when the imported value is null/whitespace while updating an existing row.</param>
    /// <returns></returns>
    public BusinessImportOptionsBuilder ReplaceOnlyIfNotEmpty(bool onlyIfNotEmpty = true)
    {
        _options.OnlyReplaceIfNotEmpty = onlyIfNotEmpty;
        return this;
    }
    
    /// <summary>
    /// Add a default value for a column
    /// </summary>
    public BusinessImportOptionsBuilder WithDefaultValue(string columnName, object defaultValue)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            throw new ArgumentException("Column name cannot be null or empty.", nameof(columnName));
            
        // A repeated column name overwrites the earlier default; the last value set wins.
        _options.DefaultValues[columnName] = defaultValue;
        return this;
    }
    
    /// <summary>
    /// Add multiple default values
    /// </summary>
    public BusinessImportOptionsBuilder WithDefaultValues(Dictionary<string, object> defaultValues)
    {
        if (defaultValues == null)
            throw new ArgumentNullException(nameof(defaultValues));

        // A blank key throws partway through the loop, so any defaults copied before it stay in
        // the options.
        foreach (var kvp in defaultValues)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
                throw new ArgumentException("Column names cannot be null or empty.");
                
            _options.DefaultValues[kvp.Key] = kvp.Value;
        }
        return this;
    }
    
    /// <summary>
    /// Configure whitespace trimming
    /// </summary>
    public BusinessImportOptionsBuilder TrimWhitespace(bool trimWhitespace = true)
    {
        _options.TrimWhitespace = trimWhitespace;
        return this;
    }
    
    /// <summary>
    /// Configure text casing
    /// </summary>
    public BusinessImportOptionsBuilder WithTextCasing(TextCasingPolicy casingPolicy)
    {
        _options.TextCasing = casingPolicy;
        return this;
    }
    
    /// <summary>
    /// Add required fields validation
    /// </summary>
    public BusinessImportOptionsBuilder RequireFields(params string[] requiredFields)
    {
        if (requiredFields == null || requiredFields.Length == 0)
            throw new ArgumentException("At least one required field must be specified.", nameof(requiredFields));
            
        if (requiredFields.Any(f => string.IsNullOrWhiteSpace(f)))
            throw new ArgumentException("Required field names cannot be null or empty.", nameof(requiredFields));
            
        // Unlike WithBusinessKey, this adds to the existing list, so repeated calls build up the
        // required fields and can repeat names.
        _options.RequiredFields.AddRange(requiredFields);
        return this;
    }
    
    /// <summary>
    /// Enable SharePoint schema validation
    /// </summary>
    public BusinessImportOptionsBuilder ValidateSchema(bool validateSchema = true)
    {
        _options.ValidateAgainstSharePointSchema = validateSchema;
        return this;
    }
    
    /// <summary>
    /// Enable preview mode for testing
    /// </summary>
    public BusinessImportOptionsBuilder PreviewMode(bool previewMode = true)
    {
        _options.PreviewMode = previewMode;
        return this;
    }
    
    /// <summary>
    /// Set batch size for processing
    /// </summary>
    public BusinessImportOptionsBuilder WithBatchSize(int batchSize)
    {
        if (batchSize <= 0)
            throw new ArgumentException("Batch size must be positive.", nameof(batchSize));
            
        _options.BatchSize = batchSize;
        return this;
    }
    
    /// <summary>
    /// Configure workflow triggering.
    /// </summary>
    public BusinessImportOptionsBuilder TriggerWorkflows(bool triggerWorkflows = true)
    {
        _options.TriggerWorkflows = triggerWorkflows;
        return this;
    }

    /// <summary>
    /// Set an optional import note (annotation) applied to all rows created in this import session.
    /// </summary>
    public BusinessImportOptionsBuilder WithImportNote(string importNote)
    {
        // A null note is stored as an empty string, which keeps ImportNote non-null for the "empty
        // means omit" rule.
        _options.ImportNote = importNote ?? string.Empty;
        return this;
    }

    /// <summary>
    /// Build the configured BusinessImportOptions
    /// </summary>
    public BusinessImportOptions Build()
    {
        // Build returns the builder's own instance and does not copy it, so any later call on the
        // same builder also changes the options already returned.
        ValidateOptions();
        return _options;
    }
    
    private void ValidateOptions()
    {
        if (string.IsNullOrWhiteSpace(_options.TargetListName))
            throw new InvalidOperationException("Target list name must be specified using ForList().");
            
        if (_options.BusinessKeyColumns.Count == 0)
            throw new InvalidOperationException("Business key columns must be specified using WithBusinessKey().");
            
        // WithBatchSize already rejects values of zero or less; this check covers options that
        // bypass it, since the property has a public setter.
        if (_options.BatchSize <= 0)
            throw new InvalidOperationException("Batch size must be positive.");
            
        // Ensure required fields don't conflict with business keys
        var conflicts = _options.RequiredFields.Intersect(_options.BusinessKeyColumns, StringComparer.OrdinalIgnoreCase).ToList();
        if (conflicts.Any())
            throw new InvalidOperationException($"Required fields cannot be the same as business key columns: {string.Join(", ", conflicts)}");
    }
}

/// <summary>
/// Example usage of BusinessImportOptions
/// </summary>
public static class BusinessImportOptionsExample
{
    /// <summary>
    /// Create a basic business import configuration for contact management
    /// </summary>
    public static BusinessImportOptions CreateBasicContactsImport()
    {
        return new BusinessImportOptionsBuilder()
            .ForList("Contacts")
            .WithBusinessKey("FirstName", "LastName", "Email") // Composite business key
            .WithDuplicatePolicy(DuplicateRecordPolicy.UpdateExisting)
            .ReplaceExistingValues(true)
            .ReplaceOnlyIfNotEmpty(true) // Only update non-empty values
            .WithDefaultValue("Country", "USA")
            .RequireFields("PhoneNumber", "Department")
            .TrimWhitespace(true)
            .WithTextCasing(TextCasingPolicy.TitleCase)
            .WithBatchSize(50)
            .Build();
    }
    
    /// <summary>
    /// Create an advanced employee import configuration with strict business rules
    /// </summary>
    public static BusinessImportOptions CreateAdvancedEmployeesImport()
    {
        return new BusinessImportOptionsBuilder()
            .ForList("Employees")
            .WithBusinessKey("EmployeeID") // Single business key
            .WithDuplicatePolicy(DuplicateRecordPolicy.Skip) // Don't overwrite existing employees
            .WithMissingKeyPolicy(MissingKeyPolicy.FailImport) // Strict: no missing keys allowed
            .ReplaceExistingValues(true)
            .WithDefaultValues(new Dictionary<string, object>
            {
                ["Status"] = "Active",
                ["HireDate"] = DateTime.Today,
                ["Department"] = "General"
            })
            .RequireFields("FirstName", "LastName", "Email", "Manager")
            .ValidateSchema(true)
            .PreviewMode(true) // Start in preview mode
            .WithBatchSize(25)
            .TriggerWorkflows(true)
            .WithImportNote("Monthly employee data update")
            .Build();
    }
    
    /// <summary>
    /// Example of using the configured options
    /// </summary>
    public static Dictionary<string, object> ProcessDataExample(
        Dictionary<string, object> rawData,
        BusinessImportOptions options)
    {
        // Apply default values using utility
        var dataWithDefaults = DataProcessingUtility.ApplyDefaultValues(
            rawData, 
            options.DefaultValues, 
            options.OnlyReplaceIfNotEmpty);
        
        // Process string values using utility
        foreach (var key in dataWithDefaults.Keys.ToList())
        {
            // Only string values are processed; numbers, dates and other objects, including the
            // defaults applied above, are passed through unchanged.
            if (dataWithDefaults[key] is string stringValue)
            {
                dataWithDefaults[key] = DataProcessingUtility.ProcessStringValue(stringValue, options);
            }
        }
        
        return dataWithDefaults;
    }
    
    /// <summary>
    /// Validate processed data
    /// </summary>
    public static (bool IsValid, List<string> Errors) ValidateDataExample(
        Dictionary<string, object> data, 
        BusinessImportOptions options)
    {
        var errors = new List<string>();

        // Validate required fields using utility
        foreach (var requiredField in options.RequiredFields)
        {
            // A missing key and a null value both become null before ValidateRequiredField is
            // called, so an absent column fails the same way an empty cell does.
            if (!DataProcessingUtility.ValidateRequiredField(data.GetValueOrDefault(requiredField)?.ToString(), requiredField))
            {
                errors.Add($"Required field '{requiredField}' is missing or empty.");
            }
        }
        
        // Validate business key completeness using utility
        var businessKey = DataProcessingUtility.CreateBusinessKey(data, options.BusinessKeyColumns);
        // Business key completeness is checked even when RequiredFields is empty, because
        // ValidateOptions keeps key columns out of the required list.
        if (!DataProcessingUtility.IsBusinessKeyComplete(businessKey))
        {
            errors.Add("Business key is incomplete. All business key fields must have values.");
        }
        
        return (errors.Count == 0, errors);
    }
    
    /// <summary>
    /// Get a user-friendly description of the duplicate handling approach
    /// </summary>
    public static string GetDuplicateHandlingMessage(DuplicateRecordPolicy policy)
    {
        // The default arm covers enum values outside the three named policies, such as integers
        // cast to the enum.
        return policy switch
        {
            DuplicateRecordPolicy.UpdateExisting => "Existing records will be updated with new data.",
            DuplicateRecordPolicy.Skip => "Existing records will be skipped, only new records will be created.",
            DuplicateRecordPolicy.CreateNew => "New records will be created even if duplicates exist.",
            _ => "Unknown duplicate policy."
        };
    }
    
    /// <summary>
    /// Get a user-friendly description of the missing key handling approach
    /// </summary>  
    public static string GetMissingKeyHandlingMessage(MissingKeyPolicy policy)
    {
        return policy switch
        {
            MissingKeyPolicy.SkipRow => "Rows with missing business keys will be skipped.",
            MissingKeyPolicy.InsertAnyway => "Rows with missing business keys will be inserted as new records.",
            MissingKeyPolicy.FailImport => "Import will fail if any row has a missing business key.",
            _ => "Unknown missing key policy."
        };
    }
}
