namespace GarveRa.WPF.Models;

/// <summary>
/// Outcome of one import run; results pages are shown only for PartiallyFailed and Failed-style
/// outcomes, and Cancelled skips them.
/// </summary>
public enum ImportOutcome
{
    /// <summary>Import has not produced a finished result (default / error path).</summary>
    None,

    /// <summary>All rows processed without failures.</summary>
    Success,

    /// <summary>At least one failure but not a total failure (partial success)
    /// or at least one mid-flight cancellation — the user did NOT opt out at
    /// the wizard level, so results pages show the grid and error report.</summary>
    PartiallyFailed,

    /// <summary>Zero successes and at least one failure; nothing was persisted
    /// (including when failures only occurred before the Excel body loop ran).</summary>
    Failed,

    /// <summary>User discarded progress in the middle of a running import
    /// (via the mid-import discard dialog) OR cancelled the import end-to-end
    /// via the X button in the header. Results page is skipped.</summary>
    Cancelled,
}
