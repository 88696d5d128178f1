using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RallaLio.Platform.Windows.Telemetry;

namespace RallaLio.Platform.Windows.WindowInteraction;

/// <summary>RegisterHotKey on the window's thread; WM_HOTKEY then arrives in that window's procedure.</summary>
internal sealed class WindowsHotkeyNative(ILogger? logger = null) : IWindowsHotkeyNative
{
    /// <summary>Holding the keys down does not repeat the activation.</summary>
    private const uint MOD_NOREPEAT = 0x4000;
    private readonly ILogger logger = logger ?? NullLogger.Instance;

    public bool Register(nint windowHandle, int id, uint modifiers, uint virtualKey)
    {
        if (User32.RegisterHotKey(windowHandle, id, modifiers | MOD_NOREPEAT, virtualKey))
            return true;
        // 1409 (ERROR_HOTKEY_ALREADY_REGISTERED) means another application owns the shortcut.
        WindowsNativeTelemetry.NativeCallFailed(logger, nameof(User32.RegisterHotKey), Marshal.GetLastPInvokeError());
        return false;
    }

    public bool Unregister(nint windowHandle, int id) => User32.UnregisterHotKey(windowHandle, id);
}

internal sealed class WindowsCursorNative : IWindowsCursorNative
{
    private const int IDC_ARROW = 32512;

    public void ApplyArrow() => User32.SetCursor(User32.LoadCursor(0, IDC_ARROW));

    public void Hide() => User32.SetCursor(0);
}

/// <summary>
/// Failures surface as Win32Exception carrying the Win32 error, which the desktop records by code.
/// </summary>
internal sealed class WindowsWindowStyleNative : IWindowsWindowStyleNative
{
    private const int GWL_EXSTYLE = -20;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;
    private const uint SWP_NOOWNERZORDER = 0x0200;

    public uint GetExtendedStyle(nint windowHandle)
    {
        var style = Environment.Is64BitProcess
            ? User32.GetWindowLongPtr64(windowHandle, GWL_EXSTYLE)
            : User32.GetWindowLong32(windowHandle, GWL_EXSTYLE);
        // Zero is also a valid style, so only a zero with an error set is a failure.
        ThrowIfFailed(style == 0);
        return unchecked((uint)style);
    }

    public void SetExtendedStyle(nint windowHandle, uint style)
    {
        // The call returns the previous style, so zero with no error is success as well.
        var previous = Environment.Is64BitProcess
            ? User32.SetWindowLongPtr64(windowHandle, GWL_EXSTYLE, unchecked((nint)style))
            : User32.SetWindowLong32(windowHandle, GWL_EXSTYLE, unchecked((int)style));
        ThrowIfFailed(previous == 0);
    }

    /// <summary>Style changes take effect only after SWP_FRAMECHANGED; the window keeps its place and focus.</summary>
    public void RefreshFrameWithoutActivation(nint windowHandle)
    {
        if (!User32.SetWindowPos(windowHandle, 0, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOOWNERZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    private static void ThrowIfFailed(bool zeroResult)
    {
        var error = Marshal.GetLastPInvokeError();
        if (zeroResult && error != 0)
            throw new Win32Exception(error);
    }
}
