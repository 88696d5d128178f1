using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.Privacy;

/// <summary>
/// Forces the arrow cursor on a window and on every input element in it, so element-level cursors
/// such as a TextBox I-beam are overridden.
/// </summary>
internal sealed class FixedArrowCursorGuard
{
    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);

    private readonly Window window;
    private readonly IWindowCursorService? cursorService;
    /// <summary>
    /// Kept in a field so that Add and Remove receive the same delegate instance.
    /// </summary>
    private readonly Win32Properties.CustomWndProcHookCallback windowProcedureHook;
    private bool isApplyingCursor;
    private bool isHookRegistered;
    private bool isRoutedHandlerRegistered;
    private bool isClosed;

    public FixedArrowCursorGuard(Window window, IWindowCursorService? cursorService = null)
    {
        this.window = window;
        this.cursorService = cursorService;
        windowProcedureHook = HandleWindowMessage;
    }

    /// <summary>
    /// Repeated calls re-pin the tree but register the routed handlers and the hook at most once.
    /// After Close, Start does nothing.
    /// </summary>
    public void Start()
    {
        if (isClosed)
        {
            return;
        }
        // The walk covers only the elements present now. Elements added later are pinned by the
        // pointer and focus handlers when they become an event source.
        PinArrowCursorToVisualTree();

        if (!isRoutedHandlerRegistered)
        {
            // Tunnel before child elements so a local TextBox ibeam cannot win.
            window.AddHandler(InputElement.PointerMovedEvent, HandlePointerMoved,
                RoutingStrategies.Tunnel, handledEventsToo: true);
            window.AddHandler(InputElement.PointerPressedEvent, HandlePointerPressed,
                RoutingStrategies.Tunnel, handledEventsToo: true);
            // Focus events bubble up from the focused element, and that element is the source that
            // gets pinned.
            window.AddHandler(InputElement.GotFocusEvent, HandleGotFocus,
                RoutingStrategies.Bubble, handledEventsToo: true);
            isRoutedHandlerRegistered = true;
        }

        var platformHandle = window.TryGetPlatformHandle();
        // The native hook needs a cursor service and a Win32 HWND. Anywhere else, only
        // Avalonia-level pinning applies.
        if (isHookRegistered || cursorService is null ||
            !OperatingSystem.IsWindows() ||
            !string.Equals(platformHandle?.HandleDescriptor, "HWND",
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Win32Properties.AddWndProcHookCallback(window, windowProcedureHook);
        isHookRegistered = true;
    }

    public void Apply()
    {
        if (isClosed)
        {
            return;
        }
        // The native arrow is pushed only while the hook is registered to answer the matching
        // window messages.
        if (isHookRegistered)
        {
            cursorService?.ApplyArrow();
        }
    }

    public void Close()
    {
        if (isClosed)
        {
            return;
        }
        if (isHookRegistered)
        {
            Win32Properties.RemoveWndProcHookCallback(window, windowProcedureHook);
            isHookRegistered = false;
        }

        if (isRoutedHandlerRegistered)
        {
            window.RemoveHandler(InputElement.PointerMovedEvent, HandlePointerMoved);
            window.RemoveHandler(InputElement.PointerPressedEvent, HandlePointerPressed);
            window.RemoveHandler(InputElement.GotFocusEvent, HandleGotFocus);
            isRoutedHandlerRegistered = false;
        }
        isClosed = true;
    }

    private void HandlePointerMoved(object? sender, PointerEventArgs eventArgs)
    {
        ApplyImmediately(eventArgs.Source as InputElement);
    }

    private void HandlePointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        ApplyImmediately(eventArgs.Source as InputElement);
    }

    private void HandleGotFocus(object? sender, FocusChangedEventArgs eventArgs)
    {
        ApplyImmediately(eventArgs.Source as InputElement);
    }

    private void ApplyImmediately(InputElement? eventSource)
    {
        // The source may not be an InputElement. In that case only the native arrow is reapplied.
        if (eventSource is not null)
        {
            PinArrowCursor(eventSource);
        }
        if (isHookRegistered)
        {
            cursorService?.ApplyArrow();
        }
    }

    private void PinArrowCursorToVisualTree()
    {
        // isApplyingCursor stops a second walk from starting while one is still running.
        if (isClosed || isApplyingCursor)
        {
            return;
        }

        isApplyingCursor = true;
        try
        {
            PinArrowCursor(window);
            foreach (var descendant in window.GetVisualDescendants().OfType<InputElement>())
            {
                PinArrowCursor(descendant);
            }
        }
        finally
        {
            isApplyingCursor = false;
        }
    }

    private static void PinArrowCursor(InputElement element)
    {
        element.Cursor = ArrowCursor;
    }

    private IntPtr HandleWindowMessage(
        IntPtr windowHandle,
        uint message,
        IntPtr wParam,
        IntPtr lParam,
        ref bool handled)
    {
        // After Close, any messages still delivered fall through to default handling.
        if (isClosed)
        {
            return IntPtr.Zero;
        }
        if (cursorService?.TryHandleArrowMessage(message, out var cursor) == true)
        {
            handled = true;
            return cursor;
        }
        return IntPtr.Zero;
    }
}
