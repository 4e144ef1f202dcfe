namespace GarveRa.Services.Services.MachineFingerprint;

/// <summary>
/// Produces a local SHA-256 digest from OS and hardware facts.
/// </summary>
public interface IMachineFingerprintService
{
    Task<string> GetMachineFingerprintAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the raw SHA-256 digest, 32 bytes, behind the string returned by
    /// GetMachineFingerprintAsync.
    /// </summary>
    Task<byte[]> GetMachineFingerprintHashBytesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Per-field observability for the local fingerprint.
    /// </summary>
    Task<MachineFingerprintDebugInfo> GetDebugInfoAsync(MachineFingerprintDebugOptions? options = null, CancellationToken cancellationToken = default);
}
