/*
 * Validates one JSON analytics envelope and rebuilds it through AnalyticsEventFactory.Restore,
 * returning null instead of throwing on any rejection. Top-level names are checked against a fixed
 * set first. Each property value is then converted to a typed CLR value. Required fields are read
 * with GetProperty and optional ones with TryGetProperty. Performance events get one more check
 * after Restore.
 */
using System.Linq;
using System.Text.Json;
using RallaLio.Application.Analytics;

namespace RallaLio.Infrastructure.Analytics;

/// <summary>
/// Converts analytics envelopes in the exact API wire shape. Reads are strict:
/// an unknown envelope field or non-scalar property rejects the whole replay.
/// Numbers are read as integers; a number that does not fit a 64-bit integer
/// rejects the replay.
/// </summary>
internal static class AnalyticsEventJson
{
    /// <summary>
    /// Names are compared ordinally, so "Event" or "EVENT" counts as an unknown field.
    /// </summary>
    private static readonly HashSet<string> PayloadFields = new(StringComparer.Ordinal)
    {
        "client_event_id",
        "event",
        "occurred_at",
        "properties",
        "interview_session_id",
        "chat_id",
        "event_schema_version",
        "operation_id",
        "request_id",
        "previous_operation_id",
        "input_origin"
    };

    internal static AnalyticsEvent? Read(JsonElement element)
    {
        try
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var fields = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in element.EnumerateObject())
            {
                // Rejects any name outside the set, and any name repeated in the object, such as
                // two "event" keys.
                if (!PayloadFields.Contains(field.Name) || !fields.Add(field.Name))
                {
                    return null;
                }
            }

            var properties = new Dictionary<string, object?>(StringComparer.Ordinal);
            // If "properties" is missing or not an object, GetProperty or EnumerateObject throws,
            // and the catch below turns that into null.
            foreach (var field in element.GetProperty("properties").EnumerateObject())
            {
                // Only a string, a boolean, an integer or an all-string array maps to a value;
                // anything else maps to null. An empty array passes All and becomes an empty
                // string[], but 1.5 fails TryGetInt64.
                object? value = field.Value.ValueKind switch
                {
                    JsonValueKind.String => field.Value.GetString(),
                    JsonValueKind.Array when field.Value.EnumerateArray()
                        .All(value => value.ValueKind == JsonValueKind.String)
                        => field.Value.EnumerateArray().Select(value => value.GetString()).ToArray(),
                    JsonValueKind.Number when field.Value.TryGetInt64(out var integer) => integer,
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                };
                // A null here means an unsupported value, so the whole event is rejected, not just
                // the property.
                if (value is null || !properties.TryAdd(field.Name, value))
                {
                    return null;
                }
            }

            // An explicit JSON null on an optional string field reads as null, but on a Guid or
            // version field it throws and is caught.
            var analyticsEvent = AnalyticsEventFactory.Restore(
                element.GetProperty("client_event_id").GetGuid(),
                element.GetProperty("event").GetString()!,
                element.GetProperty("occurred_at").GetDateTimeOffset(),
                properties,
                element.TryGetProperty("interview_session_id", out var session)
                    ? session.GetString()
                    : null,
                element.TryGetProperty("chat_id", out var chat)
                    ? chat.GetString()
                    : null,
                element.TryGetProperty("event_schema_version", out var version)
                    ? version.GetInt32()
                    : null,
                element.TryGetProperty("operation_id", out var operation)
                    ? operation.GetGuid()
                    : null,
                element.TryGetProperty("request_id", out var request)
                    ? request.GetGuid()
                    : null,
                element.TryGetProperty("previous_operation_id", out var previous)
                    ? previous.GetGuid()
                    : null,
                element.TryGetProperty("input_origin", out var origin)
                    ? origin.GetString()
                    : null);

            // A performance event rejects explicit null envelope fields.
            return analyticsEvent is not null
                && analyticsEvent.IsPerformance
                && element.EnumerateObject().Any(field => field.Value.ValueKind == JsonValueKind.Null)
                ? null
                : analyticsEvent;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or FormatException
                or KeyNotFoundException
                or ArgumentException)
        {
            // Only these exception types become null; any other exception still reaches the
            // caller.
            return null;
        }
    }
}
