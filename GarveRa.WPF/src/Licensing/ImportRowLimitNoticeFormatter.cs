using GarveRa.Services.Services.Licensing;

namespace GarveRa.WPF.Licensing;

/// <summary>
/// Builds the user-facing upsell message for the Import Excel wizard Free-plan row limit.
/// </summary>
public static class ImportRowLimitNoticeFormatter
{
    /// <summary>
    /// Returns whether to show the import row-limit notice and its message.
    /// </summary>
    /// <param name="licenseService">Resolved license service.</param>
    /// <returns>
    /// <c>ShowNotice</c> is true when <see cref="LicenseService.GetLimit"/> for
    /// <see cref="LicenseLimit.MaxImportRows"/> is non-null.
    /// <c>Message</c> is the full nav-bar notification text.
    /// </returns>
    public static (bool ShowNotice, string Message) Build(ILicenseService licenseService)
    {
        ArgumentNullException.ThrowIfNull(licenseService);

        // Only the presence of a cap decides the notice; the cap value itself is printed with
        // thousands separators, for example 1000 as "1,000".
        var cap = licenseService.GetLimit(LicenseLimit.MaxImportRows);
        if (cap is null)
        {
            return (false, string.Empty);
        }

        var message = $"The Free plan is limited to {cap:N0} rows per import. " +
                      "Get a subscription to unlock unlimited imports.";
        return (true, message);
    }
}
