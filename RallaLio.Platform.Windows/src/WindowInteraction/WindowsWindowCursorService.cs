using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.WindowInteraction;

/// <summary>
/// Answers WM_SETCURSOR for a window whose cursor is pinned to the arrow or hidden, so the system
/// never shows the class cursor in between.
/// </summary>
internal sealed class WindowsWindowCursorService : IWindowCursorService
{
    private readonly IWindowsCursorNative native;

    public WindowsWindowCursorService()
        : this(new WindowsCursorNative())
    {
    }

    internal WindowsWindowCursorService(IWindowsCursorNative native)
    {
        this.native = native;
    }

    public void ApplyArrow() => native.ApplyArrow();

    public void Hide() => native.Hide();

    public bool TryHandleArrowMessage(uint message, out nint result) =>
        TryHandleSetCursor(message, native.ApplyArrow, out result);

    public bool TryHandleHiddenMessage(uint message, out nint result) =>
        TryHandleSetCursor(message, native.Hide, out result);

    /// <summary>Returning TRUE from WM_SETCURSOR stops further cursor processing.</summary>
    private static bool TryHandleSetCursor(uint message, Action apply, out nint result)
    {
        result = 0;
        if (message != User32.WM_SETCURSOR)
        {
            return false;
        }

        apply();
        result = 1;
        return true;
    }
}
