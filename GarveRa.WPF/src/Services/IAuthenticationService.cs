using Microsoft.Identity.Client;

namespace GarveRa.WPF.Services;

/// <summary>
/// Service for managing Microsoft authentication and token acquisition via MSAL
/// </summary>
public interface IAuthenticationService : IDisposable
{
    bool IsInitialized { get; }

    /// <summary>
    /// Fires whenever the signed-in state or active account changes.
    /// </summary>
    event EventHandler<AuthenticationStateChangedEventArgs> AuthenticationStateChanged;

    Task InitializeAsync();

    /// <summary>
    /// Interactive sign-in; the token lets the user abort a pending prompt.
    /// </summary>
    Task<AuthenticationResult> SignInAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns null instead of prompting when no cached account can be used silently.
    /// </summary>
    Task<AuthenticationResult?> SignInSilentAsync();

    Task SignOutAsync();

    /// <summary>
    /// Null means no token could be obtained without user interaction.
    /// </summary>
    Task<string?> GetAccessTokenAsync();

    Task<bool> IsUserSignedInAsync();

    Task<string?> GetUserDisplayNameAsync();

    Task<string?> GetUserEmailAsync();
}
