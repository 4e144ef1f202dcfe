namespace GarveRa.Services.Services.MachineFingerprint;

/// <summary>Resultado de diagnóstico: huella final, campos usados y lecturas por OS.</summary>
public sealed record MachineFingerprintDebugInfo(
    string Fingerprint,
    IReadOnlyList<MachineFingerprintFieldDebugEntry> Fields);
