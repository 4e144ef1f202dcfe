/*
 * Adapts the authentication service to the desktop Microsoft auth bridge contract. The email
 * lookup returns a trimmed, lower-cased address, or null when the service gives a blank one. Token
 * acquisition tries the service's silent token first and falls back to interactive sign-in only
 * when the caller allows it. When no token comes back, it returns null rather than throwing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using GarveRa.Core.Contracts.Desktop;
using GarveRa.Services;

namespace GarveRa.WPF.Services;

/// <summary>
/// Bridges WPF MSAL token cache to Core's Microsoft auth bridge contract.
/// </summary>
public sealed class DesktopMicrosoftAuthBridge : IDesktopMicrosoftAuthBridge
{
    private readonly IAuthenticationService _authenticationService;
    private readonly ILogger<DesktopMicrosoftAuthBridge> _logger;

    public DesktopMicrosoftAuthBridge(
        IAuthenticationService authenticationService,
        ILogger<DesktopMicrosoftAuthBridge> logger)
    {
        _authenticationService = authenticationService;
        _logger = logger;
    }

    public async Task<string?> GetNormalizedSignedInEmailAsync(CancellationToken cancellationToken = default)
    {
        var email = await _authenticationService.GetUserEmailAsync().ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariant();
    }

    public async Task<string?> AcquireGraphAccessTokenAsync(bool allowInteractive, CancellationToken cancellationToken = default)
    {
        var silentToken = await _authenticationService.GetAccessTokenAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(silentToken))
        {
            _logger.LogDebug("Graph token acquired silently");
            return silentToken.Trim();
        }

        // When interactive sign-in is not allowed, a silent miss yields null instead of prompting
        // the user.
        if (!allowInteractive)
        {
            _logger.LogDebug("Graph token unavailable (silent only)");
            return null;
        }

        _logger.LogDebug("Graph token silent miss; starting interactive sign-in");
        AuthenticationResult? result = await _authenticationService.SignInAsync(cancellationToken).ConfigureAwait(false);
        // A null sign-in result and a blank token are both reported as null; a non-blank token is
        // trimmed before it is returned.
        if (string.IsNullOrWhiteSpace(result?.AccessToken))
        {
            _logger.LogDebug("Graph token interactive sign-in returned no token");
            return null;
        }

        _logger.LogDebug("Graph token acquired interactively");
        return result.AccessToken.Trim();
    }
}
