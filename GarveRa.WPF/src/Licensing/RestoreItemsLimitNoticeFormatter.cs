using GarveRa.Services.Services.Licensing;

namespace GarveRa.WPF.Licensing;

/// <summary>
/// Builds the inline Restore from Snapshot results notice when the Free tier processed fewer items than selected.
/// </summary>
public static class RestoreItemsLimitNoticeFormatter
{
    /// <summary>
    /// Returns whether to show the restore-items notice and its message.
    /// </summary>
    /// <param name="licenseService">Resolved license service.</param>
    /// <param name="itemsProcessingThisRun">Rows passed to restore execution this run (after caps).</param>
    /// <param name="itemsSelectedTotal">Total rows selected before caps.</param>
    /// <returns>
    /// <c>ShowNotice</c> is true when <see cref="LicenseService.GetLimit"/> for
    /// <see cref="LicenseLimit.MaxRestoreItemsPerRun"/> is non-null.
    /// <c>Message</c> is the banner copy appended to the restore results notification.
    /// </returns>
    public static (bool ShowNotice, string Message) Build(ILicenseService licenseService, int itemsProcessingThisRun, int itemsSelectedTotal)
    {
        ArgumentNullException.ThrowIfNull(licenseService);

        var globalCap = licenseService.GetLimit(LicenseLimit.MaxRestoreItemsPerRun);
        // Unlike the export and delete notices, any configured cap shows the notice, even when
        // nothing was selected.
        if (globalCap is null)
        {
            return (false, string.Empty);
        }

        // The "of" wording appears only when fewer items ran than were selected and the selected
        // total is positive, for example "Processing 100 of 250 item(s)".
        var counts = itemsProcessingThisRun >= itemsSelectedTotal || itemsSelectedTotal <= 0
            ? $"Processing {itemsProcessingThisRun:N0} item(s) as a Free account."
            : $"Processing {itemsProcessingThisRun:N0} of {itemsSelectedTotal:N0} item(s) as a Free account.";
        return (true, counts + " Get a subscription to unlock unlimited restore from snapshots.");
    }
}
