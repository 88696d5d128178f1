namespace RallaLio.Application.SystemDesign;

/// <summary>
/// Client checks of an edited document before it is stored or sent: the server's limits, the
/// node and edge types it knows, references between the parts, and the endpoint and table rules
/// of DesignEndpoint and DesignResponse. A failure is an ArgumentException with the text to show.
/// </summary>
public static class SystemDesignValidation
{
    public static void Validate(DesignContent content, DesignLayout layout, DesignCapabilities? capabilities)
    {
        var nodes = new Dictionary<string, DesignNode>(StringComparer.Ordinal);
        foreach (var node in content.Nodes)
            if (!nodes.TryAdd(node.Id, node)) Fail("Идентификаторы элементов схемы повторяются.");
        if (string.IsNullOrWhiteSpace(content.Title)) Fail("Укажите название документа.");
        if (capabilities is { } known)
        {
            var limits = known.Limits;
            Check(content.Title.Length <= limits.MaxTitleChars, "Название документа слишком длинное.");
            Check(content.Requirements.Length <= limits.MaxRequirementsChars, "Требования слишком длинные.");
            Check(content.Constraints.Count <= limits.MaxConstraints && content.Constraints.All(item => item.Length <= limits.MaxConstraintChars), "Слишком много или слишком длинные ограничения.");
            Check(content.Decisions.Count <= limits.MaxDecisions && content.Decisions.All(item => item.Text.Length <= limits.MaxDecisionChars), "Слишком много или слишком длинные решения.");
            Check(content.Nodes.Count <= limits.MaxNodes, "Достигнут предел элементов схемы.");
            Check(content.Edges.Count <= limits.MaxEdges, "Достигнут предел связей.");
            Check(content.Nodes.All(node => node.Label.Length <= limits.MaxLabelChars) && content.Edges.All(edge => edge.Label.Length <= limits.MaxLabelChars), "Подпись слишком длинная.");
            Check(content.Nodes.All(node => node.Description.Length <= limits.MaxDescriptionChars) && content.Edges.All(edge => edge.Description.Length <= limits.MaxDescriptionChars), "Описание слишком длинное.");
            Check(content.Nodes.All(node => (node.Technology?.Length ?? 0) <= limits.MaxTechnologyChars), "Название технологии слишком длинное.");
            Check(known.NodeTypes.Count == 0 || content.Nodes.All(node => known.NodeTypes.Contains(node.Type)), "Неизвестный тип элемента.");
            Check(known.EdgeTypes.Count == 0 || content.Edges.All(edge => known.EdgeTypes.Contains(edge.Type)), "Неизвестный тип связи.");
            Check(layout.Nodes.All(position => Math.Abs(position.X) <= limits.CoordinateAbsMax && Math.Abs(position.Y) <= limits.CoordinateAbsMax), "Элемент вынесен слишком далеко.");
            Check(content.Nodes.All(node => Depth(node, nodes) <= limits.MaxGroupDepth), "Слишком глубокая вложенность групп.");
        }
        Check(content.Edges.Select(edge => edge.Id).Distinct(StringComparer.Ordinal).Count() == content.Edges.Count, "Идентификаторы связей повторяются.");
        Check(content.Edges.All(edge => nodes.ContainsKey(edge.Source) && nodes.ContainsKey(edge.Target)), "Связь ведёт к несуществующему элементу.");
        Check(content.Nodes.All(node => node.ParentId is null || (node.ParentId != node.Id && nodes.TryGetValue(node.ParentId, out var parent) && parent.Type == "group")), "Элемент может входить только в существующую группу.");
        Check(content.Nodes.All(node => Depth(node, nodes) >= 0), "Группы не могут вкладываться друг в друга по кругу.");
        Check(layout.Nodes.All(position => nodes.ContainsKey(position.NodeId) && double.IsFinite(position.X) && double.IsFinite(position.Y))
              && layout.Nodes.Select(position => position.NodeId).Distinct(StringComparer.Ordinal).Count() == layout.Nodes.Count, "Расположение ссылается на несуществующий элемент.");
        Check((content.Tables ?? []).All(table => table.DatabaseNodeId is null || (nodes.TryGetValue(table.DatabaseNodeId, out var node) && node.Type == "database")), "Таблица может относиться только к элементу «database».");
        foreach (var endpoint in content.Endpoints ?? [])
        {
            Check(endpoint.Method is "GET" or "POST", "Поддерживаются только методы GET и POST.");
            Check(endpoint.Path.StartsWith('/'), "Путь API должен начинаться с «/».");
            Check(endpoint.ServiceNodeId is null || (nodes.TryGetValue(endpoint.ServiceNodeId, out var node) && node.Type is "service" or "api_gateway"), "API может относиться только к сервису или шлюзу.");
            Check(endpoint.Responses.All(response => response.Status is >= 100 and <= 599), "Код ответа API должен быть от 100 до 599.");
        }
    }

    /// <summary>Number of groups above the node; -1 when the parents run in a circle.</summary>
    private static int Depth(DesignNode node, IReadOnlyDictionary<string, DesignNode> nodes)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal) { node.Id };
        var depth = 0;
        for (var parent = node.ParentId; parent is not null && nodes.TryGetValue(parent, out var next); parent = next.ParentId, depth++)
            if (!visited.Add(parent)) return -1;
        return depth;
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) Fail(message);
    }

    private static void Fail(string message) => throw new ArgumentException(message);
}
