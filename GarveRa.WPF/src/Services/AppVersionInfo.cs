namespace GarveRa.WPF.Services;

/// <summary>
/// Resolved application version for UI and diagnostics.
/// </summary>
/// <param name="Version">Version string, e.g. 1.1.2.0.</param>
/// <param name="Source">Where the version was read from.</param>
public sealed record AppVersionInfo(string Version, AppVersionSource Source);
