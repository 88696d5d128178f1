using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLio.Application.SystemDesign;

/// <summary>
/// A request parameter on an <see cref="DesignEndpoint"/>. Equivalent to an
/// OpenAPI parameter.
/// </summary>
public sealed record DesignRequestField
{
    /// <summary>
    /// Default location for a field built in code. "in" is [JsonRequired], so a JSON field without
    /// it fails to deserialize rather than falling back to body. The string is written to JSON
    /// verbatim, so changing it changes what every newly created field stores.
    /// </summary>
    private const string DefaultLocation = "body";

    /// <summary>
    /// Parameter name within its location (e.g. "orderId").
    /// </summary>
    [JsonPropertyName("name")]
    [JsonRequired]
    public string Name { get; init; } = "";

    /// <summary>
    /// Location of the parameter. Stored as a free string so doc authors
    /// can use locations the frontend does not list; the frontend may
    /// restrict to a defined set.
    /// </summary>
    [JsonPropertyName("in")]
    [JsonRequired]
    public string In { get; init; } = DefaultLocation;

    /// <summary>
    /// Free-text data type, e.g. "string", "int64", "string[]",
    /// "OrderId". Not codegen-bound.
    /// </summary>
    [JsonPropertyName("data_type")]
    [JsonRequired]
    public string DataType { get; init; } = "";

    /// <summary>
    /// True if the parameter is required by the caller.
    /// </summary>
    [JsonPropertyName("required")]
    [JsonRequired]
    public bool Required { get; init; } = false;

    /// <summary>
    /// Field-level prose.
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
