namespace GarveRa.Core.Utilities;

/// <summary>
/// RFC 4648 Section 5 (URL- and filename-safe) Base64 with no padding.
/// </summary>
public static class Base64Url
{
    /// <summary>
    /// Standard Base64 with <c>-</c>/<c>_</c> substitutions (RFC 4648 Section 5) and all trailing
    /// <c>=</c> padding removed. Output is safe to embed raw in links and query strings.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> data)
    {
        // Padding is trimmed first; the replacements then map '+' and '/' so no '+', '/' or '='
        // remains in the output.
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
