using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

namespace GarveRa.Services.Services.Import;

/// <summary>
/// Interface for providing access tokens for Microsoft Graph.
/// </summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// Gets an access token asynchronously.
    /// </summary>
    /// <returns>The access token.</returns>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Service for handling Microsoft Graph authentication.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Creates a new GraphServiceClient with the provided access token.
    /// </summary>
    /// <param name="accessToken">The access token.</param>
    /// <returns>The configured GraphServiceClient.</returns>
    GraphServiceClient CreateGraphClient(string accessToken);

    /// <summary>
    /// Validates a Graph API access token.
    /// </summary>
    /// <param name="accessToken">The access token to validate.</param>
    /// <returns>True if the token is valid, false otherwise.</returns>
    Task<bool> ValidateTokenAsync(string accessToken);
}
