/*
 * Three immutable records describe schema parts (columns, indexes and links between tables) for
 * JSON use with System.Text.Json under snake_case names. Every named property carries
 * JsonRequired, so reading JSON that lacks any of them throws a JsonException. The property
 * initializers therefore matter only for instances built in code.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLio.Application.SystemDesign;

public sealed record DesignColumn
{
    [JsonPropertyName("name")]
    [JsonRequired]
    public string Name { get; init; } = "";

    [JsonPropertyName("data_type")]
    [JsonRequired]
    public string DataType { get; init; } = "";

    [JsonPropertyName("nullable")]
    [JsonRequired]
    public bool Nullable { get; init; }

    [JsonPropertyName("primary_key")]
    [JsonRequired]
    public bool PrimaryKey { get; init; }

    [JsonPropertyName("unique")]
    [JsonRequired]
    public bool Unique { get; init; }

    [JsonPropertyName("description")]
    [JsonRequired]
    public string Description { get; init; } = "";

    /// <summary>
    /// JSON keys that match no declared property are kept here rather than dropped, and are written
    /// back out on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record DesignIndex
{
    [JsonPropertyName("name")]
    [JsonRequired]
    public string Name { get; init; } = "";

    /// <summary>
    /// Nothing here checks that these names match any DesignColumn or that the list is non-empty.
    /// </summary>
    [JsonPropertyName("columns")]
    [JsonRequired]
    public IReadOnlyList<string> Columns { get; init; } = System.Array.Empty<string>();

    [JsonPropertyName("unique")]
    [JsonRequired]
    public bool Unique { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record DesignTableRelation
{
    [JsonPropertyName("id")]
    [JsonRequired]
    public string Id { get; init; } = "";

    [JsonPropertyName("source_table_id")]
    [JsonRequired]
    public string SourceTableId { get; init; } = "";

    /// <summary>
    /// Record equality compares these lists by reference, so two relations holding equal names in
    /// separate lists are not equal.
    /// </summary>
    [JsonPropertyName("source_columns")]
    [JsonRequired]
    public IReadOnlyList<string> SourceColumns { get; init; } = System.Array.Empty<string>();

    [JsonPropertyName("target_table_id")]
    [JsonRequired]
    public string TargetTableId { get; init; } = "";

    [JsonPropertyName("target_columns")]
    [JsonRequired]
    public IReadOnlyList<string> TargetColumns { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Since JSON must supply it, "many_to_one" applies only when a relation is built in code;
    /// OnDelete's "restrict" works the same way.
    /// </summary>
    [JsonPropertyName("cardinality")]
    [JsonRequired]
    public string Cardinality { get; init; } = "many_to_one";

    [JsonPropertyName("on_delete")]
    [JsonRequired]
    public string OnDelete { get; init; } = "restrict";

    [JsonPropertyName("description")]
    [JsonRequired]
    public string Description { get; init; } = "";

    [JsonPropertyName("locked")]
    [JsonRequired]
    public bool Locked { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
