/*
 * Input for a desktop subscription check: a required Graph access token of at least ten
 * characters, plus optional machine details.
 */
using System.ComponentModel.DataAnnotations;

namespace GarveRa.Core.Contracts.Desktop;

public sealed record DesktopSubscriptionVerifyRequest(
    [property: Required, MinLength(10)] string MicrosoftGraphAccessToken,
    string? MachineFingerprintHashHex = null,
    string? MachineName = null,
    string? OsDescription = null,
    string? AppVersion = null);
