/*
 * Request, response and local-storage records for the design service: the capabilities and limits
 * the server grants, generation jobs with their input, progress and result, content revisions, and
 * the bodies of create, save, generate and restore calls. Reads default missing lists to empty and
 * most strings to empty or fixed values, so callers rarely meet null collections, while required
 * members make a read fail outright. DesignPendingOperation and DesignDraft carry no JSON names
 * and serve as the client's own journal for repeating unconfirmed requests.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLio.Application.SystemDesign;

/// <summary>
/// What the server supports for this account: node and edge types, limits, detail sections and
/// generation access.
/// </summary>
public sealed record DesignCapabilities
{
    /// <summary>
    /// Being required, a missing schema_version fails deserialization; Limits and Access behave the
    /// same way.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public required int SchemaVersion { get; init; }

    [JsonPropertyName("node_types")]
    public IReadOnlyList<string> NodeTypes { get; init; } = [];

    [JsonPropertyName("edge_types")]
    public IReadOnlyList<string> EdgeTypes { get; init; } = [];

    [JsonPropertyName("limits")]
    public required DesignLimits Limits { get; init; }

    /// <summary>
    /// Nullable, unlike Limits and Access, so its absence is not a read error.
    /// </summary>
    [JsonPropertyName("features")]
    public DesignFeatures? Features { get; init; }

    [JsonPropertyName("access")]
    public required DesignAccess Access { get; init; }
}

public sealed record DesignLimits
{
    /// <summary>
    /// Each of these reads as 0 when its field is absent; only the detail-section limits below are
    /// nullable.
    /// </summary>
    [JsonPropertyName("max_nodes")] public int MaxNodes { get; init; }
    [JsonPropertyName("max_edges")] public int MaxEdges { get; init; }
    [JsonPropertyName("max_operations")] public int MaxOperations { get; init; }
    [JsonPropertyName("max_group_depth")] public int MaxGroupDepth { get; init; }
    [JsonPropertyName("max_title_chars")] public int MaxTitleChars { get; init; }
    [JsonPropertyName("max_requirements_chars")] public int MaxRequirementsChars { get; init; }
    [JsonPropertyName("max_constraints")] public int MaxConstraints { get; init; }
    [JsonPropertyName("max_constraint_chars")] public int MaxConstraintChars { get; init; }
    [JsonPropertyName("max_decisions")] public int MaxDecisions { get; init; }
    [JsonPropertyName("max_decision_chars")] public int MaxDecisionChars { get; init; }
    [JsonPropertyName("max_label_chars")] public int MaxLabelChars { get; init; }
    [JsonPropertyName("max_description_chars")] public int MaxDescriptionChars { get; init; }
    [JsonPropertyName("max_technology_chars")] public int MaxTechnologyChars { get; init; }
    [JsonPropertyName("max_message_chars")] public int MaxMessageChars { get; init; }
    [JsonPropertyName("max_attachments")] public int MaxAttachments { get; init; }
    [JsonPropertyName("max_selected_nodes")] public int MaxSelectedNodes { get; init; }
    [JsonPropertyName("max_body_bytes")] public int MaxBodyBytes { get; init; }
    [JsonPropertyName("coordinate_abs_max")] public int CoordinateAbsMax { get; init; }
    [JsonPropertyName("max_semantic_rebases")] public int MaxSemanticRebases { get; init; }

    /// <summary>
    /// Limits of the detail sections; null when the server does not send them.
    /// </summary>
    [JsonPropertyName("max_tables")] public int? MaxTables { get; init; }
    /// <summary>
    /// Like MaxTables, each of these is null when the server sends no value.
    /// </summary>
    [JsonPropertyName("max_columns_per_table")] public int? MaxColumnsPerTable { get; init; }
    [JsonPropertyName("max_indexes_per_table")] public int? MaxIndexesPerTable { get; init; }
    [JsonPropertyName("max_table_relations")] public int? MaxTableRelations { get; init; }
    [JsonPropertyName("max_endpoints")] public int? MaxEndpoints { get; init; }
    [JsonPropertyName("max_endpoint_fields")] public int? MaxEndpointFields { get; init; }
    [JsonPropertyName("max_endpoint_responses")] public int? MaxEndpointResponses { get; init; }
    [JsonPropertyName("max_load_estimates")] public int? MaxLoadEstimates { get; init; }
    [JsonPropertyName("max_detail_text_chars")] public int? MaxDetailTextChars { get; init; }
}

public sealed record DesignFeatures
{
    /// <summary>
    /// Each flag reads false when absent.
    /// </summary>
    [JsonPropertyName("data_model")] public bool DataModel { get; init; }
    [JsonPropertyName("api_contracts")] public bool ApiContracts { get; init; }
    [JsonPropertyName("capacity_estimates")] public bool CapacityEstimates { get; init; }
}

/// <summary>
/// An AI generation job on a document. Error is kept as raw JSON ({code, message, retryable}).
/// </summary>
public sealed record DesignGeneration
{
    /// <summary>
    /// Id, DocumentId, Status and Input are required; a generation missing any of them fails to
    /// deserialize.
    /// </summary>
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("document_id")] public required string DocumentId { get; init; }
    [JsonPropertyName("chat_id")] public string? ChatId { get; init; }
    [JsonPropertyName("user_message_id")] public string? UserMessageId { get; init; }
    [JsonPropertyName("assistant_message_id")] public string? AssistantMessageId { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("input")] public required DesignGenerationInput Input { get; init; }
    /// <summary>
    /// These revision counters and RebaseCount read as 0 when absent, and CreatedAt as the default
    /// DateTimeOffset.
    /// </summary>
    [JsonPropertyName("base_content_revision")] public long BaseContentRevision { get; init; }
    [JsonPropertyName("effective_base_content_revision")] public long EffectiveBaseContentRevision { get; init; }
    [JsonPropertyName("rebase_count")] public int RebaseCount { get; init; }
    [JsonPropertyName("result")] public DesignGenerationResult? Result { get; init; }
    /// <summary>
    /// Kept as an unparsed JsonElement; null when the field is absent.
    /// </summary>
    [JsonPropertyName("error")] public JsonElement? Error { get; init; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("started_at")] public DateTimeOffset? StartedAt { get; init; }
    [JsonPropertyName("completed_at")] public DateTimeOffset? CompletedAt { get; init; }
    /// <summary>
    /// When present it must pass IsValidGenerationProgress or DesignContractRules.Validate throws;
    /// a missing phase defaults to empty and fails that test.
    /// </summary>
    [JsonPropertyName("progress")] public DesignGenerationProgress? Progress { get; init; }

    /// <summary>
    /// Exact, case-sensitive matches; any other status, unknown ones included, counts as
    /// non-terminal.
    /// </summary>
    [JsonIgnore]
    public bool IsTerminal => Status is "completed" or "failed" or "cancelled" or "conflict";
}

/// <summary>
/// The request a generation was created from, as the server echoes it.
/// </summary>
public sealed record DesignGenerationInput
{
    /// <summary>
    /// Every member has a default, so an echoed input with no fields still reads, with Intent
    /// falling back to auto.
    /// </summary>
    [JsonPropertyName("base_content_revision")] public long BaseContentRevision { get; init; }
    [JsonPropertyName("content")] public string Content { get; init; } = "";
    [JsonPropertyName("attachment_ids")] public IReadOnlyList<string> AttachmentIds { get; init; } = [];
    [JsonPropertyName("selected_node_ids")] public IReadOnlyList<string> SelectedNodeIds { get; init; } = [];
    [JsonPropertyName("intent")] public string Intent { get; init; } = "auto";
}

public sealed record DesignGenerationResult
{
    /// <summary>
    /// Kind is the only required member of a result.
    /// </summary>
    [JsonPropertyName("kind")] public required string Kind { get; init; }
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("assumptions")] public IReadOnlyList<string> Assumptions { get; init; } = [];
    [JsonPropertyName("questions")] public IReadOnlyList<string> Questions { get; init; } = [];
    /// <summary>
    /// Nullable, unlike the generation's own revision fields, so an absent revision stays distinct
    /// from 0.
    /// </summary>
    [JsonPropertyName("content_revision")] public long? ContentRevision { get; init; }
    [JsonPropertyName("layout_revision")] public long? LayoutRevision { get; init; }
    [JsonPropertyName("changed_node_ids")] public IReadOnlyList<string> ChangedNodeIds { get; init; } = [];
    [JsonPropertyName("removed_node_ids")] public IReadOnlyList<string> RemovedNodeIds { get; init; } = [];
    [JsonPropertyName("changed_edge_ids")] public IReadOnlyList<string> ChangedEdgeIds { get; init; } = [];
    [JsonPropertyName("removed_edge_ids")] public IReadOnlyList<string> RemovedEdgeIds { get; init; } = [];
    [JsonPropertyName("document_url")] public string DocumentUrl { get; init; } = "";
    /// <summary>
    /// Null when absent, unlike the other lists here, so a result that sent no sections stays
    /// distinct from one that changed none.
    /// </summary>
    [JsonPropertyName("changed_sections")] public IReadOnlyList<string>? ChangedSections { get; init; }
}

/// <summary>
/// A progress event of a running generation; read leniently, so a malformed one is null.
/// </summary>
public sealed record DesignGenerationProgress
{
    [JsonPropertyName("sequence")] public long Sequence { get; init; }
    [JsonPropertyName("phase")] public string Phase { get; init; } = "";
    /// <summary>
    /// Defaults to empty, which IsValidGenerationProgress accepts; only an explicit JSON null fails
    /// it.
    /// </summary>
    [JsonPropertyName("preview_text")] public string PreviewText { get; init; } = "";
}

/// <summary>
/// One content revision; Content is present only when a single revision is read.
/// </summary>
public sealed record DesignRevision
{
    /// <summary>
    /// Source defaults to empty and CreatedAt to the default DateTimeOffset when absent.
    /// </summary>
    [JsonPropertyName("content_revision")] public long ContentRevision { get; init; }
    [JsonPropertyName("source")] public string Source { get; init; } = "";
    [JsonPropertyName("generation_id")] public string? GenerationId { get; init; }
    [JsonPropertyName("restored_from_revision")] public long? RestoredFromRevision { get; init; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("content")] public DesignContent? Content { get; init; }
}

/// <summary>
/// Title defaults to null, and with default serializer options a null title is still written, since
/// no ignore condition is set.
/// </summary>
public sealed record DesignChatCreateRequest(
    [property: JsonPropertyName("title")] string? Title = null);

public sealed record DesignCreateRequest(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("requirements")] string Requirements);

/// <summary>
/// A PATCH of a document: each section travels with the revision it was edited from; an absent
/// section is left out.
/// </summary>
public sealed record DesignSaveRequest
{
    /// <summary>
    /// Nothing here ties a section to its base revision; each null member is simply left out of the
    /// body.
    /// </summary>
    [JsonPropertyName("base_content_revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? BaseContentRevision { get; init; }

    [JsonPropertyName("content")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DesignContent? Content { get; init; }

    [JsonPropertyName("base_layout_revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? BaseLayoutRevision { get; init; }

    [JsonPropertyName("layout")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DesignLayout? Layout { get; init; }
}

/// <summary>
/// Mirrors DesignGenerationInput, but every member is a positional value with no default, so the
/// intent and both id lists must always be given.
/// </summary>
public sealed record DesignGenerationRequest(
    [property: JsonPropertyName("base_content_revision")] long BaseContentRevision,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("attachment_ids")] IReadOnlyList<string> AttachmentIds,
    [property: JsonPropertyName("selected_node_ids")] IReadOnlyList<string> SelectedNodeIds,
    [property: JsonPropertyName("intent")] string Intent);

public sealed record DesignRestoreRequest(
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("base_content_revision")] long BaseContentRevision);

/// <summary>
/// A request sent but not yet confirmed, kept so it can be repeated under the same idempotency
/// key. GenerationId is null until the server has confirmed the generation.
/// </summary>
public sealed record DesignPendingOperation(
    string Kind,
    string IdempotencyKey,
    DesignGenerationRequest? Generation = null,
    string? GenerationId = null);

/// <summary>
/// The local draft journal of a document: unsaved edits with the revisions they were made on, and
/// the pending operation. Stored encrypted with default JSON options.
/// </summary>
public sealed record DesignDraft(
    string DocumentId,
    long BaseContentRevision,
    long BaseLayoutRevision,
    DesignContent? Content,
    DesignLayout? Layout,
    DesignPendingOperation? PendingOperation,
    DateTimeOffset SavedAt);
