/*
 * Registers the licensing application services in the DI container, each with scoped lifetime so
 * one instance exists per scope, and returns the same collection so registration calls can be
 * chained.
 */
using Microsoft.Extensions.DependencyInjection;
using GarveRa.Core.Services;

namespace GarveRa.Core;

public static class DependencyInjection
{
    public static IServiceCollection AddLicensingApplication(
        this IServiceCollection services)
    {
        services.AddScoped<DesktopLicenseStatusSigningService>();
        services.AddScoped<AuditService>();
        services.AddScoped<LicenseIssuerService>();
        services.AddScoped<RevocationService>();
        services.AddScoped<LicenseSeatAssignmentService>();
        services.AddScoped<AdminLicenseQueryService>();
        services.AddScoped<AccountLicenseQueryService>();
        services.AddScoped<IdempotencyService>();
        services.AddScoped<LicensePlanChangeService>();

        return services;
    }
}
