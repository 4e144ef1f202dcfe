using System.Net.Http.Headers;
using Microsoft.Graph;

namespace GarveRa.Services.Services.Import;

/// <summary>
/// Provides authentication services for creating Graph API clients with access tokens.
///
/// Behavior:
/// - Accepts access tokens and creates configured GraphServiceClient instances
/// - Sets a Bearer authorization header on the named HTTP client
/// - Validates tokens by requesting the current user's profile
///
/// Parameters:
/// - accessToken: Microsoft Graph access token
///
/// Error Handling:
/// - Throws ArgumentException when the token is null, empty or whitespace
/// - Token validation returns false on any failure
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private const string MicrosoftGraphClientName = "MicrosoftGraph";

    /// <summary>
    /// Initializes a new instance of the AuthenticationService class.
    /// </summary>
    public AuthenticationService(IHttpClientFactory httpClientFactory)
    {
        // Fails at construction rather than at the first client creation.
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    /// <summary>
    /// Creates an authenticated Microsoft Graph client using the provided access token.
    /// </summary>
    /// <param name="accessToken">Valid Microsoft Graph access token</param>
    /// <returns>Configured GraphServiceClient instance</returns>
    /// <exception cref="ArgumentException">Thrown when access token is null or empty</exception>
    public GraphServiceClient CreateGraphClient(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            // Whitespace-only tokens are rejected too, since IsNullOrWhiteSpace covers them.
            throw new ArgumentException("Access token cannot be null or empty", nameof(accessToken));
        }

        // Create Graph client with proper authentication
        var httpClient = _httpClientFactory.CreateClient(MicrosoftGraphClientName);
        // Authorization is set on this client's default headers, so every request it sends carries
        // this token; the factory must return a fresh HttpClient per call for tokens not to leak
        // between clients.
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // The Graph client sends its requests through the configured named HttpClient and its
        // Bearer header.
        return new GraphServiceClient(httpClient);
    }

    /// <summary>
    /// Validates that an access token can be used to call Microsoft Graph.
    /// </summary>
    /// <param name="accessToken">Access token to validate</param>
    /// <returns>True if the current user's profile could be retrieved with the token</returns>
    public async Task<bool> ValidateTokenAsync(string accessToken)
    {
        try
        {
            // Checked here so an empty token returns false without relying on the exception from
            // CreateGraphClient.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return false;
            }

            var client = CreateGraphClient(accessToken);

            // Validate token by getting user profile
            var user = await client.Me.GetAsync();
            // Any HTTP, network or authorization failure throws and lands in the catch, so true
            // means the profile request succeeded.
            return user != null;
        }
        catch
        {
            // Token is invalid or expired
            return false;
        }
    }
}
