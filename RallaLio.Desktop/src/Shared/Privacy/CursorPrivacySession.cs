using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.Privacy;

/// <summary>
/// Hides the pointer over one window while the privacy service protects its native handle. Close
/// disposes it for good, so Begin cannot restart it afterwards.
/// </summary>
internal sealed class CursorPrivacySession
{
    private static readonly Cursor HiddenCursor = new(StandardCursorType.None);
    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
    private readonly Window window;
    private readonly ICursorPrivacyService cursorPrivacyService;
    private readonly IWindowCursorService? cursorService;
    private readonly Win32Properties.CustomWndProcHookCallback windowProcedureHook;
    private IntPtr protectedWindowHandle;
    private bool isHookRegistered;
    private bool isDisposed;

    public CursorPrivacySession(
        Window window,
        ICursorPrivacyService cursorPrivacyService,
        IWindowCursorService? cursorService = null)
    {
        this.window = window;
        this.cursorPrivacyService = cursorPrivacyService;
        this.cursorService = cursorService;
        // Kept in a field so that Add and Remove receive the same delegate instance.
        windowProcedureHook = HandleWindowMessage;
    }

    public void Begin()
    {
        if (isDisposed)
        {
            return;
        }

        var platformHandle = window.TryGetPlatformHandle();
        var handle = platformHandle?.Handle ?? IntPtr.Zero;
        // There is no native window yet, so nothing is protected and Begin can simply be called
        // again later.
        if (handle == IntPtr.Zero)
        {
            return;
        }
        // Registered even if TryBegin then fails. The hook stays inert while protectedWindowHandle
        // is zero.
        EnsureWindowProcedureHook(platformHandle?.HandleDescriptor);
        if (!cursorPrivacyService.TryBegin(handle))
        {
            window.Cursor = ArrowCursor;
            // The recorded handle is cleared only when it is the one that just failed. A different
            // recorded handle is left for EndCore to release.
            if (protectedWindowHandle == handle)
            {
                protectedWindowHandle = IntPtr.Zero;
            }
            return;
        }
        protectedWindowHandle = handle;
        window.Cursor = HiddenCursor;
        if (isHookRegistered)
        {
            // Native hiding goes only through the hook path. Without the hook, the Avalonia None
            // cursor is all that applies.
            cursorService?.Hide();
        }
    }

    public void Close()
    {
        if (isDisposed)
        {
            return;
        }

        // Protection ends before the hook is removed and isDisposed is set, because EndCore does
        // not check the flag.
        EndCore();
        if (isHookRegistered)
        {
            Win32Properties.RemoveWndProcHookCallback(window, windowProcedureHook);
            isHookRegistered = false;
        }
        isDisposed = true;
    }

    private void EndCore()
    {
        if (protectedWindowHandle != IntPtr.Zero)
        {
            cursorPrivacyService.End(protectedWindowHandle);
            protectedWindowHandle = IntPtr.Zero;
        }
        window.Cursor = ArrowCursor;
    }

    private void EnsureWindowProcedureHook(string? handleDescriptor)
    {
        if (isHookRegistered || cursorService is null ||
            !OperatingSystem.IsWindows() ||
            !string.Equals(handleDescriptor, "HWND", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        Win32Properties.AddWndProcHookCallback(window, windowProcedureHook);
        isHookRegistered = true;
    }

    private IntPtr HandleWindowMessage(
        IntPtr windowHandle,
        uint message,
        IntPtr wParam,
        IntPtr lParam,
        ref bool handled)
    {
        // Returning zero with handled left false lets normal message processing choose the cursor.
        if (isDisposed || protectedWindowHandle == IntPtr.Zero ||
            cursorService is null ||
            !cursorService.TryHandleHiddenMessage(message, out var cursor))
        {
            return IntPtr.Zero;
        }
        handled = true;
        return cursor;
    }
}
