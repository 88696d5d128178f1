using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RallaLio.Application.SystemDesign;

namespace RallaLio.Desktop.Shared.Controls;

/// <summary>
/// Draws the design graph (nodes, edges and groups around their children), selects with a click
/// (Ctrl adds or removes a node, keeping the order of selection) and moves the selected nodes by
/// dragging. Moves are reported once, on release, through NodesMoved.
/// </summary>
public sealed class SystemDesignCanvas : Control
{
    /// <summary>
    /// Sizes are in graph units; the render transform scales them to screen pixels.
    /// </summary>
    private const double NodeWidth = 160, NodeHeight = 56, GroupPadding = 18;
    private static readonly IBrush Background = new ImmutableSolidColorBrush(Color.Parse("#0F1722"));
    private static readonly IBrush TextBrush = new ImmutableSolidColorBrush(Color.Parse("#E6EDF6"));
    private static readonly IBrush SecondaryBrush = new ImmutableSolidColorBrush(Color.Parse("#93A1B5"));
    private static readonly IPen EdgePen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#7C8BA1")), 1.5);
    private static readonly IPen SelectedEdgePen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#5B8CFF")), 2.5);
    private readonly List<string> selectedNodeIds = [];
    private DesignContent? content;
    private Dictionary<string, Point> positions = new(StringComparer.Ordinal);
    private double scale = 1;
    private Vector offset = new(24, 24);
    private Point? dragStart;
    private Vector dragDelta;
    private Point? panStart;

    public event EventHandler? SelectionChanged;
    public event EventHandler<IReadOnlyList<DesignPosition>>? NodesMoved;

    public IReadOnlyCollection<string> SelectedNodeIds => selectedNodeIds.ToArray();
    public string? SelectedEdgeId { get; private set; }

    public SystemDesignCanvas()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    public void SetGraph(DesignContent? graph, DesignLayout layout)
    {
        content = graph;
        // If the stored layout repeats a node id, the first entry wins.
        var stored = layout.Nodes.GroupBy(position => position.NodeId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        positions = new Dictionary<string, Point>(StringComparer.Ordinal);
        var nodes = graph?.Nodes ?? [];
        // With the grid below, index 5 lands in column 1, row 1, at (220, 120).
        for (var index = 0; index < nodes.Count; index++)
        {
            // Nodes without a stored position use the same 4-column grid as the view model.
            positions[nodes[index].Id] = stored.TryGetValue(nodes[index].Id, out var position)
                ? new Point(position.X, position.Y)
                : new Point(index % 4 * 220, index / 4 * 120);
        }
        // The edge counts as one selected item, so SelectionChanged fires only when pruning
        // dropped a node or the edge.
        var before = selectedNodeIds.Count + (SelectedEdgeId is null ? 0 : 1);
        selectedNodeIds.RemoveAll(id => !positions.ContainsKey(id));
        // The "!= true" also clears the edge when the graph is null.
        if (graph?.Edges.Any(edge => edge.Id == SelectedEdgeId) != true) SelectedEdgeId = null;
        if (before != selectedNodeIds.Count + (SelectedEdgeId is null ? 0 : 1)) SelectionChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public void FitToContent()
    {
        if (content is null || content.Nodes.Count == 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            scale = 1;
            offset = new Vector(24, 24);
            InvalidateVisual();
            return;
        }
        // Aggregate needs at least one node, which the guard above ensures; the union includes
        // group boxes and gets 36 units of margin on each side.
        var bounds = content.Nodes.Select(node => Box(node.Id)).Aggregate((left, right) => left.Union(right)).Inflate(GroupPadding * 2);
        // Fitting never zooms past 1.5, although the wheel allows up to 3. For example, 1600 units
        // of content in an 800 px canvas gives 0.5.
        scale = Math.Clamp(Math.Min(Bounds.Width / bounds.Width, Bounds.Height / bounds.Height), 0.2, 1.5);
        // Centres the content. With an 800 px width, 400 units of content at X = 0 and scale 1,
        // the offset is 200.
        offset = new Vector((Bounds.Width - bounds.Width * scale) / 2 - bounds.X * scale, (Bounds.Height - bounds.Height * scale) / 2 - bounds.Y * scale);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Background, new Rect(Bounds.Size));
        if (content is null) return;
        // Scale is applied before translation, so the offset is in screen pixels; ToGraph undoes
        // exactly this.
        using var transform = context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offset));
        // Groups are drawn first, then edges, then plain nodes, so edges pass over groups but
        // under nodes. Hit testing assumes the same stacking.
        foreach (var group in content.Nodes.Where(node => node.Type == "group")) DrawNode(context, group);
        foreach (var edge in content.Edges)
        {
            // Edges whose ends are not in the graph are skipped; the edge hit test applies the
            // same filter.
            if (!positions.ContainsKey(edge.Source) || !positions.ContainsKey(edge.Target)) continue;
            var (start, end) = EdgeLine(edge);
            var pen = edge.Id == SelectedEdgeId ? SelectedEdgePen : EdgePen;
            context.DrawLine(pen, start, end);
            var direction = end - start;
            var length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
            // The arrowhead reaches 10 units back and 5 to either side; lines of 1 unit or less
            // get none, which avoids dividing by a near-zero length.
            if (length > 1)
            {
                var unit = direction / length;
                var normal = new Vector(-unit.Y, unit.X);
                context.DrawLine(pen, end, end - unit * 10 + normal * 5);
                context.DrawLine(pen, end, end - unit * 10 - normal * 5);
            }
            var label = string.IsNullOrWhiteSpace(edge.Label) ? edge.Type : edge.Label;
            var text = Text(label, 10, SecondaryBrush);
            context.DrawText(text, new Point((start.X + end.X - text.Width) / 2, (start.Y + end.Y) / 2 - text.Height - 2));
        }
        foreach (var node in content.Nodes.Where(node => node.Type != "group")) DrawNode(context, node);
    }

    private void DrawNode(DrawingContext context, DesignNode node)
    {
        var style = SystemDesignNodePalette.For(node.Type);
        var box = Box(node.Id);
        var selected = selectedNodeIds.Contains(node.Id);
        context.DrawRectangle(style.Fill, style.Outline(selected), box, 8, 8);
        var label = Text(node.Label, 12, TextBrush, FontWeight.SemiBold, box.Width - 16);
        context.DrawText(label, box.TopLeft + new Vector(8, 6));
        var detail = node.Technology is { Length: > 0 } technology ? $"{node.Type} · {technology}" : node.Type;
        context.DrawText(Text(node.Locked ? detail + " · 🔒" : detail, 10, style.Accent, FontWeight.Normal, box.Width - 16), box.TopLeft + new Vector(8, 8 + label.Height));
    }

    /// <summary>A group with children spans them plus padding; every other node is a fixed box at its position.</summary>
    private Rect Box(string id, int depth = 0)
    {
        var position = Position(id);
        var own = new Rect(position, new Size(NodeWidth, NodeHeight));
        // The depth limit stops recursion on cyclic parent chains; past depth 8 a group counts as
        // a plain box.
        if (content is null || depth > 8 || content.Nodes.FirstOrDefault(node => node.Id == id) is not { Type: "group" }) return own;
        // A node that names itself as parent is excluded, so it cannot recurse into itself.
        var children = content.Nodes.Where(node => node.ParentId == id && node.Id != id).Select(node => Box(node.Id, depth + 1)).ToArray();
        // The extra 16 units on top leave room for the group's own label.
        return children.Length == 0 ? own : children.Aggregate((left, right) => left.Union(right)).Inflate(new Thickness(GroupPadding, GroupPadding + 16, GroupPadding, GroupPadding));
    }

    private Point Position(string id)
    {
        // An unknown id falls back to (0, 0).
        var position = positions.GetValueOrDefault(id);
        // During a drag, only the drawn position moves; the positions map changes on release.
        return dragStart is not null && IsDragged(id) ? position + dragDelta : position;
    }

    /// <summary>While dragging, the selected nodes and everything nested in them move together.</summary>
    private bool IsDragged(string id)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Walks up the parent chain, so the children of a selected group move with it; the visited
        // set ends the walk on a cycle.
        for (string? current = id; current is not null && visited.Add(current); current = content?.Nodes.FirstOrDefault(node => node.Id == current)?.ParentId)
            if (selectedNodeIds.Contains(current)) return true;
        return false;
    }

    private (Point Start, Point End) EdgeLine(DesignEdge edge)
    {
        var source = Box(edge.Source);
        var target = Box(edge.Target);
        return (Clip(source, target.Center), Clip(target, source.Center));
    }

    /// <summary>Where the line from the box centre towards a point leaves the box.</summary>
    private static Point Clip(Rect box, Point towards)
    {
        var direction = towards - box.Center;
        if (Math.Abs(direction.X) < 0.001 && Math.Abs(direction.Y) < 0.001) return box.Center;
        // Picks whichever box edge the line reaches first. A 160×56 box with direction (200, 0)
        // gives 80 / 200 = 0.4, a point 80 units right of centre.
        var factor = Math.Min(Math.Abs(direction.X) < 0.001 ? double.MaxValue : box.Width / 2 / Math.Abs(direction.X),
            Math.Abs(direction.Y) < 0.001 ? double.MaxValue : box.Height / 2 / Math.Abs(direction.Y));
        // A factor capped at 1 keeps the result at the target point when that point lies inside
        // the box.
        return box.Center + direction * Math.Min(factor, 1);
    }

    private static FormattedText Text(string text, double size, IBrush brush, FontWeight? weight = null, double maxWidth = 0)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, weight ?? FontWeight.Normal), size, brush);
        // A maxWidth of 0 means no limit; otherwise the text is one line, cut with an ellipsis.
        if (maxWidth > 0) { formatted.MaxTextWidth = maxWidth; formatted.MaxLineCount = 1; formatted.Trimming = TextTrimming.CharacterEllipsis; }
        return formatted;
    }

    private Point ToGraph(Point point) => new((point.X - offset.X) / scale, (point.Y - offset.Y) / scale);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var point = e.GetCurrentPoint(this);
        var at = ToGraph(point.Position);
        // Middle or right button always pans, and so does any button when there is no graph.
        if (point.Properties.IsMiddleButtonPressed || point.Properties.IsRightButtonPressed || content is null)
        {
            panStart = point.Position;
            e.Pointer.Capture(this);
            return;
        }
        // Meta counts as Ctrl, so Command toggles on macOS.
        var toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // Plain nodes lie on top of groups, so they are hit first; the innermost group wins among groups.
        var hit = content.Nodes.Where(node => node.Type != "group").Reverse().FirstOrDefault(node => Box(node.Id).Contains(at))
                  ?? content.Nodes.Where(node => node.Type == "group" && Box(node.Id).Contains(at))
                      .OrderBy(node => Box(node.Id).Width * Box(node.Id).Height).FirstOrDefault();
        if (hit is not null)
        {
            if (toggle)
            {
                // Removes the node if it is present, otherwise appends it, which keeps the
                // selection order.
                if (!selectedNodeIds.Remove(hit.Id)) selectedNodeIds.Add(hit.Id);
            }
            else if (!selectedNodeIds.Contains(hit.Id))
            {
                // Only a click on an unselected node replaces the selection; a plain click on a
                // selected node keeps the group so it can be dragged together.
                selectedNodeIds.Clear();
                selectedNodeIds.Add(hit.Id);
            }
            if (!toggle) SelectedEdgeId = null;
            // A node that was just toggled off starts no drag.
            if (selectedNodeIds.Contains(hit.Id))
            {
                dragStart = at;
                dragDelta = default;
                e.Pointer.Capture(this);
            }
        }
        else
        {
            // The 6 px tolerance is converted to graph units; at scale 2 it is 3 units.
            var edge = content.Edges.FirstOrDefault(item => positions.ContainsKey(item.Source) && positions.ContainsKey(item.Target) && Distance(at, EdgeLine(item)) < 6 / scale);
            if (!toggle) selectedNodeIds.Clear();
            SelectedEdgeId = edge?.Id;
            // A plain click on empty space clears the selection and starts a pan; a Ctrl-click
            // there keeps the nodes.
            if (edge is null && !toggle)
            {
                panStart = point.Position;
                e.Pointer.Capture(this);
            }
        }
        // Raised on every handled press, even when the selection is unchanged.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        if (dragStart is { } start)
        {
            // The delta is measured from the drag start in graph units, not accumulated per move.
            dragDelta = ToGraph(point) - start;
            InvalidateVisual();
        }
        else if (panStart is { } pan)
        {
            // Panning adds the screen movement since the last event, so panStart follows the
            // pointer.
            offset += point - pan;
            panStart = point;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        FinishDrag();
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture commits the drag just as a release does.
        FinishDrag();
    }

    private void FinishDrag()
    {
        panStart = null;
        if (dragStart is null) return;
        // Cleared before anything else, so a second call, for example from the capture loss after
        // a release, does nothing.
        dragStart = null;
        var delta = dragDelta;
        dragDelta = default;
        InvalidateVisual();
        // A click without movement is only a selection.
        if (Math.Abs(delta.X) < 1 && Math.Abs(delta.Y) < 1) return;
        // Positions are rounded to whole units; ids no longer in the graph are left out.
        var moved = selectedNodeIds.Where(positions.ContainsKey)
            .Select(id => new DesignPosition(id, Math.Round(positions[id].X + delta.X), Math.Round(positions[id].Y + delta.Y))).ToArray();
        // The local positions are updated before the event, so the nodes do not jump back before
        // the handler responds.
        foreach (var position in moved) positions[position.NodeId] = new Point(position.X, position.Y);
        NodesMoved?.Invoke(this, moved);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var point = e.GetPosition(this);
        var anchor = ToGraph(point);
        // Each wheel step zooms by 10 percent in the direction of Delta.Y, regardless of its size,
        // clamped to 0.2–3.
        scale = Math.Clamp(scale * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1), 0.2, 3);
        // Keeps the graph point under the cursor fixed while the scale changes.
        offset = new Vector(point.X - anchor.X * scale, point.Y - anchor.Y * scale);
        InvalidateVisual();
        e.Handled = true;
    }

    private static double Distance(Point point, (Point Start, Point End) line)
    {
        var segment = line.End - line.Start;
        var lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
        // Projects the point onto the segment and clamps it to the ends; a zero-length segment
        // measures from its start.
        var t = lengthSquared == 0 ? 0 : Math.Clamp(((point.X - line.Start.X) * segment.X + (point.Y - line.Start.Y) * segment.Y) / lengthSquared, 0, 1);
        var closest = line.Start + segment * t;
        return Math.Sqrt(Math.Pow(point.X - closest.X, 2) + Math.Pow(point.Y - closest.Y, 2));
    }
}
