using System;

namespace GarveRa.Services.Services.Licensing;

internal static class Base64UrlEncoding
{
    /// <summary>
    /// Restores stripped padding and the URL-safe alphabet; a length of 1 mod 4 stays invalid and
    /// Convert throws FormatException.
    /// </summary>
    public static byte[] DecodeToBytes(ReadOnlySpan<char> base64Url)
    {
        var base64 = new string(base64Url);
        switch (base64.Length % 4)
        {
            case 2:
                base64 += "==";
                break;
            case 3:
                base64 += "=";
                break;
        }

        base64 = base64.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal);
        return Convert.FromBase64String(base64);
    }
}
