namespace GarveRa.Services.Services.Licensing;

/// <summary>Syncs desktop billing state; <see cref="EnsureVerificationAsync"/> installs a verified session for <see cref="ILicenseService"/>.</summary>
public interface IDesktopNavigationAccessService
{
    /// <summary>
    /// Read LastOutcomeKind and LastUserMessage alongside this property to explain a denial;
    /// AccessChanged is raised when they change.
    /// </summary>
    bool IsFullNavigationAllowed { get; }

    DesktopVerificationOutcomeKind LastOutcomeKind { get; }

    string LastUserMessage { get; }

    event EventHandler? AccessChanged;

    /// <summary>
    /// Call this once at startup, before EnsureVerificationAsync.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<DesktopVerificationEnsureResult> EnsureVerificationAsync(DesktopVerificationEnsureRequest request, CancellationToken cancellationToken = default);
}
