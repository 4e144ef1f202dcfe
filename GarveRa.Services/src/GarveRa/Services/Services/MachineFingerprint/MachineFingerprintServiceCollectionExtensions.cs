using Microsoft.Extensions.DependencyInjection;

namespace GarveRa.Services.Services.MachineFingerprint;

public static class MachineFingerprintServiceCollectionExtensions
{
    /// <summary>Registra <see cref="IMachineFingerprintService"/> como singleton (lecturas del SO solo en Windows).</summary>
    public static IServiceCollection AddMachineFingerprint(this IServiceCollection services)
    {
        // Singleton is enough because the service keeps no state beyond the logger and reads the
        // OS on each call.
        services.AddSingleton<IMachineFingerprintService, MachineFingerprintService>();
        return services;
    }
}
