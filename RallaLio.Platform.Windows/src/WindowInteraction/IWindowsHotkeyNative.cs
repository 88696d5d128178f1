/*
 * Declares registering and unregistering a hotkey by window handle and id, using modifier and
 * virtual-key codes, with each call reporting success.
 */
using Microsoft.Extensions.Logging;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.Telemetry;

namespace RallaLio.Platform.Windows.WindowInteraction;

internal interface IWindowsHotkeyNative
{
    bool Register(nint windowHandle, int id, uint modifiers, uint virtualKey);
    bool Unregister(nint windowHandle, int id);
}
