using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLio.Application.SystemDesign;

/// <summary>
/// An API endpoint attached to a Service node. Endpoints are data on the
/// node, not nodes of their own.
/// Request fields and responses are declared in the same panel rather than
/// being their own node type.
/// </summary>
public sealed record DesignEndpoint
{
    /// <summary>
    /// Default for Method when an endpoint is built in code. It never fills a gap in JSON: Method
    /// is [JsonRequired], so a document without "method" makes deserialization throw a
    /// JsonException instead of loading as GET. Keep this value among the methods the validator
    /// accepts. Otherwise every freshly created endpoint would be flagged on its first validation.
    /// Keep it upper-case, matching how the Method comment spells the accepted methods, since the
    /// string is stored and serialized exactly as written.
    /// </summary>
    private const string DefaultMethod = "GET";

    /// <summary>
    /// Stable endpoint id. Frontend-generated, never reused after delete
    /// within a document.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonRequired]
    public string Id { get; init; } = "";

    /// <summary>
    /// Parent Service node id. MUST point at a node of type
    /// <c>service</c>.
    /// </summary>
    [JsonPropertyName("service_node_id")]
    [JsonRequired]
    public string ServiceNodeId { get; init; }

    /// <summary>
    /// HTTP method: GET and POST only. The validator rejects
    /// other values so a doc written with another method still
    /// loads but is flagged.
    /// </summary>
    [JsonPropertyName("method")]
    [JsonRequired]
    public string Method { get; init; } = DefaultMethod;

    /// <summary>
    /// Path beginning with `/`. MUST round-trip to itself; the frontend may
    /// normalize duplicate slashes and enforce the leading slash, but the
    /// validator treats an empty string or a missing leading slash as an
    /// error.
    /// </summary>
    [JsonPropertyName("path")]
    [JsonRequired]
    public string Path { get; init; } = "/";

    /// <summary>
    /// Short imperative summary, e.g. "Get order status".
    /// </summary>
    [JsonPropertyName("summary")]
    [JsonRequired]
    public string Summary { get; init; } = "";

    /// <summary>
    /// Longer prose.
    /// </summary>
    [JsonPropertyName("description")]
    [JsonRequired]
    public string Description { get; init; } = "";

    /// <summary>
    /// Free-text auth scheme, e.g. "Bearer", "API key", "none". This
    /// schema defines no fixed set of schemes.
    /// </summary>
    [JsonPropertyName("auth")]
    [JsonRequired]
    public string Auth { get; init; } = "";

    /// <summary>
    /// Request body / query / path fields. Never null.
    /// </summary>
    [JsonPropertyName("request_fields")]
    [JsonRequired]
    public IReadOnlyList<DesignRequestField> RequestFields { get; init; } = [];

    /// <summary>
    /// Named responses. Never null.
    /// </summary>
    [JsonPropertyName("responses")]
    [JsonRequired]
    public IReadOnlyList<DesignResponse> Responses { get; init; } = [];

    /// <summary>
    /// Tables touched by this endpoint, in display order. MUST NOT
    /// duplicate a table id within the list.
    /// </summary>
    [JsonPropertyName("table_ids")]
    [JsonRequired]
    public IReadOnlyList<string> TableIds { get; init; } = [];

    /// <summary>
    /// When true the endpoint is read-only in the editor. Use case: the
    /// brief declares the endpoint as fixed.
    /// </summary>
    [JsonPropertyName("locked")]
    [JsonRequired]
    public bool Locked { get; init; } = false;

    /// <summary>
    /// Forward-compat pass-through bucket. Unknown JSON properties survive
    /// a parse + re-serialise round-trip via this bucket so older clients
    /// do not silently drop fields written by newer frontend versions.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; init; }
}
