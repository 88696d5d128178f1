using Microsoft.Extensions.Logging;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.WindowInteraction;

/// <summary>
/// Registers shortcuts for a window with RegisterHotKey; the window procedure asks
/// IsActivationMessage whether a WM_HOTKEY is one of them. Called on the window's UI thread.
/// </summary>
internal sealed class WindowsGlobalHotkeyService : IGlobalHotkeyService
{
    /// <summary>Applications may use ids 0x0000 to 0xBFFF; higher ids belong to shared DLLs.</summary>
    private const int MaximumApplicationId = 0xBFFF;
    private readonly IWindowsHotkeyNative native;
    private readonly HashSet<(nint Window, int Id)> registrations = [];

    public WindowsGlobalHotkeyService(ILogger<WindowsGlobalHotkeyService> logger)
        : this(new WindowsHotkeyNative(logger))
    {
    }

    internal WindowsGlobalHotkeyService(IWindowsHotkeyNative native)
    {
        this.native = native;
    }

    public bool TryRegister(nint windowHandle, int id, GlobalHotkeyGesture gesture)
    {
        ArgumentNullException.ThrowIfNull(gesture);
        // A duplicate (window, id) is rejected rather than replaced, as on macOS.
        if (windowHandle == nint.Zero || id is < 0 or > MaximumApplicationId ||
            registrations.Contains((windowHandle, id)) ||
            !TryGetVirtualKey(gesture.Key, out var virtualKey) ||
            !TryGetModifiers(gesture.Modifiers, out var modifiers) ||
            !native.Register(windowHandle, id, modifiers, virtualKey))
        {
            return false;
        }

        registrations.Add((windowHandle, id));
        return true;
    }

    public void Unregister(nint windowHandle, int id)
    {
        if (registrations.Remove((windowHandle, id)))
        {
            native.Unregister(windowHandle, id);
        }
    }

    /// <summary>WM_HOTKEY carries the registration id in wParam.</summary>
    public bool IsActivationMessage(nint windowHandle, uint message, nint parameter, int id) =>
        message == User32.WM_HOTKEY && parameter == id && registrations.Contains((windowHandle, id));

    internal static bool TryGetModifiers(GlobalHotkeyModifiers modifiers, out uint nativeModifiers)
    {
        nativeModifiers = 0;
        const GlobalHotkeyModifiers supported = GlobalHotkeyModifiers.Alt | GlobalHotkeyModifiers.Control |
            GlobalHotkeyModifiers.Shift | GlobalHotkeyModifiers.Command;
        // At least one modifier is required, so a plain key is never taken from every application.
        if ((modifiers & ~supported) != 0 || modifiers == GlobalHotkeyModifiers.None)
        {
            return false;
        }

        // MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8: Control | Shift gives 6.
        if (modifiers.HasFlag(GlobalHotkeyModifiers.Alt)) nativeModifiers |= 0x1;
        if (modifiers.HasFlag(GlobalHotkeyModifiers.Control)) nativeModifiers |= 0x2;
        if (modifiers.HasFlag(GlobalHotkeyModifiers.Shift)) nativeModifiers |= 0x4;
        if (modifiers.HasFlag(GlobalHotkeyModifiers.Command)) nativeModifiers |= 0x8;
        return true;
    }

    /// <summary>Maps Avalonia key names, case-insensitively, to Windows virtual-key codes.</summary>
    internal static bool TryGetVirtualKey(string key, out uint virtualKey)
    {
        var name = key?.ToUpperInvariant() ?? "";
        virtualKey = name switch
        {
            // A to Z share their codes with the ASCII capitals, D0 to D9 with the digits.
            [var letter] when letter is >= 'A' and <= 'Z' => letter,
            ['D', var digit] when digit is >= '0' and <= '9' => digit,
            ['F', ..] when int.TryParse(name.AsSpan(1), out var number) && number is >= 1 and <= 24 => 0x6Fu + (uint)number,
            "BACK" => 0x08,
            "TAB" => 0x09,
            "ENTER" or "RETURN" => 0x0D,
            "ESCAPE" => 0x1B,
            "SPACE" => 0x20,
            "PRIOR" or "PAGEUP" => 0x21,
            "NEXT" or "PAGEDOWN" => 0x22,
            "END" => 0x23,
            "HOME" => 0x24,
            "LEFT" => 0x25,
            "UP" => 0x26,
            "RIGHT" => 0x27,
            "DOWN" => 0x28,
            "INSERT" => 0x2D,
            "DELETE" => 0x2E,
            _ => uint.MaxValue
        };
        return virtualKey != uint.MaxValue;
    }
}
