namespace GarveRa.WPF.Models.FuzzyFind;

/// <summary>
/// In-memory snapshot of the Advanced Fuzzy Find index for one user, scoped to the selection
/// that produced it.
/// </summary>
public sealed class FuzzyFindCacheSnapshot
{
    /// <summary>Schema version for forward-compatibility.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Schema version of this snapshot.</summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>The CurrentUserName the snapshot was built for.</summary>
    public string UserKey { get; set; } = string.Empty;

    /// <summary>UTC time the snapshot was saved.</summary>
    public DateTimeOffset SavedAtUtc { get; set; }

    /// <summary>The normalized index items.</summary>
    public List<FuzzyFindItem> Items { get; set; } = new();
}
