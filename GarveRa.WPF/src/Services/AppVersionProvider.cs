/*
 * Works out the running app's version by trying three sources in order and returning the first
 * usable one, tagged with where it came from. Resolve first asks Windows for the current package
 * identity through a native call, then reads an AppxManifest.xml next to the executable, and
 * finally uses the assembly version. The first two readers catch every exception and return null,
 * so any failure moves on to the next source. Nothing is cached, so every call repeats the lookup.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace GarveRa.WPF.Services;

/// <summary>
/// Resolves the running application version (MSIX package identity, manifest, or assembly).
/// </summary>
public static class AppVersionProvider
{
    private const string ManifestFileName = "AppxManifest.xml";
    /// <summary>
    /// Windows ERROR_INSUFFICIENT_BUFFER, returned when the process has a package identity and the buffer is too small.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Windows: returns the current MSIX package identity, or APPMODEL_ERROR_NO_PACKAGE if unpackaged.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageId", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageId(ref uint bufferLength, IntPtr buffer);

    /// <summary>
    /// Gets the display version string.
    /// </summary>
    public static string GetDisplayVersion()
    {
        return Resolve().Version;
    }

    /// <summary>
    /// Resolves version using packaged identity first, then AppxManifest, then assembly fallback.
    /// </summary>
    public static AppVersionInfo Resolve()
    {
        var packageVersion = TryReadPackageVersion();
        // A null, empty or whitespace result from either reader counts as not found.
        if (!string.IsNullOrWhiteSpace(packageVersion))
        {
            return new AppVersionInfo(packageVersion, AppVersionSource.PackageIdentity);
        }

        var manifestVersion = TryReadManifestVersion();
        if (!string.IsNullOrWhiteSpace(manifestVersion))
        {
            return new AppVersionInfo(manifestVersion, AppVersionSource.ManifestFile);
        }

        // With no entry assembly, the assembly holding this code is used; a missing version gives
        // "unknown", so this last step always returns a value.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var assemblyVersion = assembly.GetName().Version?.ToString() ?? "unknown";
        return new AppVersionInfo(assemblyVersion, AppVersionSource.Assembly);
    }

    private static string? TryReadPackageVersion()
    {
        var buffer = IntPtr.Zero;
        try
        {
            uint length = 0;
            // Passing a zero length and no buffer only asks for the needed size; a packaged
            // process answers ErrorInsufficientBuffer and sets length, while any other status
            // means there is no package version.
            var status = GetCurrentPackageId(ref length, IntPtr.Zero);
            if (status != ErrorInsufficientBuffer || length == 0)
            {
                return null;
            }

            buffer = Marshal.AllocHGlobal((int)length);
            status = GetCurrentPackageId(ref length, buffer);
            if (status != 0)
            {
                return null;
            }

            var revision = (ushort)Marshal.ReadInt16(buffer, 8);
            var build = (ushort)Marshal.ReadInt16(buffer, 10);
            var minor = (ushort)Marshal.ReadInt16(buffer, 12);
            var major = (ushort)Marshal.ReadInt16(buffer, 14);

            return $"{major}.{minor}.{build}.{revision}";
        }
        catch
        {
            return null;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    private static string? TryReadManifestVersion()
    {
        try
        {
            var manifestPath = Path.Combine(AppContext.BaseDirectory, ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                return null;
            }

            var doc = XDocument.Load(manifestPath);
            // Matching on LocalName ignores the manifest's XML namespace; only direct children of
            // the root are searched, and a missing element or attribute yields null.
            var identity = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Identity");
            return identity?.Attribute("Version")?.Value;
        }
        catch
        {
            return null;
        }
    }
}
