using GarveRa.Services.Services.Licensing;

namespace GarveRa.WPF.Licensing;

/// <summary>
/// Builds an inline UI notice after export writes files when the Free tier limits rows exported per run.
/// </summary>
public static class ExportRowsLimitNoticeFormatter
{
    /// <summary>
    /// Returns whether to show the export-rows notice and its message.
    /// </summary>
    /// <param name="licenseService">Resolved license service.</param>
    /// <param name="rowsExportingThisRun">Rows passed to the export executor this run (after caps).</param>
    /// <param name="rowsSelectedTotal">Total rows selected in the UI before caps.</param>
    /// <returns>
    /// <c>ShowNotice</c> is true only when
    /// <see cref="LicenseService.GetLimit"/> for <see cref="LicenseLimit.MaxExportRows"/> is non-null
    /// and <paramref name="rowsSelectedTotal"/> is positive.
    /// <c>Message</c> is the banner copy appended to the successful export notification.
    /// </returns>
    public static (bool ShowNotice, string Message) Build(ILicenseService licenseService, int rowsExportingThisRun, int rowsSelectedTotal)
    {
        ArgumentNullException.ThrowIfNull(licenseService);

        var globalCap = licenseService.GetLimit(LicenseLimit.MaxExportRows);
        // No notice when the plan has no export cap or when nothing was selected; with zero
        // selected the count text would read oddly.
        if (globalCap is null || rowsSelectedTotal <= 0)
        {
            return (false, string.Empty);
        }

        // When the run covers every selected row, the shorter wording is used; for example 500 of
        // 500 reads "Exporting 500 row(s)", while 500 of 1,200 reads "Exporting 500 of 1,200
        // row(s)".
        var counts = rowsExportingThisRun >= rowsSelectedTotal
            ? $"Exporting {rowsExportingThisRun:N0} row(s) as a Free account."
            : $"Exporting {rowsExportingThisRun:N0} of {rowsSelectedTotal:N0} row(s) as a Free account.";
        var message = counts + " Get a subscription to unlock unlimited export.";
        return (true, message);
    }
}
