using GarveRa.Services.Services.Licensing;

namespace GarveRa.WPF.Licensing;

/// <summary>
/// Which flow shows the Rows Deleted Free-tier banner (localized sentence differs).
/// </summary>
public enum RowsDeletedBannerPurpose
{
    /// <summary>Deduplication run completed.</summary>
    Deduplication,

    /// <summary>Bulk delete completed successfully.</summary>
    DeleteManager,
}

/// <summary>
/// Builds the inline notice when the global rows-processed-per-run cap applies to deduplication or bulk delete.
/// </summary>
public static class RowsDeletedLimitNoticeFormatter
{
    /// <summary>
    /// Returns whether to show the rows-deleted notice and its message.
    /// </summary>
    /// <param name="licenseService">Resolved license service.</param>
    /// <param name="rowsProcessingThisRun">Rows selected after the global Free-tier cap.</param>
    /// <param name="rowsSelectedTotal">Rows selected before that cap.</param>
    /// <param name="purpose">Deduplication vs Delete Manager wording.</param>
    /// <returns>
    /// <c>ShowNotice</c> is true when <see cref="LicenseService.GetLimit"/> for
    /// <see cref="LicenseLimit.MaxRowsDeletedPerRun"/> is non-null and
    /// <paramref name="rowsSelectedTotal"/> is positive.
    /// <c>Message</c> is the full banner text for the given <paramref name="purpose"/>.
    /// </returns>
    public static (bool ShowNotice, string Message) Build(
        ILicenseService licenseService,
        int rowsProcessingThisRun,
        int rowsSelectedTotal,
        RowsDeletedBannerPurpose purpose)
    {
        ArgumentNullException.ThrowIfNull(licenseService);

        var globalCap = licenseService.GetLimit(LicenseLimit.MaxRowsDeletedPerRun);
        // A positive selected total is required here, so the later non-positive check in the count
        // wording cannot be reached.
        if (globalCap is null || rowsSelectedTotal <= 0)
        {
            return (false, string.Empty);
        }

        // Only Deduplication gets the deduplication sentence; every other purpose value gets the
        // bulk delete sentence.
        var upsell = purpose == RowsDeletedBannerPurpose.Deduplication
            ? "Get a subscription to unlock unlimited deduplication."
            : "Get a subscription to unlock unlimited bulk delete.";

        var counts = rowsProcessingThisRun >= rowsSelectedTotal || rowsSelectedTotal <= 0
            ? $"Processing {rowsProcessingThisRun:N0} row(s) as a Free account."
            : $"Processing {rowsProcessingThisRun:N0} of {rowsSelectedTotal:N0} row(s) as a Free account.";

        // The count sentence and the upsell sentence are joined with one space.
        return (true, counts + " " + upsell);
    }
}
