using System.Security.Cryptography;
using System.Text;

namespace GarveRa.Services.Services.MachineFingerprint;

/// <summary>Normalización, cadena canónica y SHA-256 (hash 256 bits del mensaje canónico según contrato fp-v1).</summary>
public static class MachineFingerprintFormat
{
    /// <summary>Prefijo del valor devuelto por el cliente de escritorio para la API.</summary>
    private const string FingerprintPrefix = "fp-v1.";

    /// <summary>
    /// Compared ordinally against the trimmed, upper-cased value, so entries must stay upper case;
    /// a value that only contains one of these tokens is kept.
    /// </summary>
    private static readonly string[] PlaceholderTokens =
    [
        "UNKNOWN",
        "TO BE FILLED BY O.E.M.",
        "DEFAULT STRING",
        "NONE",
        "NULL",
        "N/A",
        "NOT SPECIFIED",
        "DEFAULT"
    ];

    /// <summary>
    /// Trim + mayúsculas invariantes; vacío o placeholders conocidos → null.
    /// </summary>
    public static string? NormalizeIdentifier(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Upper-casing makes the same identifier read in different casing normalize to one string
        // and so one fingerprint.
        var t = raw.Trim().ToUpperInvariant();
        if (t.Length == 0)
            return null;

        return IsPlaceholderOrEmptyValue(t) ? null : t;
    }

    /// <summary>
    /// Cadena canónica estable ordenando por nombre de campo lógico (clave en diccionario).
    /// </summary>
    public static string BuildCanonicalString(IReadOnlyDictionary<string, string> normalizedValuesByKey)
    {
        // With no usable identifiers the canonical string is empty, and every such machine hashes
        // to the same fingerprint.
        if (normalizedValuesByKey.Count == 0)
            return string.Empty;

        // Ordinal key order keeps the canonical string independent of dictionary insertion order
        // and culture, e.g. "bios_serial=X;machine_guid=Y".
        var parts = normalizedValuesByKey.Keys
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

        var sb = new List<string>(parts.Count);
        foreach (var k in parts)
            sb.Add($"{k}={normalizedValuesByKey[k]}");

        return string.Join(";", sb);
    }

    /// <summary>
    /// SHA-256 en UTF-8 del mensaje <paramref name="canonicalString"/> (no requiere secreto en base64) y formato <c>fp-v1.</c> + Base64URL sin relleno.
    /// </summary>
    public static string ComputeFingerprintV1(string canonicalString)
    {
        // Changing the prefix, encoding, separator or key names changes every fingerprint already
        // stored by the server.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonicalString ?? string.Empty));
        return FingerprintPrefix + ToBase64Url(hash);
    }

    /// <summary>
    /// Same digest as ComputeFingerprintV1, returned as raw 32 bytes without prefix or Base64URL.
    /// </summary>
    public static byte[] ComputeFingerprintHashBytesV1(string canonicalString) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(canonicalString ?? string.Empty));

    /// <summary>Hex uppercase de los primeros 4 bytes del SHA-256 del valor normalizado (soporte, no en huella).</summary>
    public static string ComputeSupportHashPrefix(string normalizedValue)
    {
        if (string.IsNullOrEmpty(normalizedValue))
            return string.Empty;

        // Only 4 of 32 bytes are shown, e.g. "1A2B3C4D", enough to compare values across machines
        // in support output.
        var full = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedValue));
        return Convert.ToHexString(full.AsSpan(0, 4));
    }

    internal static bool IsPlaceholderOrEmptyValue(string upperTrimmed)
    {
        if (upperTrimmed.Length == 0)
            return true;

        // Catches zero GUIDs written with or without dashes or braces, e.g.
        // "{00000000-0000-0000-0000-000000000000}".
        if (IsAllZeroGuidForm(upperTrimmed))
            return true;

        foreach (var p in PlaceholderTokens)
        {
            if (string.Equals(upperTrimmed, p, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static bool IsAllZeroGuidForm(string upperTrimmed)
    {
        var noDash = upperTrimmed.Replace("-", "", StringComparison.Ordinal).Replace("{", "", StringComparison.Ordinal).Replace("}", "", StringComparison.Ordinal);
        if (noDash.Length == 32 && noDash.All(c => c == '0'))
            return true;

        return string.Equals(upperTrimmed, "00000000-0000-0000-0000-000000000000", StringComparison.Ordinal);
    }

    private static string ToBase64Url(byte[] hash)
    {
        var s = Convert.ToBase64String(hash);
        // A 32-byte hash gives 44 Base64 chars with one '=' pad, so the token is 43 URL-safe chars
        // after the prefix.
        return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
