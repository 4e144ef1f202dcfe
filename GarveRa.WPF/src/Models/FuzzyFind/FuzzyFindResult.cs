namespace GarveRa.WPF.Models.FuzzyFind;

/// <summary>A search match with its computed score.</summary>
public sealed class FuzzyFindResult
{
    public FuzzyFindItem Item { get; set; } = new();

    public int Score { get; set; }

    /// <summary>Logical name of the column that produced this match.</summary>
    public string MatchedField { get; set; } = string.Empty;

    /// <summary>Display name of the column that produced this match.</summary>
    public string MatchedFieldDisplayName { get; set; } = string.Empty;

    public string MatchedValue { get; set; } = string.Empty;

    /// <summary>
    /// Forwards to Item on every read, so replacing Item changes this value; it is never null while
    /// Item keeps its default instance.
    /// </summary>
    public string ListDisplayName => Item.ListDisplayName;

    public string ItemId => Item.ItemId;
}
