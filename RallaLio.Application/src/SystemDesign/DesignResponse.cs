using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLio.Application.SystemDesign;

/// <summary>
/// A documented response on a <see cref="DesignEndpoint"/>. status uses the
/// HTTP-standard int (matches OpenAPI responses).
/// </summary>
public sealed record DesignResponse
{
    /// <summary>
    /// HTTP status code. <b>Strict int</b> (no <c>"200"</c> from old
    /// payloads); range 100–599 checked by the validator.
    /// </summary>
    [JsonPropertyName("status")]
    [JsonRequired]
    [JsonNumberHandling(JsonNumberHandling.Strict)]
    public int Status { get; init; } = 200;

    /// <summary>
    /// What this response represents, e.g. "Order found".
    /// </summary>
    [JsonPropertyName("description")]
    [JsonRequired]
    public string Description { get; init; } = "";

    /// <summary>
    /// Response body fields. Never null.
    /// </summary>
    [JsonPropertyName("fields")]
    [JsonRequired]
    public IReadOnlyList<DesignResponseField> Fields { get; init; } = [];

    /// <summary>
    /// Forward-compat pass-through bucket.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; init; }
}
