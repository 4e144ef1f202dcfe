namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Outcome of an activation attempt, with a message for the user.
/// </summary>
public sealed record ActivationResult(bool Success, string Message);
