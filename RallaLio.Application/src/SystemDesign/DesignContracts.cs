/*
 * Defines the JSON shapes for system design data, each property mapped to a snake_case name
 * through System.Text.Json attributes. DesignDocument wraps one DesignContent and one DesignLayout
 * and carries a separate revision number for each. DesignAccess reports whether generation is
 * allowed, along with free request counters. Properties marked required make deserialization throw
 * when the JSON lacks them.
 */
namespace RallaLio.Application.SystemDesign;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Only CanGenerate is required, so a payload without can_generate fails to deserialize. The other
/// fields fall back to null, false or 0.
/// </summary>
public sealed record DesignAccess
{
    [JsonPropertyName("can_generate")]
    public required bool CanGenerate { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("has_active_subscription")]
    public bool HasActiveSubscription { get; init; }

    [JsonPropertyName("free_requests_limit")]
    public int FreeRequestsLimit { get; init; }

    [JsonPropertyName("free_requests_used")]
    public int FreeRequestsUsed { get; init; }

    [JsonPropertyName("free_requests_reserved")]
    public int FreeRequestsReserved { get; init; }

    [JsonPropertyName("free_requests_remaining")]
    public int FreeRequestsRemaining { get; init; }
}

public sealed record DesignLayout
{
    /// <summary>
    /// An omitted nodes property leaves this as an empty list rather than null.
    /// </summary>
    [JsonPropertyName("nodes")]
    public IReadOnlyList<DesignPosition> Nodes { get; init; } = [];
}

public sealed record DesignContent
{
    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("requirements")]
    public string Requirements { get; init; } = "";

    [JsonPropertyName("constraints")]
    public IReadOnlyList<string> Constraints { get; init; } = [];

    [JsonPropertyName("decisions")]
    public IReadOnlyList<DesignDecision> Decisions { get; init; } = [];

    [JsonPropertyName("nodes")]
    public IReadOnlyList<DesignNode> Nodes { get; init; } = [];

    [JsonPropertyName("edges")]
    public IReadOnlyList<DesignEdge> Edges { get; init; } = [];

    /// <summary>
    /// These four optional collections have no default, so null and empty stay distinct. Null is
    /// left out when writing, while an empty list is written as [].
    /// </summary>
    [JsonPropertyName("tables")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DesignTable>? Tables { get; init; }

    [JsonPropertyName("table_relations")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DesignTableRelation>? TableRelations { get; init; }

    [JsonPropertyName("endpoints")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DesignEndpoint>? Endpoints { get; init; }

    [JsonPropertyName("load_estimates")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DesignLoadEstimate>? LoadEstimates { get; init; }

    /// <summary>
    /// Collects every JSON property not mapped above and writes it back on serialization, so
    /// unknown content fields survive a read and write cycle.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record DesignDocument
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("interview_session_id")]
    public required string InterviewSessionId { get; init; }

    [JsonPropertyName("chat_id")]
    public string? ChatId { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("schema_version")]
    public required int SchemaVersion { get; init; }

    [JsonPropertyName("content_revision")]
    public required long ContentRevision { get; init; }

    [JsonPropertyName("layout_revision")]
    public required long LayoutRevision { get; init; }

    [JsonPropertyName("content")]
    public required DesignContent Content { get; init; }

    [JsonPropertyName("layout")]
    public required DesignLayout Layout { get; init; }

    [JsonPropertyName("active_generation_id")]
    public string? ActiveGenerationId { get; init; }

    /// <summary>
    /// The timestamps are not required, so missing values become default(DateTimeOffset) instead of
    /// causing an error.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }
}
