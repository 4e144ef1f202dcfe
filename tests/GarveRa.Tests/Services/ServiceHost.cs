/*
 * Gives each test a dependency-injection container with the application's services registered and
 * a fresh temporary folder, and removes both on Dispose. Tests create it with using, so the folder
 * and every file WriteFile put in it are deleted when the test ends.
 */
using GarveRa.Services.Services.Export;
using GarveRa.Services.Services.File;
using GarveRa.Services.Services.Import;
using Microsoft.Extensions.DependencyInjection;

namespace GarveRa.Tests.Services;

/// <summary>Registers the 001 services as App.ConfigureServices does, and gives each test a temp folder.</summary>
internal sealed class ServiceHost : IDisposable
{
    private readonly ServiceProvider _provider;

    public ServiceHost()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // Only the named client is registered here; unlike GraphServices, no primary handler is
        // set on it.
        services.AddHttpClient("MicrosoftGraph", client =>
        {
            client.BaseAddress = new Uri("https://graph.microsoft.com/v1.0/");
            client.Timeout = TimeSpan.FromMinutes(5);
        });
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<IFileService, FileService>();
        services.AddScoped<IImportService, ImportService>();
        services.AddScoped<IExportService, ExportService>();
        _provider = services.BuildServiceProvider();
        Folder = Directory.CreateTempSubdirectory("garvera-svc-").FullName;
    }

    public string Folder { get; }

    /// <summary>
    /// GetRequiredService throws if T is not registered. The services are scoped but are resolved
    /// from the root provider, so each Get returns the same instance for the host's lifetime.
    /// </summary>
    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    public string WriteFile(string name, string content)
    {
        var path = Path.Combine(Folder, name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        _provider.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}
