/*
 * JSON records for the parts of a design's content: decisions, nodes, edges, node positions,
 * tables and load estimates, all mapped to snake_case names. Positional records take the required
 * fields first, then defaults for Locked and optional links. DesignTable and DesignLoadEstimate
 * use required init properties instead and keep unknown fields in JsonExtensionData, so properties
 * the client does not model survive a read and write round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLio.Application.SystemDesign;

/// <summary>
/// An architecture decision; a locked one is kept out of AI edits.
/// </summary>
public sealed record DesignDecision(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("locked")] bool Locked = false);

/// <summary>
/// A canvas node; Type is one of the capabilities' node types and ParentId names its group.
/// </summary>
public sealed record DesignNode(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("technology")] string? Technology = null,
    [property: JsonPropertyName("parent_id")] string? ParentId = null,
    [property: JsonPropertyName("locked")] bool Locked = false);

/// <summary>
/// Source and Target must name nodes of the same content, which DesignContractRules enforces.
/// </summary>
public sealed record DesignEdge(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("locked")] bool Locked = false);

/// <summary>
/// Where a node stands on the canvas.
/// </summary>
public sealed record DesignPosition(
    [property: JsonPropertyName("node_id")] string NodeId,
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y);

/// <summary>
/// Id and Name are required, so a table missing either fails to deserialize; Columns and Indexes
/// default to empty lists when omitted.
/// </summary>
public sealed record DesignTable
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    /// <summary>
    /// When set it must name an existing node; null leaves the table unattached.
    /// </summary>
    [JsonPropertyName("database_node_id")]
    public string? DatabaseNodeId { get; init; }

    [JsonPropertyName("columns")]
    public IReadOnlyList<DesignColumn> Columns { get; init; } = [];

    [JsonPropertyName("indexes")]
    public IReadOnlyList<DesignIndex> Indexes { get; init; } = [];

    /// <summary>
    /// Reads false when absent, matching the Locked default of the positional records.
    /// </summary>
    [JsonPropertyName("locked")]
    public bool Locked { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// A capacity estimate: the inputs (an assumption or a requirement) and the server's results.
/// </summary>
public sealed record DesignLoadEstimate
{
    /// <summary>
    /// Id, Kind and Label are required, so an estimate missing any of them fails to deserialize.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("label")]
    public required string Label { get; init; }

    [JsonPropertyName("locked")]
    public bool Locked { get; init; }

    [JsonPropertyName("inputs")]
    public IReadOnlyList<DesignLoadInput> Inputs { get; init; } = [];

    /// <summary>
    /// Left out on write while null, so a locally built estimate sends no results field; Inputs, by
    /// contrast, is always written.
    /// </summary>
    [JsonPropertyName("results")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DesignLoadResult>? Results { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record DesignLoadInput(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] double Value,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("note")] string Note);

/// <summary>
/// Each result pairs its Value with a Unit and a Formula string as the server sends them.
/// </summary>
public sealed record DesignLoadResult(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] double Value,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("formula")] string Formula);
