namespace GarveRa.WPF.Services;

/// <summary>
/// Where the displayed application version was read from.
/// </summary>
public enum AppVersionSource
{
    /// <summary>
    /// Members are listed from the first source tried to the last fallback.
    /// </summary>
    PackageIdentity,
    ManifestFile,
    Assembly
}
