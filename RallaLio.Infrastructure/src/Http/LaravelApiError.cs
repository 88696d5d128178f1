/*
 * Turns a backend error body into an ApiError, using a fixed code and message when those fields
 * are missing or not strings. It accepts either a flat object or one nested under an error key.
 * Per-field messages are collected into a dictionary with ordinal keys.
 */
using System.Text.Json;
using RallaLio.Application.Common;

namespace RallaLio.Infrastructure.Http;

public static class LaravelApiError
{
    public static ApiError Parse(string json)
    {
        // Invalid JSON makes JsonDocument.Parse throw rather than returning Unknown().
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return Unknown();
        }

        // An object under error replaces the root, so {"error":{"code":"x"}} reads code x. A
        // non-object error value is ignored.
        if (root.TryGetProperty("error", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
        {
            root = wrapped;
        }

        var code = root.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String
            ? codeValue.GetString() ?? "unknown_error"
            : "unknown_error";
        var message = root.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String
            ? messageValue.GetString() ?? "Backend request failed."
            : "Backend request failed.";
        var details = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // details is tried first, and errors is read only when details is absent. Either one is
        // used only if it is an object.
        if ((root.TryGetProperty("details", out var detailsValue) || root.TryGetProperty("errors", out detailsValue)) && detailsValue.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in detailsValue.EnumerateObject())
            {
                // An array becomes one string per item. Any other value becomes a one-item array,
                // so {"name":"bad"} gives ["bad"].
                details[property.Name] = property.Value.ValueKind == JsonValueKind.Array
                    ? property.Value.EnumerateArray().Select(ReadDetailValue).ToArray()
                    : [property.Value.ToString()];
            }
        }

        return new ApiError(code, message, details);
    }

    private static string ReadDetailValue(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : value.ToString();
    }

    private static ApiError Unknown()
    {
        return new ApiError("unknown_error", "Backend request failed.", new Dictionary<string, string[]>(StringComparer.Ordinal));
    }
}
