/*
 * Moves a window by dragging, or resizes it from an edge or corner, by writing its Position and,
 * for a resize, its Width and Height. TryBeginMove and TryBeginResize share TryBegin, which takes
 * a snapshot of the pointer's screen point, the position, the client size and the render scaling,
 * then captures the pointer. Window-level handlers turn each move into bounds through Calculate.
 * For a resize, Calculate converts the physical pointer offset into logical size and converts the
 * size change back into physical position. Release, capture loss, or the window becoming hidden,
 * disabled or non-normal ends the session through Cancel, and closing the window disposes the
 * controller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RallaLio.Desktop.Shared.Input;

internal sealed class PassiveWindowDragController : IDisposable
{
    private readonly Window window;
    private IPointer? pointer;
    private Control? captureTarget;
    private PixelPoint startPointer;
    private PixelPoint startPosition;
    private Size startSize;
    /// <summary>
    /// Kept from the press, so a scaling change during the drag does not alter how the pointer
    /// offset maps to size.
    /// </summary>
    private double startScaling;
    /// <summary>
    /// Null means a move; a value means a resize from that edge.
    /// </summary>
    private WindowEdge? resizeEdge;
    private bool applying;
    private bool disposed;

    internal PassiveWindowDragController(Window window)
    {
        this.window = window;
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

    internal bool IsDragging => pointer is not null;

    internal bool TryBeginMove(PointerPressedEventArgs args)
    {
        return TryBegin(null, args);
    }

    internal bool TryBeginResize(WindowEdge edge, PointerPressedEventArgs args)
    {
        // An undefined edge is refused here, because Calculate would throw on it during the first
        // move.
        return Enum.IsDefined(edge) && TryBegin(edge, args);
    }

    private bool TryBegin(WindowEdge? edge, PointerPressedEventArgs args)
    {
        // CanResize is checked only for a resize, so a non-resizable window can still be moved.
        if (disposed
            || !window.IsVisible
            || !window.IsEnabled
            || window.WindowState != WindowState.Normal
            || edge is not null && !window.CanResize
            || !args.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
        {
            return false;
        }

        Cancel();
        var size = window.ClientSize;
        var scaling = window.RenderScaling;
        if (!IsPositiveFinite(size.Width) || !IsPositiveFinite(size.Height)
            || !IsPositiveFinite(scaling))
        {
            return false;
        }

        startPointer = window.PointToScreen(args.GetPosition(window));
        startPosition = window.Position;
        startSize = size;
        startScaling = scaling;
        resizeEdge = edge;
        pointer = args.Pointer;
        captureTarget = args.Source as Control ?? window;
        captureTarget.AddHandler(
            InputElement.PointerCaptureLostEvent,
            HandleCaptureLost,
            RoutingStrategies.Direct | RoutingStrategies.Tunnel,
            handledEventsToo: true);
        pointer.Capture(captureTarget);
        // The null check is there because a capture-lost event raised during Capture can run
        // Cancel and clear pointer.
        if (pointer?.Captured != captureTarget)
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

        if (!ReferenceEquals(pointer.Captured, captureTarget)
            || !args.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
        {
            Cancel();
            return;
        }

        var point = window.PointToScreen(args.GetPosition(window));
        var bounds = Calculate(
            startPosition,
            startSize,
            resizeEdge,
            new Vector(point.X - startPointer.X, point.Y - startPointer.Y),
            startScaling,
            new Size(window.MinWidth, window.MinHeight),
            new Size(window.MaxWidth, window.MaxHeight));
        applying = true;
        try
        {
            // A move writes only Position; the size is left as it is.
            if (resizeEdge is not null)
            {
                window.Width = bounds.Size.Width;
                window.Height = bounds.Size.Height;
            }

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
        // Only the release of the left button, the one that started the session, ends it; releases
        // of other buttons are ignored.
        if (pointer is null || !ReferenceEquals(args.Pointer, pointer)
            || args.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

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
        // Losing CanResize cancels only a resize session; a move carries on.
        if (args.Property == Visual.IsVisibleProperty && !window.IsVisible
            || args.Property == InputElement.IsEnabledProperty && !window.IsEnabled
            || args.Property == Window.WindowStateProperty
            && window.WindowState != WindowState.Normal
            || args.Property == Window.CanResizeProperty && !window.CanResize
            && resizeEdge is not null)
        {
            Cancel();
        }
    }

    private void HandleClosed(object? sender, EventArgs args)
    {
        Dispose();
    }

    private void Cancel()
    {
        var previousPointer = pointer;
        var previousTarget = captureTarget;
        pointer = null;
        captureTarget = null;
        // Cleared so the next session starts as a move unless TryBegin sets an edge again.
        resizeEdge = null;
        previousTarget?.RemoveHandler(
            InputElement.PointerCaptureLostEvent,
            HandleCaptureLost);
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
    /// A pure function: the delta is in physical pixels, and size, minimum and maximum are logical.
    /// It throws on an undefined edge, on a size or delta that is not finite, and on a size or
    /// scaling that is not positive.
    /// </summary>
    internal static PassiveWindowDragBounds Calculate(
        PixelPoint position,
        Size size,
        WindowEdge? edge,
        Vector physicalDelta,
        double scaling,
        Size minimum,
        Size maximum)
    {
        if (edge is { } definedEdge && !Enum.IsDefined(definedEdge))
        {
            throw new ArgumentOutOfRangeException(nameof(edge));
        }

        if (!IsPositiveFinite(size.Width) || !IsPositiveFinite(size.Height)
            || !double.IsFinite(physicalDelta.X) || !double.IsFinite(physicalDelta.Y))
        {
            throw new ArgumentOutOfRangeException(
                nameof(size), "Drag geometry must be finite with positive dimensions.");
        }

        if (!IsPositiveFinite(scaling))
        {
            throw new ArgumentOutOfRangeException(nameof(scaling));
        }

        if (edge is null)
        {
            // Example of a move: position (100,100) with a delta of (30,-10) gives (130,90), and
            // the size is unchanged.
            return new PassiveWindowDragBounds(
                new PixelPoint(
                    ToCoordinate(position.X + physicalDelta.X),
                    ToCoordinate(position.Y + physicalDelta.Y)), size);
        }

        var touchesWest = edge is WindowEdge.West or WindowEdge.NorthWest or WindowEdge.SouthWest;
        var touchesEast = edge is WindowEdge.East or WindowEdge.NorthEast or WindowEdge.SouthEast;
        var touchesNorth = edge is WindowEdge.North or WindowEdge.NorthWest or WindowEdge.NorthEast;
        var touchesSouth = edge is WindowEdge.South or WindowEdge.SouthWest or WindowEdge.SouthEast;
        var horizontal = touchesWest || touchesEast;
        var vertical = touchesNorth || touchesSouth;
        // Example: scaling 2, West edge, position.X 200, width 400 and a physical delta of +100
        // give a logical delta of 50, so the width becomes 350.
        var logicalDeltaX = physicalDelta.X / scaling;
        var logicalDeltaY = physicalDelta.Y / scaling;
        var width = horizontal
            ? Constrain(
                size.Width + (touchesWest ? -logicalDeltaX : logicalDeltaX),
                minimum.Width,
                maximum.Width)
            : size.Width;
        var height = vertical
            ? Constrain(
                size.Height + (touchesNorth ? -logicalDeltaY : logicalDeltaY),
                minimum.Height,
                maximum.Height)
            : size.Height;
        // Continuing the example: X becomes 200 + 50*2 = 300, and the right edge stays at 1000
        // physical pixels (200+800 before, 300+700 after).
        var x = touchesWest ? position.X + (size.Width - width) * scaling : position.X;
        var y = touchesNorth ? position.Y + (size.Height - height) * scaling : position.Y;
        return new PassiveWindowDragBounds(
            new PixelPoint(ToCoordinate(x), ToCoordinate(y)),
            new Size(width, height));
    }

    private static bool IsPositiveFinite(double value)
    {
        return double.IsFinite(value) && value > 0;
    }

    private static double Constrain(double size, double minimum, double maximum)
    {
        // Same rules as the resize controller: the minimum is at least 1, and a maximum that is
        // not finite means no upper limit.
        minimum = double.IsFinite(minimum) ? Math.Max(1, minimum) : 1;
        maximum = double.IsFinite(maximum) ? Math.Max(minimum, maximum) : double.MaxValue;
        return Math.Clamp(size, minimum, maximum);
    }

    private static int ToCoordinate(double value)
    {
        // Rounding, then clamping to the int range, keeps the cast defined for very large values.
        return (int)Math.Clamp(
            Math.Round(value), int.MinValue, int.MaxValue);
    }
}
