/*
 * Builds a Windows machine fingerprint from five hardware and OS identifiers: the registry
 * MachineGuid and four WMI properties (BIOS serial, baseboard serial, system UUID, processor id).
 * Every public call rereads all sources on a thread-pool task, normalizes each raw value through
 * MachineFingerprintFormat and drops empty or placeholder values. The surviving values form a
 * key-sorted canonical string that is hashed with SHA-256. The debug path runs the same steps on a
 * single snapshot, so its fingerprint and per-field entries agree. No results are cached; the only
 * instance state is the logger.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace GarveRa.Services.Services.MachineFingerprint;

/// <summary>
/// Lecturas del SO (registro y WMI) vía <see cref="Task.Run"/> en un solo bloque, normalización y huella.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MachineFingerprintService : IMachineFingerprintService
{
    /// <summary>Subclave de registro bajo HKLM; valor REG_SZ <see cref="MachineGuidValueName"/>.</summary>
    private const string CryptographySubKey = "SOFTWARE\\Microsoft\\Cryptography";
    private const string MachineGuidValueName = "MachineGuid";

    private readonly ILogger<MachineFingerprintService> _logger;

    /// <summary>
    /// A null logger becomes the no-op NullLogger, so the read methods can log without null checks.
    /// </summary>
    public MachineFingerprintService(ILogger<MachineFingerprintService>? logger = null) =>
        _logger = logger ?? NullLogger<MachineFingerprintService>.Instance;

    /// <summary>
    /// Returns "fp-v1." plus the unpadded Base64URL form of the 32-byte hash, which is 43
    /// characters. No error is raised when no field survives normalization; the canonical string is
    /// then empty and is still hashed.
    /// </summary>
    public async Task<string> GetMachineFingerprintAsync(CancellationToken cancellationToken = default)
    {
        var normalized = await CollectNormalizedAsync(cancellationToken).ConfigureAwait(false);
        var canonical = MachineFingerprintFormat.BuildCanonicalString(normalized);
        return MachineFingerprintFormat.ComputeFingerprintV1(canonical);
    }

    /// <summary>
    /// Hashes the same canonical string as GetMachineFingerprintAsync but returns the raw 32 bytes,
    /// without the prefix or encoding.
    /// </summary>
    public async Task<byte[]> GetMachineFingerprintHashBytesAsync(CancellationToken cancellationToken = default)
    {
        var normalized = await CollectNormalizedAsync(cancellationToken).ConfigureAwait(false);
        var canonical = MachineFingerprintFormat.BuildCanonicalString(normalized);
        return MachineFingerprintFormat.ComputeFingerprintHashBytesV1(canonical);
    }

    public async Task<MachineFingerprintDebugInfo> GetDebugInfoAsync(
        MachineFingerprintDebugOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var o = options ?? new MachineFingerprintDebugOptions();
        // One snapshot feeds both the fingerprint and the entries, so a value that changes between
        // reads cannot make them disagree.
        var snap = await ReadSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var normalized = NormalizeFromSnapshot(snap);
        var canonical = MachineFingerprintFormat.BuildCanonicalString(normalized);
        var fingerprint = MachineFingerprintFormat.ComputeFingerprintV1(canonical);

        var list = BuildDebugEntries(snap, normalized, o);
        return new MachineFingerprintDebugInfo(fingerprint, list);
    }

    /// <summary>
    /// Returns one entry per field in a fixed order. Each key must match a key used in
    /// NormalizeFromSnapshot, or TryGet finds nothing and the field is reported as unused.
    /// </summary>
    private static IReadOnlyList<MachineFingerprintFieldDebugEntry> BuildDebugEntries(
        MachineIdSnapshot snap,
        IReadOnlyDictionary<string, string> normalized,
        MachineFingerprintDebugOptions o)
    {
        return
        [
            MakeEntry("machine_guid", snap.MachineGuid, TryGet("machine_guid")),
            MakeEntry("bios_serial", snap.BiosSerial, TryGet("bios_serial")),
            MakeEntry("baseboard_serial", snap.BaseboardSerial, TryGet("baseboard_serial")),
            MakeEntry("system_uuid", snap.SystemUuid, TryGet("system_uuid")),
            MakeEntry("cpu_processor_id", snap.CpuProcessorId, TryGet("cpu_processor_id"))
        ];

        string? TryGet(string k) => normalized.TryGetValue(k, out var v) ? v : null;

        MachineFingerprintFieldDebugEntry MakeEntry(string key, FieldCapture c, string? normalizedValue)
        {
            // A field is reported as used exactly when its normalized value is present in the
            // dictionary that was hashed.
            var used = !string.IsNullOrEmpty(normalizedValue);
            // The id is the first 4 bytes of the value's SHA-256 in hex (8 characters), so support
            // can compare machines without seeing the identifier. A value of "TO BE FILLED BY
            // O.E.M." is read successfully but normalizes to null, which gives
            // "read_ok_but_placeholder_or_empty".
            var support = used
                ? $"len={normalizedValue!.Length};id={MachineFingerprintFormat.ComputeSupportHashPrefix(normalizedValue)}"
                : c.ReadSucceeded ? "read_ok_but_placeholder_or_empty" : "not_available";
            // Raw identifiers leave this method only when the caller opts in explicitly.
            var raw = o.IncludeRawIdentifiers ? c.Raw : null;
            return new MachineFingerprintFieldDebugEntry(key, c.Source, c.ReadSucceeded, used, support, raw);
        }
    }

    /// <summary>
    /// Ordinal keys fix the ordering used by BuildCanonicalString to baseboard_serial, bios_serial,
    /// cpu_processor_id, machine_guid, system_uuid. Renaming a key changes the canonical string and
    /// therefore every fingerprint.
    /// </summary>
    private static Dictionary<string, string> NormalizeFromSnapshot(MachineIdSnapshot snap)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        void Add(string key, FieldCapture c)
        {
            var n = MachineFingerprintFormat.NormalizeIdentifier(c.Raw);
            // Fields that normalize to null are left out rather than stored as empty, so a missing
            // source changes the key set instead of adding "key=".
            if (n is not null)
                d[key] = n;
        }

        Add("machine_guid", snap.MachineGuid);
        Add("bios_serial", snap.BiosSerial);
        Add("baseboard_serial", snap.BaseboardSerial);
        Add("system_uuid", snap.SystemUuid);
        Add("cpu_processor_id", snap.CpuProcessorId);

        return d;
    }

    private async Task<Dictionary<string, string>> CollectNormalizedAsync(CancellationToken cancellationToken)
    {
        var snap = await ReadSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return NormalizeFromSnapshot(snap);
    }

    /// <summary>
    /// The token is passed only to Task.Run. It can stop the work before it starts, but once the
    /// reads are running they complete.
    /// </summary>
    private async Task<MachineIdSnapshot> ReadSnapshotAsync(CancellationToken cancellationToken) =>
        await Task.Run(ReadSnapshot, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Each reader catches its own exceptions, so one failing source yields a failed capture and
    /// the other reads still run.
    /// </summary>
    private MachineIdSnapshot ReadSnapshot()
    {
        var machineGuid = ReadRegistryMachineGuid();
        var bios = ReadBiosSerial();
        var board = ReadBaseboardSerial();
        var uuid = ReadSystemUuid();
        var cpu = ReadProcessorId();
        return new MachineIdSnapshot(machineGuid, bios, board, uuid, cpu);
    }

    /// <summary>
    /// ReadSucceeded is true when the source returned a non-null string, even if normalization
    /// later discards it.
    /// </summary>
    private readonly record struct FieldCapture(string Source, string? Raw, bool ReadSucceeded);

    private sealed class MachineIdSnapshot
    {
        public MachineIdSnapshot(
            FieldCapture machineGuid,
            FieldCapture biosSerial,
            FieldCapture baseboardSerial,
            FieldCapture systemUuid,
            FieldCapture cpuProcessorId)
        {
            MachineGuid = machineGuid;
            BiosSerial = biosSerial;
            BaseboardSerial = baseboardSerial;
            SystemUuid = systemUuid;
            CpuProcessorId = cpuProcessorId;
        }

        public FieldCapture MachineGuid { get; }
        public FieldCapture BiosSerial { get; }
        public FieldCapture BaseboardSerial { get; }
        public FieldCapture SystemUuid { get; }
        public FieldCapture CpuProcessorId { get; }
    }

    private FieldCapture ReadRegistryMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CryptographySubKey, writable: false);
            // OpenSubKey returns null when the key is missing, and "as string" yields null for a
            // non-string value; both cases become a failed read.
            var v = key?.GetValue(MachineGuidValueName) as string;
            var source = "Registry:HKLM\\SOFTWARE\\Microsoft\\Cryptography\\MachineGuid";
            // An empty or whitespace registry string still counts as a successful read here, and
            // NormalizeIdentifier removes it later.
            var ok = v is not null;
            return new FieldCapture(source, v, ok);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MachineGuid registry read failed");
            return new FieldCapture("Registry:HKLM\\SOFTWARE\\Microsoft\\Cryptography\\MachineGuid", null, false);
        }
    }

    /// <summary>
    /// The BIOS, baseboard, UUID and processor readers follow the same pattern and differ only in
    /// the WMI class, property and source label.
    /// </summary>
    private FieldCapture ReadBiosSerial()
    {
        try
        {
            var s = QueryFirstNonEmptyWmi("Win32_BIOS", "SerialNumber");
            var ok = s is not null;
            return new FieldCapture("WMI:Win32_BIOS.SerialNumber", s, ok);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI Win32_BIOS failed");
            return new FieldCapture("WMI:Win32_BIOS.SerialNumber", null, false);
        }
    }

    private FieldCapture ReadBaseboardSerial()
    {
        try
        {
            var s = QueryFirstNonEmptyWmi("Win32_BaseBoard", "SerialNumber");
            var ok = s is not null;
            return new FieldCapture("WMI:Win32_BaseBoard.SerialNumber", s, ok);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI Win32_BaseBoard failed");
            return new FieldCapture("WMI:Win32_BaseBoard.SerialNumber", null, false);
        }
    }

    private FieldCapture ReadSystemUuid()
    {
        try
        {
            var s = QueryFirstNonEmptyWmi("Win32_ComputerSystemProduct", "UUID");
            var ok = s is not null;
            return new FieldCapture("WMI:Win32_ComputerSystemProduct.UUID", s, ok);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI Win32_ComputerSystemProduct failed");
            return new FieldCapture("WMI:Win32_ComputerSystemProduct.UUID", null, false);
        }
    }

    private FieldCapture ReadProcessorId()
    {
        try
        {
            var s = QueryFirstNonEmptyWmi("Win32_Processor", "ProcessorId");
            var ok = s is not null;
            return new FieldCapture("WMI:Win32_Processor.ProcessorId", s, ok);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI Win32_Processor failed");
            return new FieldCapture("WMI:Win32_Processor.ProcessorId", null, false);
        }
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Tipo marcado con SupportedOSPlatform")]
    private string? QueryFirstNonEmptyWmi(string className, string propertyName)
    {
        // Class and property names come only from the constant arguments in this file, for example
        // "SELECT SerialNumber FROM Win32_BIOS".
        using var searcher = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + className);
        using var results = searcher.Get();
        // A class can have several instances, such as one per processor. The first instance with a
        // non-blank value wins, so the order WMI returns them in decides the result.
        foreach (ManagementObject mo in results)
        {
            using (mo)
            {
                // Each instance is disposed as the loop moves on, including the one whose value is
                // returned.
                var v = mo[propertyName]?.ToString();
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }
        }

        // Null here means no instance had a non-blank value, which the caller records as a failed
        // read.
        return null;
    }
}
