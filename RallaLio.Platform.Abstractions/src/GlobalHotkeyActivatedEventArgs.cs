/*
 * Event data raised when a global hotkey fires, carrying the window handle and the numeric hotkey
 * id, both fixed at construction.
 */
namespace RallaLio.Platform.Abstractions;

using System;

public sealed class GlobalHotkeyActivatedEventArgs : EventArgs
{
    public GlobalHotkeyActivatedEventArgs(
        nint windowHandle,
        int id)
    {
        WindowHandle = windowHandle;
        Id = id;
    }

    public nint WindowHandle { get; }

    public int Id { get; }
}
