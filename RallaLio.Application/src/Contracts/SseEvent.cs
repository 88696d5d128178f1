namespace RallaLio.Application.Contracts;

/// <summary>
/// One server-sent event: its name (null when the block had no event line), the joined data lines
/// and the last event id seen.
/// </summary>
public sealed record SseEvent(string? Event, string Data, string? Id);
