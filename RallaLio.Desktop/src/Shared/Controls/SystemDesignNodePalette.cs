/*
 * Maps a node type string to a shared style made of accent and fill brushes plus outline pens. The
 * palette builds each style once, in its static fields. For picks a style by exact, case-sensitive
 * match. Outline gives a single common pen for selected nodes and the style's own accent pen
 * otherwise.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RallaLio.Desktop.Shared.Controls;

internal static class SystemDesignNodePalette
{
    /// <summary>
    /// Any string that matches no case falls to Unknown, including a null string, a differently
    /// cased name or an empty string.
    /// </summary>
    internal static SystemDesignNodeStyle For(string type) => type switch
    {
        "client" => Client,
        "load_balancer" => LoadBalancer,
        "api_gateway" => ApiGateway,
        "service" => Service,
        "database" => Database,
        "cache" => Cache,
        "queue" => Queue,
        "external_system" => ExternalSystem,
        "group" => Group,
        _ => Unknown
    };

    private static readonly SystemDesignNodeStyle Client = new("#38BDF8", "#132B3B");
    private static readonly SystemDesignNodeStyle LoadBalancer = new("#FACC15", "#302B17");
    private static readonly SystemDesignNodeStyle ApiGateway = new("#A78BFA", "#28223D");
    private static readonly SystemDesignNodeStyle Service = new("#5B8CFF", "#192A46");
    private static readonly SystemDesignNodeStyle Database = new("#34D399", "#15352D");
    private static readonly SystemDesignNodeStyle Cache = new("#F472B6", "#382235");
    private static readonly SystemDesignNodeStyle Queue = new("#FB923C", "#382919");
    private static readonly SystemDesignNodeStyle ExternalSystem = new("#2DD4BF", "#153437");
    /// <summary>
    /// This fill has eight hex digits, so Color.Parse reads it as #AARRGGBB and the leading 60
    /// makes group fills partly transparent.
    /// </summary>
    private static readonly SystemDesignNodeStyle Group = new("#94A3B8", "#60222D3A");
    private static readonly SystemDesignNodeStyle Unknown = new("#A7B0C0", "#17212E");
}

internal sealed class SystemDesignNodeStyle
{
    private readonly IPen outline;

    /// <summary>
    /// The outline pen reuses the accent brush at ImmutablePen's default thickness.
    /// </summary>
    internal SystemDesignNodeStyle(string accent, string fill)
    {
        Accent = new ImmutableSolidColorBrush(Color.Parse(accent));
        Fill = new ImmutableSolidColorBrush(Color.Parse(fill));
        outline = new ImmutablePen(Accent);
    }

    internal ImmutableSolidColorBrush Accent { get; }
    internal ImmutableSolidColorBrush Fill { get; }
    /// <summary>
    /// Selection ignores the node type: every style returns the same static pen, which is drawn
    /// thicker at 2.5.
    /// </summary>
    internal IPen Outline(bool selected) => selected ? SelectedOutline : outline;
    private static readonly IPen SelectedOutline = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#5B8CFF")), 2.5);
}
