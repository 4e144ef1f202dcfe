/*
 * Holds the saved inputs for a deduplication run: the chosen lists, the business-key columns for
 * each list, the scan options and the resolution for each duplicate group.
 * DuplicateScanOptionsSnapshot copies four scan settings to and from DuplicateScanOptions, so a
 * template can capture the live options and later restore them.
 */
namespace GarveRa.WPF.Models.Templates;

public sealed class DuplicateScanOptionsSnapshot
{
    public bool TrimWhitespace { get; set; } = true;

    public bool IgnoreCase { get; set; } = true;

    public bool IgnoreEmptyKeys { get; set; } = true;

    public Duplicates.DuplicateComparisonMode ComparisonMode { get; set; }

    /// <summary>
    /// Reads the four fields straight from source, so a null source throws.
    /// </summary>
    public static DuplicateScanOptionsSnapshot FromScanOptions(Duplicates.DuplicateScanOptions source)
    {
        return new DuplicateScanOptionsSnapshot
        {
            ComparisonMode = source.ComparisonMode,
            TrimWhitespace = source.TrimWhitespace,
            IgnoreCase = source.IgnoreCase,
            IgnoreEmptyKeys = source.IgnoreEmptyKeys
        };
    }

    /// <summary>
    /// Overwrites only these four fields on an existing target.
    /// </summary>
    public void ApplyTo(Duplicates.DuplicateScanOptions target)
    {
        target.ComparisonMode = ComparisonMode;
        target.TrimWhitespace = TrimWhitespace;
        target.IgnoreCase = IgnoreCase;
        target.IgnoreEmptyKeys = IgnoreEmptyKeys;
    }

    /// <summary>
    /// Builds fresh options through ApplyTo, so any setting outside these four keeps its
    /// DuplicateScanOptions default.
    /// </summary>
    public Duplicates.DuplicateScanOptions ToDuplicateScanOptions()
    {
        var o = new Duplicates.DuplicateScanOptions();
        ApplyTo(o);
        return o;
    }
}

public sealed class DeduplicationGroupResolutionSnapshot
{
    public string BusinessKeyNormalized { get; set; } = string.Empty;

    public Duplicates.DuplicateResolutionAction Action { get; set; }

    public string? SelectedItemListId { get; set; }

    public string? SelectedItemId { get; set; }
}

public sealed class DeduplicationTemplate : WizardTemplateMetadata
{
    public override WizardTemplateKind Kind => WizardTemplateKind.Deduplication;

    public List<SharePointListRef> SelectedLists { get; set; } = new();

    /// <summary>
    /// Keyed by list id, compared ignoring case. Each value holds the key columns picked for that
    /// list.
    /// </summary>
    public Dictionary<string, List<ColumnRef>> BusinessKeyColumnsByListId { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    public DuplicateScanOptionsSnapshot ScanOptions { get; set; } = new();

    public List<DeduplicationGroupResolutionSnapshot> GroupResolutions { get; set; } = new();
}
