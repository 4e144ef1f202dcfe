using System.Collections.Generic;
using System.Linq;

namespace GarveRa.WPF.ViewModels.Dashboard;

/// <summary>
/// Builds a short plain-English line about the dominant failure reason in a batch of failures.
/// </summary>
public static class ProcessFailureSummarizer
{
    /// <summary>
    /// Returns an empty string when there are no failures.
    /// </summary>
    public static string BuildMostCommonIssueSummary(IEnumerable<string>? errorMessages, string itemNoun = "items")
    {
        // Blank messages count as "Unknown error" and others are trimmed, so " Timeout" and
        // "timeout" group together.
        var list = errorMessages?.Select(m => string.IsNullOrWhiteSpace(m) ? "Unknown error" : m.Trim()).ToList();
        if (list == null || list.Count == 0)
            return string.Empty;

        // Ties on count go to the alphabetically first message, which keeps the result stable.
        var grouped = list.GroupBy(m => m, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var top = grouped[0];
        int totalFailed = list.Count;
        int topCount = top.Count();
        double topShare = totalFailed == 0 ? 0 : topCount * 100.0 / totalFailed;

        // With 7 of 10 the share is 70%, giving "Most common issue"; 5 of 10 (50%) gives "Top
        // issue"; 10 of 10 gives "All".
        var preamble = topCount == totalFailed
            ? $"All {totalFailed:N0} failed {itemNoun} share the same issue:"
            : topShare >= 60
                ? $"Most common issue: {topCount:N0} of {totalFailed:N0} failed {itemNoun}."
                : $"Top issue: {topCount:N0} of {totalFailed:N0} failed {itemNoun}.";

        return preamble + " " + top.Key;
    }
}
