/*
 * Supplies snake_case keys, one for each of five fingerprint sources; being const, their values
 * are compiled into callers, which must be rebuilt after a change.
 */
namespace GarveRa.Services.Services.MachineFingerprint;

/// <summary>Stable string literals for <see cref="MachineFingerprintDebugInfo"/> properties.</summary>
public static class MachineFingerprintFieldNames
{
    public const string MachineGuid = "machine_guid";
    public const string BaseboardSerial = "baseboard_serial";
    public const string CpuProcessorId = "cpu_processor_id";
    public const string BiosSerial = "bios_serial";
    public const string SystemUuid = "system_uuid";
}
