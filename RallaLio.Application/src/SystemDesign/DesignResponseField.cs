using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLio.Application.SystemDesign;

/// <summary>
/// A response field on a <see cref="DesignResponse"/>. Same shape as
/// <see cref="DesignRequestField"/> minus location / required.
/// </summary>
public sealed record DesignResponseField
{
    /// <summary>
    /// Response field name.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonRequired]
    public string Name { get; init; } = "";

    /// <summary>
    /// Free-text data type (e.g. "OrderId", "Customer").
    /// </summary>
    [JsonPropertyName("data_type")]
    [JsonRequired]
    public string DataType { get; init; } = "";

    /// <summary>
    /// Response-field prose.
    /// </summary>
    [JsonPropertyName("description")]
    [JsonRequired]
    public string Description { get; init; } = "";

    /// <summary>
    /// Forward-compat pass-through bucket.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; init; }
}
