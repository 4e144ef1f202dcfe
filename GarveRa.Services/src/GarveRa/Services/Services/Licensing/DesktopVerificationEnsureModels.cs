namespace GarveRa.Services.Services.Licensing;

/// <summary>
/// Outcome of an ensure-verification pass, with the message to show the user.
/// </summary>
public sealed record DesktopVerificationEnsureResult(
    DesktopVerificationOutcomeKind Kind,
    string UserMessage);

/// <summary>
/// Options controlling sign-in prompts, cache bypass and success messages.
/// </summary>
public sealed record DesktopVerificationEnsureRequest(
    bool AllowInteractiveMicrosoftSignIn,
    bool ForceNetworkRefresh,
    bool SuppressSuccessUserMessage);
