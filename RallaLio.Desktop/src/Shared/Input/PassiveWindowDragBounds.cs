using Avalonia;

namespace RallaLio.Desktop.Shared.Input;

/// <summary>
/// Captures the live top-level bounds that must remain stable while an empty titlebar drag is handed to native
/// platform resizing. Coordinates follow the platform top-left screen convention.
/// </summary>
internal readonly record struct PassiveWindowDragBounds(PixelPoint Position, Size Size);
