/*
 * Builds an access token for a user, reporting its UTC expiry through an out parameter.
 */
namespace GarveRa.Core.Abstractions;

public interface IJwtTokenService
{
    string CreateAccessToken(Guid userId, string email, out DateTime expiresAtUtc);
}
