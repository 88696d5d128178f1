/*
 * Lets the user resize a window by dragging one of its edges or corners, by writing the window's
 * Width, Height and Position directly. TryBegin takes a snapshot of the pointer's screen point,
 * the window position and the client size, then captures the pointer on the pressed control.
 * Window-level moved and released handlers then recompute the bounds through Calculate from the
 * total pointer offset since the press. The session ends through Cancel when the button is
 * released, capture is lost, or the window becomes hidden, non-normal or non-resizable. Closing
 * the window disposes the controller and unhooks every handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RallaLio.Desktop.Shared.Input;

internal sealed class MacOSWindowResizeController : IDisposable
{
    private readonly Window window;
    /// <summary>
    /// Non-null only while a resize is active; it backs IsResizing and filters out events from
    /// other pointers.
    /// </summary>
    private IPointer? pointer;
    private Control? captureTarget;
    /// <summary>
    /// Each move is measured against these start values, so the offset is cumulative and rounding
    /// from earlier moves never adds up.
    /// </summary>
    private PixelPoint startPointer;
    private PixelPoint startPosition;
    private Size startSize;
    private WindowEdge edge;
    private bool disposed;
    /// <summary>
    /// Set while the new bounds are being written, so a pointer-moved event that arrives during
    /// those writes is ignored and does not recompute from a half-applied window.
    /// </summary>
    private bool applying;

    internal MacOSWindowResizeController(Window window)
    {
        this.window = window;
        // handledEventsToo lets moves and releases reach this handler even when a child control
        // has already marked them handled.
        window.AddHandler(
            InputElement.PointerMovedEvent,
            HandleMoved,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        window.AddHandler(
            InputElement.PointerReleasedEvent,
            HandleReleased,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        window.PropertyChanged += HandlePropertyChanged;
        window.Closed += HandleClosed;
    }

    internal bool IsResizing => pointer is not null;

    internal bool TryBegin(WindowEdge resizeEdge, PointerPressedEventArgs args)
    {
        if (disposed
            || !window.CanResize
            || window.WindowState != WindowState.Normal
            || !Enum.IsDefined(resizeEdge)
            || !args.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
        {
            return false;
        }

        // Ends any earlier session, releasing its capture and its capture-lost handler, before the
        // start fields are overwritten.
        Cancel();
        var size = window.ClientSize;
        // Rejects a size that Calculate would throw on during the first move.
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height)
            || size.Width <= 0 || size.Height <= 0)
        {
            return false;
        }

        // The pointer is kept in screen coordinates because the window itself moves on west and
        // north drags, which would shift window-relative positions.
        startPointer = window.PointToScreen(args.GetPosition(window));
        startPosition = window.Position;
        startSize = size;
        edge = resizeEdge;
        pointer = args.Pointer;
        // Falls back to the window when the press came from a source that is not a Control.
        captureTarget = args.Source as Control ?? window;
        captureTarget.AddHandler(
            InputElement.PointerCaptureLostEvent,
            HandleCaptureLost,
            RoutingStrategies.Direct | RoutingStrategies.Tunnel,
            handledEventsToo: true);
        pointer.Capture(captureTarget);
        // If capture did not take, or was lost at once (which cancels), the state stored above is
        // rolled back and the press is left unhandled for other handlers.
        if (pointer is null || pointer.Captured != captureTarget)
        {
            Cancel();
            return false;
        }

        args.Handled = true;
        return true;
    }

    private void HandleMoved(object? sender, PointerEventArgs args)
    {
        if (applying || pointer is null || !ReferenceEquals(args.Pointer, pointer))
        {
            return;
        }

        // Capture has moved elsewhere without a capture-lost event reaching this controller.
        if (!ReferenceEquals(pointer.Captured, captureTarget))
        {
            Cancel();
            return;
        }

        // The button came up without a matching release reaching this handler.
        if (!args.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
        {
            Cancel();
            return;
        }

        var point = window.PointToScreen(args.GetPosition(window));
        // Example: with the West edge, position.X 100, width 800 and a delta of +50, the width
        // becomes 750 and X becomes 150. If MinWidth is 780, the width is 780 and X is 120, so the
        // right edge stays at 900.
        var bounds = Calculate(
            startPosition,
            startSize,
            edge,
            new Vector(point.X - startPointer.X, point.Y - startPointer.Y),
            new Size(window.MinWidth, window.MinHeight),
            new Size(window.MaxWidth, window.MaxHeight));
        applying = true;
        try
        {
            window.Width = bounds.Size.Width;
            window.Height = bounds.Size.Height;
            if (window.Position != bounds.Position)
            {
                window.Position = bounds.Position;
            }
        }
        finally
        {
            applying = false;
        }

        args.Handled = true;
    }

    private void HandleReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (pointer is null || !ReferenceEquals(args.Pointer, pointer))
        {
            return;
        }

        // The session is dropped, but the release is left unhandled because this controller no
        // longer owns the capture.
        if (!ReferenceEquals(pointer.Captured, captureTarget))
        {
            Cancel();
            return;
        }

        Cancel();
        args.Handled = true;
    }

    private void HandleCaptureLost(object? sender, PointerCaptureLostEventArgs args)
    {
        if (pointer is not null && ReferenceEquals(args.Pointer, pointer))
        {
            Cancel();
        }
    }

    private void HandlePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // && binds tighter than ||, so each line pairs a property with the condition on its new
        // value.
        if (args.Property == Visual.IsVisibleProperty && !window.IsVisible
            || args.Property == Window.WindowStateProperty
            && window.WindowState != WindowState.Normal
            || args.Property == Window.CanResizeProperty && !window.CanResize)
        {
            Cancel();
        }
    }

    private void HandleClosed(object? sender, EventArgs args)
    {
        Dispose();
    }

    /// <summary>
    /// The fields are cleared before capture is released, so a capture-lost event raised by
    /// Capture(null) finds pointer null and does not re-enter. Calling this with no active session
    /// does nothing.
    /// </summary>
    internal void Cancel()
    {
        var previousPointer = pointer;
        var previousTarget = captureTarget;
        pointer = null;
        captureTarget = null;
        previousTarget?.RemoveHandler(
            InputElement.PointerCaptureLostEvent,
            HandleCaptureLost);
        // Releases capture only when it still belongs to this session's target, so capture taken
        // by another control is left alone.
        if (previousPointer is not null && previousTarget is not null
            && ReferenceEquals(previousPointer.Captured, previousTarget))
        {
            previousPointer.Capture(null);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        Cancel();
        window.RemoveHandler(InputElement.PointerMovedEvent, HandleMoved);
        window.RemoveHandler(InputElement.PointerReleasedEvent, HandleReleased);
        window.PropertyChanged -= HandlePropertyChanged;
        window.Closed -= HandleClosed;
    }

    /// <summary>
    /// A pure function: it throws on an undefined edge or on size and delta values that are not
    /// finite, and it returns the new position and size.
    /// </summary>
    internal static MacOSResizeBounds Calculate(
        PixelPoint position,
        Size size,
        WindowEdge edge,
        Vector delta,
        Size minimum,
        Size maximum)
    {
        if (!Enum.IsDefined(edge))
        {
            throw new ArgumentOutOfRangeException(nameof(edge));
        }

        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height)
            || size.Width <= 0 || size.Height <= 0
            || !double.IsFinite(delta.X) || !double.IsFinite(delta.Y))
        {
            throw new ArgumentOutOfRangeException(
                nameof(size), "Resize geometry must be finite and positive.");
        }

        // A corner sets two flags, one horizontal and one vertical; a plain side sets one, and its
        // other axis keeps the start size.
        var touchesWest = edge is WindowEdge.West or WindowEdge.NorthWest or WindowEdge.SouthWest;
        var touchesEast = edge is WindowEdge.East or WindowEdge.NorthEast or WindowEdge.SouthEast;
        var touchesNorth = edge is WindowEdge.North or WindowEdge.NorthWest or WindowEdge.NorthEast;
        var touchesSouth = edge is WindowEdge.South or WindowEdge.SouthWest or WindowEdge.SouthEast;
        var horizontal = touchesWest || touchesEast;
        var vertical = touchesNorth || touchesSouth;
        var width = horizontal
            ? Constrain(
                size.Width + (touchesWest ? -delta.X : delta.X),
                minimum.Width,
                maximum.Width)
            : size.Width;
        var height = vertical
            ? Constrain(
                size.Height + (touchesNorth ? -delta.Y : delta.Y),
                minimum.Height,
                maximum.Height)
            : size.Height;
        // For west and north drags, the position shifts by the change in size, which keeps the
        // opposite edge fixed.
        var x = touchesWest ? position.X + size.Width - width : position.X;
        var y = touchesNorth ? position.Y + size.Height - height : position.Y;
        return new MacOSResizeBounds(
            new PixelPoint(ToCoordinate(x), ToCoordinate(y)),
            new Size(width, height));
    }

    private static double Constrain(double size, double minimum, double maximum)
    {
        // The minimum is at least 1, or 1 when it is not finite. An infinite or NaN maximum means
        // no upper limit, and a maximum below the minimum is raised to it. For example, min 0 with
        // max infinity clamps to [1, double.MaxValue].
        minimum = double.IsFinite(minimum) ? Math.Max(1, minimum) : 1;
        maximum = double.IsFinite(maximum) ? Math.Max(minimum, maximum) : double.MaxValue;
        return Math.Clamp(size, minimum, maximum);
    }

    private static int ToCoordinate(double value)
    {
        // The value is rounded, then clamped to the int range before the cast, because C# leaves
        // the result of an out-of-range double-to-int cast unspecified.
        return (int)Math.Clamp(
            Math.Round(value), int.MinValue, int.MaxValue);
    }
}

internal readonly record struct MacOSResizeBounds(PixelPoint Position, Size Size);
