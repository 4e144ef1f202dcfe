/*
 * Wraps one SharePoint column value for editing in a WPF form: Create picks an editor kind from
 * the column type, parses the raw value into a typed baseline, and seeds the matching editor
 * property. The bound editor properties fire change hooks that clear the validation error, call
 * the owner's callback and re-announce IsDirty. IsDirty compares the current editor value with the
 * baseline, using rules that differ by column type. When saving, TryGetPatchValue validates and
 * converts the editor value, and GetDisplayValueAfterPatch renders it as display text. Number and
 * Currency columns share the text editor rather than having a numeric property.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels;

public partial class EditableFieldViewModel : ObservableObject
{
    /// <summary>
    /// Callback from the owner, invoked from every editor change hook.
    /// </summary>
    private readonly Action _dirtyChanged;
    /// <summary>
    /// Load-time baselines for IsDirty, fixed for the instance's lifetime. Every column keeps a
    /// text baseline. The bool, date and number baselines are set only for Boolean, DateTime, and
    /// Number or Currency columns respectively.
    /// </summary>
    private readonly string? _originalText;
    private readonly bool? _originalBool;
    private readonly DateTime? _originalDate;
    private readonly double? _originalNumber;

    public string Key { get; }
    public string DisplayName { get; }
    public SharePointColumnType ColumnType { get; }
    public bool IsRequired { get; }
    public bool IsEditable { get; }
    /// <summary>
    /// Editor to use: a SharePointColumnType name or "ReadOnly".
    /// </summary>
    public string EditorTypeName { get; }
    public IReadOnlyList<string> AllowedChoices { get; }
    public int? MaxLength { get; }

    private EditableFieldViewModel(
        string key,
        string displayName,
        SharePointColumnType columnType,
        bool isRequired,
        bool isEditable,
        string editorTypeName,
        IReadOnlyList<string> allowedChoices,
        int? maxLength,
        string? originalText,
        bool? originalBool,
        DateTime? originalDate,
        double? originalNumber,
        Action dirtyChanged)
    {
        Key = key;
        DisplayName = displayName;
        ColumnType = columnType;
        IsRequired = isRequired;
        IsEditable = isEditable;
        EditorTypeName = editorTypeName;
        AllowedChoices = allowedChoices;
        MaxLength = maxLength;
        _originalText = originalText;
        _originalBool = originalBool;
        _originalDate = originalDate;
        _originalNumber = originalNumber;
        _dirtyChanged = dirtyChanged;

        // Assigns the backing fields directly rather than the generated properties. No change hook
        // fires during construction, so the owner's callback is not called for the initial values.
        // Numbers are edited through the text field.
        _textEditorValue = originalText;
        _boolEditorValue = originalBool;
        _dateEditorValue = originalDate;
    }

    public static EditableFieldViewModel Create(
        string key,
        string displayName,
        SharePointColumnType columnType,
        bool isRequired,
        IReadOnlyList<string>? allowedChoices,
        int? maxLength,
        object? rawValue,
        Action dirtyChanged)
    {
        // Every column keeps its raw value as text. Number and Currency replace it below with a
        // normalized form.
        string? originalText = rawValue?.ToString();
        bool? originalBool = null;
        DateTime? originalDate = null;
        double? originalNumber = null;

        bool isEditable;
        string editorTypeName;

        switch (columnType)
        {
            case SharePointColumnType.Text:
                isEditable = true;
                editorTypeName = nameof(SharePointColumnType.Text);
                break;

            case SharePointColumnType.Note:
                isEditable = true;
                editorTypeName = nameof(SharePointColumnType.Note);
                break;

            case SharePointColumnType.Choice:
                isEditable = true;
                // A Choice column with a null or empty choice list gets the Text editor. IsDirty
                // and TryGetPatchValue treat Choice like text in either case.
                editorTypeName = allowedChoices != null && allowedChoices.Count > 0
                    ? nameof(SharePointColumnType.Choice)
                    : nameof(SharePointColumnType.Text);
                break;

            case SharePointColumnType.Boolean:
                isEditable = true;
                editorTypeName = nameof(SharePointColumnType.Boolean);
                originalBool = TryParseBool(rawValue);
                break;

            case SharePointColumnType.DateTime:
                isEditable = true;
                editorTypeName = nameof(SharePointColumnType.DateTime);
                originalDate = TryParseDate(rawValue);
                break;

            case SharePointColumnType.Number:
            case SharePointColumnType.Currency:
                isEditable = true;
                editorTypeName = nameof(SharePointColumnType.Number);
                originalNumber = TryParseDouble(rawValue);
                // Gives the editor invariant text: a raw double 1.5 becomes "1.5" whatever the
                // current culture. A raw value that does not parse keeps its original text.
                originalText = FormatNumberForEditor(originalNumber, rawValue);
                break;

            // Any other column type is read-only, and IsDirty then always reports false.
            default:
                isEditable = false;
                editorTypeName = "ReadOnly";
                break;
        }

        return new EditableFieldViewModel(
            key,
            displayName,
            columnType,
            isRequired,
            isEditable,
            editorTypeName,
            allowedChoices!,
            maxLength,
            originalText,
            originalBool,
            originalDate,
            originalNumber,
            dirtyChanged);
    }

    /// <summary>
    /// Computed on each read rather than stored, which is why every editor change hook raises
    /// PropertyChanged for it.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            if (!IsEditable)
            {
                return false;
            }

            switch (ColumnType)
            {
                case SharePointColumnType.Boolean:
                    return BoolEditorValue != _originalBool;

                case SharePointColumnType.DateTime:
                    if (DateEditorValue == null && _originalDate == null)
                    {
                        return false;
                    }

                    if (DateEditorValue == null || _originalDate == null)
                    {
                        return true;
                    }

                    // Both sides have values here. DateTime equality compares ticks and ignores
                    // Kind.
                    return DateEditorValue.Value != _originalDate.Value;

                case SharePointColumnType.Number:
                case SharePointColumnType.Currency:
                    // Compares parsed numbers, not text, so typing "1.50" over a baseline of 1.5
                    // is not dirty. Clearing the box parses to null, which is dirty only if the
                    // baseline parsed to a number.
                    return TryParseDouble(TextEditorValue) != _originalNumber;

                default:
                    // Compares ordinally with null read as empty. A null baseline and an emptied
                    // box count as unchanged, while a change of letter case counts as an edit.
                    return !string.Equals(TextEditorValue ?? string.Empty, _originalText ?? string.Empty, StringComparison.Ordinal);
            }
        }
    }

    /// <summary>
    /// Returns the value a patch should carry: a bool?, a UTC date string, a double?, or a string.
    /// On failure it returns false, leaves value null and puts a user-facing message in error.
    /// </summary>
    public bool TryGetPatchValue(out object? value, out string? error)
    {
        value = null;
        error = null;

        switch (ColumnType)
        {
            case SharePointColumnType.Boolean:
                if (IsRequired && BoolEditorValue == null)
                {
                    error = "This field is required.";
                    return false;
                }

                value = BoolEditorValue;
                return true;

            case SharePointColumnType.DateTime:
                if (IsRequired && DateEditorValue == null)
                {
                    error = "This field is required.";
                    return false;
                }

                // Converts to UTC and formats with a Z suffix at whole-second precision.
                // ToUniversalTime treats a value of Unspecified kind as local time.
                value = DateEditorValue == null ? null : DateEditorValue.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                return true;

            case SharePointColumnType.Number:
            case SharePointColumnType.Currency:
                // Blank text means no number. It is rejected when the field is required; otherwise
                // null is sent to clear the value.
                if (string.IsNullOrWhiteSpace(TextEditorValue))
                {
                    if (IsRequired)
                    {
                        error = "This field is required.";
                        return false;
                    }

                    value = null;
                    return true;
                }

                var number = TryParseDouble(TextEditorValue);
                if (number == null)
                {
                    error = "Enter a valid number.";
                    return false;
                }

                value = number;
                return true;

            default:
                var raw = TextEditorValue ?? string.Empty;
                if (IsRequired && string.IsNullOrWhiteSpace(raw))
                {
                    error = "This field is required.";
                    return false;
                }

                // A MaxLength of null, zero or a negative number skips the check. For example,
                // MaxLength 5 with "abcdef" (6 characters) fails with "Maximum length is 5
                // characters."
                if (MaxLength is > 0 && raw.Length > MaxLength.Value)
                {
                    error = $"Maximum length is {MaxLength.Value} characters.";
                    return false;
                }

                value = raw;
                return true;
        }
    }

    /// <summary>
    /// Uses fixed invariant formats: "True"/"False" for booleans, and "yyyy-MM-dd HH:mm" for dates,
    /// without UTC conversion. Numbers show their parsed value, so "1.50" becomes "1.5". Returns
    /// null when the editor is empty or its number does not parse.
    /// </summary>
    public string? GetDisplayValueAfterPatch()
    {
        switch (ColumnType)
        {
            case SharePointColumnType.Boolean:
                return BoolEditorValue?.ToString();
            case SharePointColumnType.DateTime:
                return DateEditorValue?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            case SharePointColumnType.Number:
            case SharePointColumnType.Currency:
                var parsed = TryParseDouble(TextEditorValue);
                return parsed?.ToString(CultureInfo.InvariantCulture);
            default:
                return TextEditorValue;
        }
    }

    /// <summary>
    /// bool.TryParse accepts "True" or "false" in any case. If it fails, "yes" in any case or "1"
    /// gives true, and "no" or "0" gives false. Anything else, such as "maybe", yields null.
    /// </summary>
    private static bool? TryParseBool(object? raw)
    {
        if (raw == null)
        {
            return null;
        }

        if (raw is bool b)
        {
            return b;
        }

        var text = raw.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (bool.TryParse(text, out var parsed))
        {
            return parsed;
        }

        if (text.Equals("yes", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            return true;
        }

        if (text.Equals("no", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            return false;
        }

        return null;
    }

    /// <summary>
    /// A DateTime passes through unchanged, keeping its Kind. A DateTimeOffset becomes local time.
    /// Text without an offset is assumed to be UTC and then converted to local time.
    /// </summary>
    private static DateTime? TryParseDate(object? raw)
    {
        if (raw == null)
        {
            return null;
        }

        if (raw is DateTime dt)
        {
            return dt;
        }

        if (raw is DateTimeOffset dto)
        {
            return dto.LocalDateTime;
        }

        var text = raw.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return parsed.ToLocalTime();
        }

        return null;
    }

    /// <summary>
    /// The common numeric types are returned directly, so no culture is involved. Other types, such
    /// as decimal, go through their ToString text.
    /// </summary>
    private static double? TryParseDouble(object? raw)
    {
        if (raw == null)
        {
            return null;
        }

        if (raw is double d)
        {
            return d;
        }

        if (raw is float f)
        {
            return f;
        }

        if (raw is int i)
        {
            return i;
        }

        if (raw is long l)
        {
            return l;
        }

        var text = raw.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Invariant culture is tried first without group separators, so "1,5" is rejected there
        // and read by the current culture, where the comma may be the decimal separator. The
        // current culture is only a fallback for text the invariant rules reject.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariantParsed))
        {
            return invariantParsed;
        }

        if (double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var currentParsed))
        {
            return currentParsed;
        }

        return null;
    }

    private static string? FormatNumberForEditor(double? parsed, object? raw)
    {
        if (parsed != null)
        {
            return parsed.Value.ToString(CultureInfo.InvariantCulture);
        }

        return raw?.ToString();
    }

    [ObservableProperty]
    private string? _textEditorValue;

    /// <summary>
    /// Runs only when the generated setter sees a different value. It clears the stale message
    /// first, then notifies the owner and refreshes IsDirty bindings.
    /// </summary>
    partial void OnTextEditorValueChanged(string? value)
    {
        ValidationError = null;
        _dirtyChanged?.Invoke();
        OnPropertyChanged(nameof(IsDirty));
    }

    [ObservableProperty]
    private bool? _boolEditorValue;

    /// <summary>
    /// Same sequence as the text hook, for the nullable Boolean editor.
    /// </summary>
    partial void OnBoolEditorValueChanged(bool? value)
    {
        ValidationError = null;
        _dirtyChanged?.Invoke();
        OnPropertyChanged(nameof(IsDirty));
    }

    [ObservableProperty]
    private DateTime? _dateEditorValue;

    /// <summary>
    /// Same sequence again, for the date editor.
    /// </summary>
    partial void OnDateEditorValueChanged(DateTime? value)
    {
        ValidationError = null;
        _dirtyChanged?.Invoke();
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Message for the last failed validation. Every editor change hook resets it to null.
    /// </summary>
    [ObservableProperty]
    private string? _validationError;
}
