namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>Read-only card of the design details (a table, an endpoint or a load estimate).</summary>
public sealed record DesignDetailCard(string Id, string Header, string Context, string Description, bool Locked,
    IReadOnlyList<DesignDetailGroup> Groups);

public sealed record DesignDetailGroup(string Header, IReadOnlyList<DesignDetailRow> Rows);

/// <summary>IsAssumption marks a value that still needs confirmation; the view tints it.</summary>
public sealed record DesignDetailRow(string Name, string Value, string? Description = null, bool IsAssumption = false);
