/*
 * Registers the licensing services as singletons and binds their options from the Licensing
 * configuration section. The singletons are the signature verifier, the status caches, the verify
 * and billing clients, the navigation coordinator and LicenseService. It also adds a named HTTP
 * client whose base address and timeout come from those options. The machine fingerprint service
 * is added only on Windows, so resolving it on other systems finds no registration.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using GarveRa.Core.Services;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Licensing.Contracts;
using GarveRa.Services.Services.MachineFingerprint;

namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Registers licensing infrastructure and feature-gating services.
/// </summary>
public static class LicenseServiceCollectionExtensions
{
    public static IServiceCollection AddLicensing(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<LicensingClientOptions>(configuration.GetSection("Licensing"));

        services.AddSingleton<LicenseSignatureVerifier>();

        services.AddSingleton<DesktopLicenseStatusVerifier>();

        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IMachineFingerprintService, MachineFingerprintService>();
        }

        services.AddHttpClient("TelrenorDesktopVerify", (serviceProvider, httpClient) =>
        {
            var licensingOptions = serviceProvider.GetRequiredService<IOptions<LicensingClientOptions>>().Value;
            // Trailing slashes are removed and exactly one is put back, so relative request paths
            // append under the base path instead of replacing its last segment; a blank base
            // leaves BaseAddress unset.
            var baseUrl = licensingOptions.BaseUrl.Trim().TrimEnd('/');
            if (baseUrl.Length > 0)
            {
                httpClient.BaseAddress = new Uri(baseUrl + "/", UriKind.Absolute);
            }

            httpClient.Timeout = TimeSpan.FromMinutes(2);
        });

        services.AddSingleton<IVerifiedSubscriptionSession, VerifiedSubscriptionSession>();
        services.AddSingleton<ISubscriptionVerifyCache, ProtectedFileSubscriptionVerifyCache>();
        services.AddSingleton<IDesktopLicenseStatusCache, ProtectedFileDesktopLicenseStatusCache>();
        // Built by hand so the poll seeder can be optional: GetService yields null when no seeder
        // is registered, where GetRequiredService would throw.
        services.AddSingleton<IDesktopSubscriptionVerifyClient>(sp =>
            new DesktopSubscriptionVerifyClient(
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<IOptions<LicensingClientOptions>>(),
                sp.GetRequiredService<DesktopLicenseStatusVerifier>(),
                sp.GetService<IDesktopLicenseStatusPollSeeder>()));
        services.AddSingleton<IDesktopBillingApiClient, DesktopBillingApiClient>();
        services.AddSingleton<IDesktopNavigationAccessService, DesktopSubscriptionVerificationCoordinator>();
        services.AddSingleton<ILicenseService, LicenseService>();

        return services;
    }
}
