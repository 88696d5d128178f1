/*
 * Validates a parsed design document or generation and returns the same instance, so the call can
 * wrap a freshly deserialized value. Any broken rule throws the ApiException built by
 * ProtocolError. For a document the content rules run first; after them, layout entries must be
 * unique per node and name existing nodes. A generation is checked only for a well-formed progress
 * event.
 */
using RallaLio.Application.Common;

namespace RallaLio.Application.SystemDesign;

/// <summary>
/// Semantic checks run after the structural protocol check: ids are unique and every reference
/// (edge ends, parents, layout entries, tables, endpoints, relations) points at something that
/// exists. A failure is a protocol error, never a partial result.
/// </summary>
public static class DesignContractRules
{
    public static DesignDocument Validate(DesignDocument document)
    {
        Validate(document.Content);
        // Every id comparison is ordinal, so ids that differ only in case are distinct.
        var nodes = document.Content.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        if (!Unique(document.Layout.Nodes.Select(position => position.NodeId)) ||
            document.Layout.Nodes.Any(position => !nodes.Contains(position.NodeId)))
            throw ProtocolError();
        return document;
    }

    public static DesignGeneration Validate(DesignGeneration generation)
    {
        if (generation.Progress is { } progress && !IsValidGenerationProgress(progress)) throw ProtocolError();
        return generation;
    }

    /// <summary>
    /// StatusCode stays null, which marks a client-side protocol failure; the user message is fixed
    /// text, the code is protocol_error and the field errors are empty.
    /// </summary>
    public static ApiException ProtocolError() =>
        new("Не удалось прочитать ответ сервера. Повторите проверку позже.",
            error: new ApiError("protocol_error", "Unexpected response structure.",
                new Dictionary<string, string[]>()));

    /// <summary>
    /// Sequence 0 is valid and PreviewText may be empty but not null; Phase needs at least one
    /// non-space character.
    /// </summary>
    public static bool IsValidGenerationProgress(DesignGenerationProgress progress) =>
        progress.Sequence >= 0 && !string.IsNullOrWhiteSpace(progress.Phase) && progress.PreviewText is not null;

    private static void Validate(DesignContent content)
    {
        var nodes = content.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        // Absent optional sections count as empty, so a document without tables passes every table
        // rule.
        var tables = (content.Tables ?? []).Select(table => table.Id).ToHashSet(StringComparer.Ordinal);
        // Edge ends must be nodes, and a node may not name itself as parent; relations and
        // endpoint table lists must name tables, and an endpoint may not list the same table
        // twice.
        if (!Unique(content.Nodes.Select(node => node.Id)) ||
            !Unique(content.Edges.Select(edge => edge.Id)) ||
            !Unique(content.Decisions.Select(decision => decision.Id)) ||
            !Unique((content.Tables ?? []).Select(table => table.Id)) ||
            !Unique((content.TableRelations ?? []).Select(relation => relation.Id)) ||
            !Unique((content.Endpoints ?? []).Select(endpoint => endpoint.Id)) ||
            !Unique((content.LoadEstimates ?? []).Select(estimate => estimate.Id)) ||
            content.Nodes.Any(node => node.ParentId is { } parent && (parent == node.Id || !nodes.Contains(parent))) ||
            content.Edges.Any(edge => !nodes.Contains(edge.Source) || !nodes.Contains(edge.Target)) ||
            (content.Tables ?? []).Any(table => table.DatabaseNodeId is { } node && !nodes.Contains(node)) ||
            (content.TableRelations ?? []).Any(relation =>
                !tables.Contains(relation.SourceTableId) || !tables.Contains(relation.TargetTableId)) ||
            (content.Endpoints ?? []).Any(endpoint =>
                (endpoint.ServiceNodeId is { } node && !nodes.Contains(node)) ||
                !Unique(endpoint.TableIds) || endpoint.TableIds.Any(table => !tables.Contains(table))))
            throw ProtocolError();
    }

    private static bool Unique(IEnumerable<string> ids)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // All stops at the first Add that fails, so the scan ends at the first duplicate; an empty
        // sequence counts as unique.
        return ids.All(seen.Add);
    }
}
