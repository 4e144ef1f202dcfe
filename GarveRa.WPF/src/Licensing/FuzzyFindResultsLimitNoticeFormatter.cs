using GarveRa.Services.Services.Licensing;

namespace GarveRa.WPF.Licensing;

/// <summary>
/// Builds the inline FuzzyFind results notice when the Free tier truncates displayed matches.
/// </summary>
public static class FuzzyFindResultsLimitNoticeFormatter
{
    /// <summary>
    /// Returns whether to show the FuzzyFind results notice and its message.
    /// </summary>
    /// <param name="licenseService">Resolved license service.</param>
    /// <param name="matchesDisplayed">Rows shown in the results grid.</param>
    /// <param name="totalMatchesFound">Total matching rows before display capping.</param>
    /// <returns>
    /// <c>ShowNotice</c> is true when <see cref="LicenseService.GetLimit"/> for
    /// <see cref="LicenseLimit.MaxFuzzyFindResults"/> is non-null and matches were found.
    /// <c>Message</c> is the banner copy appended to the search notification.
    /// </returns>
    public static (bool ShowNotice, string Message) Build(ILicenseService licenseService, int matchesDisplayed, int totalMatchesFound)
    {
        ArgumentNullException.ThrowIfNull(licenseService);

        var cap = licenseService.GetLimit(LicenseLimit.MaxFuzzyFindResults);
        // Shown when either count is positive, so a capped display with zero shown but matches
        // found still explains the limit.
        if (cap is null || (matchesDisplayed <= 0 && totalMatchesFound <= 0))
        {
            return (false, string.Empty);
        }

        // A non-positive total falls back to the single-count wording so the message never reads
        // "of 0".
        var counts = matchesDisplayed >= totalMatchesFound || totalMatchesFound <= 0
            ? $"Showing {matchesDisplayed:N0} match(es) as a Free account."
            : $"Showing {matchesDisplayed:N0} of {totalMatchesFound:N0} match(es) as a Free account.";
        return (true, counts + " Get a subscription to see all results.");
    }
}
