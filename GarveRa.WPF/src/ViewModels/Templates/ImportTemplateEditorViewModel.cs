/*
 * Holds a template's import options as observable properties, with a choice list for each policy
 * enum built from that enum. The error rate is edited as text and parsed on each read of
 * MaxErrorPercent using the current culture. Validate runs the base checks first, then rejects a
 * rate that doesn't parse or lies outside 0 to 100, setting ValidationMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>Editor for an import template: the ImportOptions a user would otherwise set in the Import Options dialog.</summary>
public sealed partial class ImportTemplateEditorViewModel : TemplateEditorViewModel
{
    [ObservableProperty] private DuplicateRecordPolicy _duplicatePolicy;
    [ObservableProperty] private InFileDuplicatePolicy _inFileDuplicateHandling;
    [ObservableProperty] private MissingKeyPolicy _missingKeyHandling;
    [ObservableProperty] private TextCasingPolicy _textCasing;
    [ObservableProperty] private bool _replaceExistingValues;
    [ObservableProperty] private bool _onlyReplaceIfNotEmpty;
    [ObservableProperty] private bool _trimWhitespace;
    /// <summary>
    /// Kept as text so any input can be typed before validation; the default "0" parses to zero.
    /// </summary>
    [ObservableProperty] private string _maxErrorPercentText = "0";

    /// <summary>
    /// Each list is built once per editor, when it is constructed.
    /// </summary>
    public IReadOnlyList<TemplateOption<DuplicateRecordPolicy>> DuplicatePolicies { get; } = TemplateOptions.FromEnum<DuplicateRecordPolicy>();
    public IReadOnlyList<TemplateOption<InFileDuplicatePolicy>> InFileDuplicatePolicies { get; } = TemplateOptions.FromEnum<InFileDuplicatePolicy>();
    public IReadOnlyList<TemplateOption<MissingKeyPolicy>> MissingKeyPolicies { get; } = TemplateOptions.FromEnum<MissingKeyPolicy>();
    public IReadOnlyList<TemplateOption<TextCasingPolicy>> TextCasings { get; } = TemplateOptions.FromEnum<TextCasingPolicy>();

    /// <summary>The allowed error rate as a number 0 to 100, or NaN when the text isn't valid.</summary>
    public double MaxErrorPercent => double.TryParse(MaxErrorPercentText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) ? value : double.NaN;

    public override bool Validate()
    {
        // A base failure returns at once, leaving the base's ValidationMessage in place.
        if (!base.Validate()) return false;
        var max = MaxErrorPercent;
        // Both bounds are inclusive, so 0 and 100 pass and 100.5 fails. NaN needs its own check
        // because every comparison with NaN is false, so the range tests alone would let it
        // through.
        if (double.IsNaN(max) || max < 0 || max > 100)
        {
            ValidationMessage = "The allowed error rate must be a number between 0 and 100.";
            return false;
        }
        return true;
    }
}
