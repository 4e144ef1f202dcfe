namespace GarveRa.Core.Contracts.Desktop;

/// <summary>
/// Windows desktop derives the signed-in work account and Microsoft Graph delegated tokens without
/// relying on blazor_ms_access cookies in a WebView.
/// </summary>
public interface IDesktopMicrosoftAuthBridge
{
    /// <summary>
    /// Returns null when no work account is signed in.
    /// </summary>
    Task<string?> GetNormalizedSignedInEmailAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// With allowInteractive false, returns null instead of prompting the user.
    /// </summary>
    Task<string?> AcquireGraphAccessTokenAsync(bool allowInteractive, CancellationToken cancellationToken = default);
}
