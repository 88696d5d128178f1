using System.Text.Json.Serialization;

namespace RallaLio.Application.Analytics;

/// <summary>
/// One analytics envelope in its wire shape. Optional fields are left out rather than written as
/// null; IsPerformance follows from the event name and is never written. Built only through
/// AnalyticsEventFactory, which validates it.
/// </summary>
public sealed class AnalyticsEvent
{
    internal AnalyticsEvent()
    {
    }

    [JsonPropertyName("client_event_id")]
    public Guid ClientEventId { get; init; }

    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("occurred_at")]
    public DateTimeOffset OccurredAt { get; init; }

    /// <summary>
    /// Values are string, string[], long or bool.
    /// </summary>
    [JsonPropertyName("properties")]
    public IReadOnlyDictionary<string, object> Properties { get; init; } = new Dictionary<string, object>();

    [JsonPropertyName("interview_session_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InterviewSessionId { get; init; }

    [JsonPropertyName("chat_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ChatId { get; init; }

    [JsonPropertyName("event_schema_version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EventSchemaVersion { get; init; }

    [JsonPropertyName("operation_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? OperationId { get; init; }

    [JsonPropertyName("request_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? RequestId { get; init; }

    [JsonPropertyName("previous_operation_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? PreviousOperationId { get; init; }

    [JsonPropertyName("input_origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InputOrigin { get; init; }

    [JsonIgnore]
    public bool IsPerformance { get; init; }
}
