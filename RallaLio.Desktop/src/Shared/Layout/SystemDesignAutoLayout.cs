using RallaLio.Application.SystemDesign;

namespace RallaLio.Desktop.Shared.Layout;

/// <summary>Places design nodes on a grid of layers that follow the edges, 220 wide and 120 tall per cell.</summary>
public static class SystemDesignAutoLayout
{
    private const double ColumnWidth = 220;
    private const double RowHeight = 120;

    /// <summary>
    /// The result replaces the whole stored layout: positions of removed nodes are dropped. With
    /// keepStoredPositions the positions already stored are kept and only unplaced nodes get a
    /// cell below them; without it every node is laid out anew. Coordinates stay within
    /// ±coordinateAbsMax.
    /// </summary>
    public static DesignLayout Arrange(DesignContent content, DesignLayout current, bool keepStoredPositions, double coordinateAbsMax)
    {
        var ids = content.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        var kept = keepStoredPositions
            ? current.Nodes.Where(position => ids.Contains(position.NodeId)).GroupBy(position => position.NodeId).Select(group => group.First()).ToList()
            : [];
        var placed = kept.Select(position => position.NodeId).ToHashSet(StringComparer.Ordinal);
        var missing = content.Nodes.Where(node => !placed.Contains(node.Id)).ToArray();
        if (missing.Length == 0 && kept.Count == current.Nodes.Count) return current;
        // New nodes start one row under the lowest kept node, so they never cover placed ones.
        var top = kept.Count == 0 ? 0 : kept.Max(position => position.Y) + RowHeight;
        var left = kept.Count == 0 ? 0 : kept.Min(position => position.X);
        var layers = Layers(content, missing);
        var rows = new Dictionary<int, int>();
        foreach (var node in missing)
        {
            var layer = layers[node.Id];
            var row = rows.GetValueOrDefault(layer);
            rows[layer] = row + 1;
            kept.Add(new DesignPosition(node.Id,
                Math.Clamp(left + layer * ColumnWidth, -coordinateAbsMax, coordinateAbsMax),
                Math.Clamp(top + row * RowHeight, -coordinateAbsMax, coordinateAbsMax)));
        }
        return new DesignLayout { Nodes = kept.ToArray() };
    }

    /// <summary>Longest path from a node without incoming edges; cycles are cut at a revisited node.</summary>
    private static Dictionary<string, int> Layers(DesignContent content, IReadOnlyList<DesignNode> nodes)
    {
        var wanted = nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        var incoming = content.Edges.Where(edge => wanted.Contains(edge.Source) && wanted.Contains(edge.Target) && edge.Source != edge.Target)
            .GroupBy(edge => edge.Target, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(edge => edge.Source).ToArray(), StringComparer.Ordinal);
        var layers = new Dictionary<string, int>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        int Depth(string id)
        {
            if (layers.TryGetValue(id, out var known)) return known;
            if (!visiting.Add(id)) return 0;
            var depth = incoming.TryGetValue(id, out var sources) ? sources.Max(source => Depth(source) + 1) : 0;
            visiting.Remove(id);
            return layers[id] = depth;
        }
        foreach (var node in nodes) Depth(node.Id);
        return layers;
    }
}
