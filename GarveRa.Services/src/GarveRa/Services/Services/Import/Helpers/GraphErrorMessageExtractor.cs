using System.Text.Json;

namespace GarveRa.Services.Services.Import.Helpers;

/// <summary>
/// Extracts a human-readable error message from Microsoft Graph error responses.
/// </summary>
internal static class GraphErrorMessageExtractor
{
    /// <summary>
    /// Extracts the message from a Graph error response body.
    /// Returns the message or the raw body as fallback.
    /// </summary>
    public static string Extract(System.Text.Json.JsonElement body, int statusCode)
    {
        // Graph error response: { "error": { "code": "...", "message": "..." } }
        if (body.ValueKind == JsonValueKind.Object &&
            body.TryGetProperty("error", out var errorElement) &&
            errorElement.ValueKind == JsonValueKind.Object &&
            errorElement.TryGetProperty("message", out var messageElement) &&
            messageElement.ValueKind == JsonValueKind.String)
        {
            var message = messageElement.GetString();
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
        }

        // Fallback: raw JSON body or HTTP status
        return body.ValueKind != JsonValueKind.Undefined ? body.GetRawText() : $"HTTP {statusCode}";
    }

    /// <summary>
    /// Extracts the error message from a raw JSON string.
    /// Useful for non-throwing methods that receive raw JSON responses.
    /// </summary>
    public static string ExtractFromRaw(string rawBody, int statusCode)
    {
        if (string.IsNullOrWhiteSpace(rawBody))
        {
            return $"HTTP {statusCode}";
        }

        try
        {
            using var document = JsonDocument.Parse(rawBody);
            return Extract(document.RootElement, statusCode);
        }
        catch (JsonException)
        {
            // A body that is not JSON, such as an HTML error page, is returned as is.
            return rawBody;
        }
    }
}
