namespace GarveRa.Services.Services.MachineFingerprint;

/// <summary>Información por campo de diagnóstico (sin valor bruto salvo opción explícita).</summary>
public sealed record MachineFingerprintFieldDebugEntry(
    string FieldKey,
    string SourceDescription,
    bool OsReadSucceeded,
    bool UsedInFingerprint,
    string? SupportSummary,
    string? RawValueIfEnabled);
