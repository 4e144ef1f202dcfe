namespace GarveRa.Services.Services.MachineFingerprint;

/// <summary>Opciones de la API de diagnóstico; <see cref="IncludeRawIdentifiers"/> debe ser false en uso normal.</summary>
public sealed record MachineFingerprintDebugOptions
{
    /// <summary>Si es true, rellena <see cref="MachineFingerprintFieldDebugEntry.RawValueIfEnabled"/> (solo local / desarrollo).</summary>
    public bool IncludeRawIdentifiers { get; init; }
}
