/*
 * Decides whether a 422 analytics delivery failure came from missing authentication, by a known
 * error code or an authentication message on an event field.
 */
using System.Linq;
using RallaLio.Application.Common;

namespace RallaLio.Application.Analytics;

/// <summary>
/// Bounded classifiers for analytics delivery responses.
/// </summary>
public static class AnalyticsDeliveryErrors
{
    /// <summary>
    /// Only status 422 qualifies; messages match by case-insensitive substring, and a null Error
    /// gives false.
    /// </summary>
    public static bool IsAuthenticationValidationFailure(ApiException exception) =>
        exception.StatusCode == 422 &&
        (exception.Error?.Code is "unauthenticated" or "authentication_required" ||
         exception.Error?.Errors.Any(field => IsEventField(field.Key) &&
            field.Value.Any(message =>
                message.Contains("authenticat", System.StringComparison.OrdinalIgnoreCase) ||
                message.Contains("authorization required", System.StringComparison.OrdinalIgnoreCase) ||
                message.Contains("авторизац", System.StringComparison.OrdinalIgnoreCase))) == true);

    internal static bool IsEventField(string key)
    {
        // Accepts "event" or "events.N.event" with N a non-negative integer: "events.0.event"
        // passes, "events.-1.event" fails.
        var parts = key.Split('.');
        return key == "event" ||
            (parts.Length == 3 && parts[0] == "events" &&
             int.TryParse(parts[1], out var index) && index >= 0 && parts[2] == "event");
    }
}
