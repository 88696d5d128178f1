using System.Text.Json.Serialization;

namespace RallaLio.Infrastructure.Analytics;

/// <summary>
/// The body of an analytics delivery: {"events": […]}.
/// </summary>
internal sealed record EventBatch<T>([property: JsonPropertyName("events")] T Events);
