/*
 * Shows or hides the application's Dock icon through an export of a native library and reports
 * success as a bool. The public constructor binds a delegate that returns false when not on macOS
 * and otherwise counts a native return of 1 as success. The internal constructor accepts any
 * delegate in its place.
 */
using System.Runtime.InteropServices;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.WindowInteraction;

public sealed class MacOSApplicationDockService : IApplicationDockService
{
    private readonly Func<bool, bool> setVisible;

    public MacOSApplicationDockService()
        : this(static visible
            => OperatingSystem.IsMacOS() && IBApplicationSetDockVisible(visible ? 1 : 0) == 1)
    {
    }

    internal MacOSApplicationDockService(Func<bool, bool> setVisible)
    {
        this.setVisible = setVisible;
    }

    public bool TrySetVisible(bool visible)
    {
        // Failing to load or bind the native library, or a platform refusal, becomes false instead
        // of escaping. Any other exception still propagates to the caller.
        try
        {
            return setVisible(visible);
        }
        catch (Exception ex) when (
            ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    [DllImport("RallaLioMac", EntryPoint = "IBApplicationSetDockVisible", CallingConvention = CallingConvention.Cdecl)]
    private static extern int IBApplicationSetDockVisible(int visible);
}
