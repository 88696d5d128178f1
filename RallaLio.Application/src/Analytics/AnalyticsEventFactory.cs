/*
 * Builds every analytics event through one validating constructor, TryCreate, so an event object
 * that exists has already passed the name, property, id and schema rules. Public builders go
 * through Create, which fills a fresh id and the current UTC time, cleans session and chat ids
 * through SafeId, marks any operation-linked event as schema 2, and throws ArgumentException when
 * TryCreate rejects the result. Restore and NetworkProbeMeasured call TryCreate directly: Restore
 * returns null instead of throwing, and the probe builder sets schema 2 without an operation.
 * Whether an event counts as performance is taken from its name, not from the caller.
 */
using RallaLio.Application.Contracts;

namespace RallaLio.Application.Analytics;

/// <summary>
/// Builds and validates analytics events. Events carrying an operation are activation v2 events
/// (schema 2); performance events are recognised by name. Restore rebuilds a stored event and
/// returns null when it would not be valid today.
/// </summary>
public static class AnalyticsEventFactory
{
    /// <summary>
    /// Caps both the number of properties in one event and the number of items in one string-array
    /// value; a 33rd property makes TryCreate return null.
    /// </summary>
    private const int MaximumProperties = 32;
    /// <summary>
    /// Applies to each item of a string[] value; a single string value is measured against
    /// MaximumTextLength instead.
    /// </summary>
    private const int MaximumStringLength = 256;
    // Probe tokens may be up to 16,384 characters.
    private const int MaximumTextLength = 16_384;
    /// <summary>
    /// Limit for session and chat ids checked by SafeId; a 129-character id is silently dropped by
    /// Create but makes TryCreate reject the event.
    /// </summary>
    private const int MaximumIdLength = 128;

    /// <summary>
    /// Names that mark an event as performance: TryCreate sets IsPerformance from this set and
    /// demands outcome and elapsed_ms for these events. Ordinal comparison means the case must
    /// match exactly.
    /// </summary>
    private static readonly HashSet<string> PerformanceEvents = new(StringComparer.Ordinal)
    {
        "network_probe_measured",
        "ai_response_timing",
        "voice_response_timing"
    };

    public static AnalyticsEvent? Restore(Guid clientEventId, string eventName, DateTimeOffset occurredAt,
        Dictionary<string, object?> properties, string? interviewSessionId, string? chatId, int? eventSchemaVersion,
        Guid? operationId, Guid? requestId, Guid? previousOperationId, string? inputOrigin)
    {
        // A null value cannot be an event property, so the whole stored event is discarded;
        // otherwise the values are copied into a new ordinal dictionary and checked like a new
        // event, so a stored event that breaks today's rules also comes back as null.
        if (properties.Values.Any(value => value is null)) return null;
        return TryCreate(clientEventId, eventName, occurredAt,
            properties.ToDictionary(item => item.Key, item => item.Value!, StringComparer.Ordinal),
            interviewSessionId, chatId, eventSchemaVersion, operationId, requestId, previousOperationId, inputOrigin);
    }

    /// <summary>
    /// Returns the id unchanged when it is 1 to 128 ASCII letters, digits, '-' or '_'; otherwise
    /// null.
    /// </summary>
    public static string? SafeId(string? value) =>
        value is { Length: > 0 and <= MaximumIdLength } &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
            ? value
            : null;

    /// <summary>
    /// Carries no properties, no schema version and no operation, so AnalyticsService.Track accepts
    /// it even while activation v2 is off.
    /// </summary>
    public static AnalyticsEvent Simple(string name, string? sessionId = null, string? chatId = null) =>
        Create(name, [], sessionId, chatId);

    public static AnalyticsEvent Error(string name, string errorCode, string stage, string? sessionId = null,
        string? chatId = null, RequestOperationContext? operation = null) =>
        Create(name, new() { ["error_code"] = errorCode, ["stage"] = stage }, sessionId, chatId, operation);

    public static AnalyticsEvent Paywall(string reason) =>
        Create("paywall_shown", new() { ["reason"] = reason });

    public static AnalyticsEvent SessionCreationOpened(RequestOperationContext operation) =>
        Create("session_creation_opened", [], operation: operation);

    public static AnalyticsEvent SessionCreationSubmitted(RequestOperationContext operation) =>
        Create("session_creation_submitted", [], operation: operation);

    public static AnalyticsEvent SessionCreationCancelled(RequestOperationContext operation, bool back) =>
        Create("session_creation_cancelled", new() { ["method"] = back ? "back" : "cancel" }, operation: operation);

    /// <summary>
    /// Duplicate field names are removed first; the resulting array must still hold at most 32
    /// names of at most 256 characters each, or Create throws.
    /// </summary>
    public static AnalyticsEvent ValidationFailed(IEnumerable<string> fields, RequestOperationContext? operation) =>
        Create("validation_failed", new() { ["fields"] = fields.Distinct(StringComparer.Ordinal).ToArray() },
            operation: operation);

    /// <summary>
    /// The operation id doubles as the request id; without an input mode the input_mode property
    /// reads "text".
    /// </summary>
    public static AnalyticsEvent AiRequestSent(RequestOperationContext operation, string? sessionId, string? chatId) =>
        Create("ai_request_sent", new() { ["input_mode"] = operation.InputMode ?? "text" }, sessionId, chatId,
            operation, operation.OperationId);

    /// <summary>
    /// Rebuilds an operation context from the answer metadata, so the presented event carries the
    /// same operation, origin and previous operation as the completed answer.
    /// </summary>
    public static AnalyticsEvent AiAnswerPresented(CompletedAnswerMetadata answer) =>
        Create("ai_answer_presented", new() { ["assistant_message_id"] = answer.AssistantMessageId },
            answer.InterviewSessionId, answer.ChatId,
            new RequestOperationContext(answer.OperationId, answer.InputOrigin, answer.PreviousOperationId));

    public static AnalyticsEvent VoiceStarted(RequestOperationContext operation, string? sessionId, string? chatId) =>
        Create("voice_started", [], sessionId, chatId, operation);

    public static AnalyticsEvent VoiceCompleted(RequestOperationContext operation, string? sessionId, string? chatId) =>
        Create("voice_completed", [], sessionId, chatId, operation, operation.OperationId);

    public static AnalyticsEvent VoiceFailed(RequestOperationContext operation, string errorCode, string reasonCode,
        string outcome, string? sessionId, string? chatId) =>
        Create("voice_failed", new() { ["error_code"] = errorCode, ["reason_code"] = reasonCode, ["outcome"] = outcome },
            sessionId, chatId, operation);

    /// <summary>
    /// The probe id becomes the client event id, so the server can pair the event with its probe
    /// token.
    /// </summary>
    public static AnalyticsEvent NetworkProbeMeasured(Guid probeId, DateTimeOffset occurredAt, string outcome,
        long elapsedMs, string networkType, string? probeToken)
    {
        // elapsedMs is boxed as long, the only numeric type IsValue accepts.
        var properties = new Dictionary<string, object>
        {
            ["outcome"] = outcome,
            ["elapsed_ms"] = elapsedMs,
            ["network_type"] = networkType
        };
        if (probeToken is not null) properties["probe_token"] = probeToken;
        // Schema 2 is set without an operation id; an empty probeId, a negative elapsedMs or a
        // token over 16,384 characters makes TryCreate return null and this throws.
        return TryCreate(probeId, "network_probe_measured", occurredAt, properties, null, null, 2, null, null, null, null)
            ?? throw new ArgumentException("Invalid network probe measurement.");
    }

    public static AnalyticsEvent AiResponseTiming(RequestOperationContext operation, Guid attemptId,
        DateTimeOffset occurredAt, string outcome, bool replayed, string inputKind, long elapsedMs, long? prepareMs,
        long? firstTextReceivedMs, long? firstTextRenderedMs, long? requestFinishedMs, long? uiFinishedMs,
        string? errorCode, string? sessionId, string? chatId)
    {
        var properties = new Dictionary<string, object>
        {
            ["outcome"] = outcome,
            ["replayed"] = replayed,
            ["input_kind"] = inputKind,
            ["elapsed_ms"] = elapsedMs
        };
        AddOptional(properties, "prepare_ms", prepareMs);
        AddOptional(properties, "first_text_received_ms", firstTextReceivedMs);
        AddOptional(properties, "first_text_rendered_ms", firstTextRenderedMs);
        AddOptional(properties, "request_finished_ms", requestFinishedMs);
        AddOptional(properties, "ui_finished_ms", uiFinishedMs);
        if (errorCode is not null) properties["error_code"] = errorCode;
        // The attempt id becomes the client event id and the operation id the request id;
        // occurredAt is the caller's time, not the time of building.
        return Create("ai_response_timing", properties, sessionId, chatId, operation, operation.OperationId,
            attemptId, occurredAt);
    }

    public static AnalyticsEvent VoiceResponseTiming(RequestOperationContext operation, Guid attemptId,
        DateTimeOffset occurredAt, string outcome, long elapsedMs, long? recordingMs, long? requestFinishedMs,
        long? firstTextRenderedMs, long? stopToTextMs, string? errorCode, string? sessionId, string? chatId)
    {
        var properties = new Dictionary<string, object> { ["outcome"] = outcome, ["elapsed_ms"] = elapsedMs };
        AddOptional(properties, "recording_ms", recordingMs);
        AddOptional(properties, "request_finished_ms", requestFinishedMs);
        AddOptional(properties, "first_text_rendered_ms", firstTextRenderedMs);
        AddOptional(properties, "stop_to_text_ms", stopToTextMs);
        if (errorCode is not null) properties["error_code"] = errorCode;
        return Create("voice_response_timing", properties, sessionId, chatId, operation, operation.OperationId,
            attemptId, occurredAt);
    }

    /// <summary>
    /// Absent timings are left out rather than written; present ones stay long so IsValue accepts
    /// them.
    /// </summary>
    private static void AddOptional(Dictionary<string, object> properties, string name, long? value)
    {
        if (value is long number) properties[name] = number;
    }

    /// <summary>
    /// An operation makes the event schema 2 and carries its ids and origin; ids that are not safe
    /// are dropped rather than sent.
    /// </summary>
    private static AnalyticsEvent Create(string name, Dictionary<string, object> properties,
        string? sessionId = null, string? chatId = null, RequestOperationContext? operation = null,
        Guid? requestId = null, Guid? clientEventId = null, DateTimeOffset? occurredAt = null) =>
        TryCreate(clientEventId ?? Guid.NewGuid(), name, occurredAt ?? DateTimeOffset.UtcNow, properties,
            SafeId(sessionId), SafeId(chatId), operation is null ? null : 2, operation?.OperationId, requestId,
            operation?.PreviousOperationId, operation is null ? null : OriginName(operation.InputOrigin))
        ?? throw new ArgumentException($"Invalid analytics event '{name}'.", nameof(name));

    /// <summary>
    /// An InputOrigin value outside the three named ones yields null, so the event is built without
    /// input_origin instead of failing.
    /// </summary>
    private static string? OriginName(InputOrigin origin) => origin switch
    {
        InputOrigin.User => "user",
        InputOrigin.Demo => "demo",
        InputOrigin.Automatic => "automatic",
        _ => null
    };

    private static AnalyticsEvent? TryCreate(Guid clientEventId, string eventName, DateTimeOffset occurredAt,
        Dictionary<string, object> properties, string? sessionId, string? chatId, int? schemaVersion,
        Guid? operationId, Guid? requestId, Guid? previousOperationId, string? inputOrigin)
    {
        // Any broken rule rejects the whole event with null rather than trimming it. Session and
        // chat ids coming from Create are already cleaned, so those SafeId checks only reject
        // Restore input. Example: a boxed int property value such as 5 fails IsValue, while 5L
        // passes.
        if (clientEventId == Guid.Empty || !IsName(eventName) || properties.Count > MaximumProperties ||
            properties.Any(item => !IsName(item.Key) || !IsValue(item.Value)) ||
            (sessionId is not null && SafeId(sessionId) is null) || (chatId is not null && SafeId(chatId) is null) ||
            schemaVersion is not (null or 1 or 2) ||
            operationId == Guid.Empty || requestId == Guid.Empty || previousOperationId == Guid.Empty ||
            inputOrigin is not (null or "user" or "demo" or "automatic"))
            return null;
        var performance = PerformanceEvents.Contains(eventName);
        // Performance events need an outcome and a whole-millisecond elapsed time; queue retention
        // reads elapsed_ms of completed probes.
        if (performance && (properties.GetValueOrDefault("outcome") is not string ||
            properties.GetValueOrDefault("elapsed_ms") is not long elapsed || elapsed < 0))
            return null;
        return new AnalyticsEvent
        {
            ClientEventId = clientEventId,
            Event = eventName,
            OccurredAt = occurredAt,
            Properties = properties,
            InterviewSessionId = sessionId,
            ChatId = chatId,
            EventSchemaVersion = schemaVersion,
            OperationId = operationId,
            RequestId = requestId,
            PreviousOperationId = previousOperationId,
            InputOrigin = inputOrigin,
            IsPerformance = performance
        };
    }

    /// <summary>
    /// Example: "ai_request_sent" passes; "2fa", "Chat_opened" and "" fail, since the first
    /// character must be a lowercase ASCII letter and the rest lowercase letters, digits or
    /// underscores, up to 64 characters in all.
    /// </summary>
    private static bool IsName(string? value) =>
        value is { Length: > 0 and <= 64 } && char.IsAsciiLetterLower(value[0]) &&
        value.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '_');

    /// <summary>
    /// Any other type, including int, double and null, is refused, so numbers must be boxed as
    /// long.
    /// </summary>
    private static bool IsValue(object? value) => value switch
    {
        string text => text.Length <= MaximumTextLength,
        string[] items => items.Length <= MaximumProperties && items.All(item => item.Length <= MaximumStringLength),
        long or bool => true,
        _ => false
    };
}
