using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.WindowInteraction;

/// <summary>
/// Keeps an overlay from taking focus when it is clicked. The callbacks receive a point in the
/// window's client area in physical pixels and answer whether a passive (non-text) target is
/// there; a passive target is served without activation, anything else activates the window.
/// </summary>
internal sealed class WindowsWindowActivationService : IWindowActivationService
{
    internal const uint WS_EX_NOACTIVATE = 0x08000000;
    private const nint MA_ACTIVATE = 1;
    private const nint MA_NOACTIVATE = 3;
    private const nint PA_ACTIVATE = 1;
    private const nint PA_NOACTIVATE = 3;
    private const uint GA_ROOT = 2;
    private readonly IWindowsWindowStyleNative native;

    public WindowsWindowActivationService()
        : this(new WindowsWindowStyleNative())
    {
    }

    internal WindowsWindowActivationService(IWindowsWindowStyleNative native)
    {
        this.native = native;
    }

    public (uint Style, uint ExtendedStyle) ConfigurePassiveActivationStyle(uint style, uint extendedStyle, bool passive) =>
        (style, passive ? extendedStyle | WS_EX_NOACTIVATE : extendedStyle & ~WS_EX_NOACTIVATE);

    /// <summary>Throws Win32Exception when the style cannot be read or written.</summary>
    public void ApplyPassiveActivation(nint windowHandle, bool passive)
    {
        var current = native.GetExtendedStyle(windowHandle);
        var updated = ConfigurePassiveActivationStyle(0, current, passive).ExtendedStyle;
        if (updated == current)
        {
            return;
        }

        native.SetExtendedStyle(windowHandle, updated);
        native.RefreshFrameWithoutActivation(windowHandle);
    }

    /// <summary>
    /// The press is swallowed and handed to dispatch with a continuation that replays it as a
    /// WM_MOUSEMOVE at the same point, which the caller turns into the press without the
    /// activation a real button-down would bring.
    /// </summary>
    public bool TryDispatchPassiveMousePress(
        nint windowHandle,
        uint message,
        nint wordParameter,
        nint messageParameter,
        Func<int, int, bool> isPassiveTargetAtClientPoint,
        Action<WindowMouseButton, Action> dispatch)
    {
        WindowMouseButton? button = message switch
        {
            User32.WM_LBUTTONDOWN => WindowMouseButton.Left,
            User32.WM_RBUTTONDOWN => WindowMouseButton.Right,
            User32.WM_MBUTTONDOWN => WindowMouseButton.Middle,
            User32.WM_XBUTTONDOWN => User32.HighWord(wordParameter) switch
            {
                1 => WindowMouseButton.XButton1,
                2 => WindowMouseButton.XButton2,
                _ => null
            },
            _ => null
        };
        // Client coordinates of a button message are the signed words of lParam.
        if (button is null ||
            !isPassiveTargetAtClientPoint(User32.LowWord(messageParameter), User32.HighWord(messageParameter)))
        {
            return false;
        }

        // The low word of wParam holds the MK_ key state, which WM_MOUSEMOVE carries the same way.
        var keyState = wordParameter & 0xFFFF;
        dispatch(button.Value, () => User32.SendMessage(windowHandle, User32.WM_MOUSEMOVE, keyState, messageParameter));
        return true;
    }

    /// <summary>
    /// WM_MOUSEACTIVATE does not carry the point, so the message position is taken and mapped
    /// into the top-level window under it.
    /// </summary>
    public bool TryHandleMouseActivation(
        uint message,
        nint messageParameter,
        Func<int, int, bool> isPassiveTargetAtClientPoint,
        out nint result)
    {
        result = 0;
        if (message != User32.WM_MOUSEACTIVATE)
        {
            return false;
        }

        var position = (nint)User32.GetMessagePos();
        var point = new User32.POINT { X = User32.LowWord(position), Y = User32.HighWord(position) };
        var window = User32.GetAncestor(User32.WindowFromPoint(point), GA_ROOT);
        if (window == 0 || !User32.ScreenToClient(window, ref point))
        {
            return false;
        }

        result = isPassiveTargetAtClientPoint(point.X, point.Y) ? MA_NOACTIVATE : MA_ACTIVATE;
        return true;
    }

    /// <summary>WM_POINTERACTIVATE names the pointer in the low word of wParam; its info gives the point and window.</summary>
    public bool TryHandlePointerActivation(
        uint message,
        nint wordParameter,
        Func<int, int, bool> isPassiveTargetAtClientPoint,
        out nint result)
    {
        result = 0;
        if (message != User32.WM_POINTERACTIVATE ||
            !User32.GetPointerInfo((uint)(wordParameter & 0xFFFF), out var pointer))
        {
            return false;
        }

        var point = pointer.PtPixelLocation;
        var window = User32.GetAncestor(pointer.HwndTarget, GA_ROOT);
        if (window == 0 || !User32.ScreenToClient(window, ref point))
        {
            return false;
        }

        result = isPassiveTargetAtClientPoint(point.X, point.Y) ? PA_NOACTIVATE : PA_ACTIVATE;
        return true;
    }
}
