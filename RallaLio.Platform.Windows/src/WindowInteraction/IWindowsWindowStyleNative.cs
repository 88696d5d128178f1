/*
 * Declares reading and writing a window's extended style as a uint, and refreshing the window's
 * frame without activating it.
 */
using Microsoft.Extensions.Logging;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.Telemetry;

namespace RallaLio.Platform.Windows.WindowInteraction;

internal interface IWindowsWindowStyleNative
{
    uint GetExtendedStyle(nint windowHandle);
    void SetExtendedStyle(nint windowHandle, uint style);
    void RefreshFrameWithoutActivation(nint windowHandle);
}
