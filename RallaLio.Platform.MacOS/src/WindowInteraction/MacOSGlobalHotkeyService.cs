/*
 * Registers system-wide keyboard shortcuts through a native hotkey layer and raises Activated when
 * one fires. TryRegister converts the gesture's key name and modifiers to Carbon codes and assigns
 * a process-wide native id. It stores that id under the window and caller id. Each native callback
 * routes through OnActivated, which drops activations for registrations that were removed,
 * replaced or disposed. Unregister and Dispose release native registrations, and after Dispose no
 * new registration succeeds.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.WindowInteraction;

public sealed class MacOSGlobalHotkeyService : IGlobalHotkeyService, IDisposable
{
    private readonly IMacOSHotkeyNative native;
    /// <summary>
    /// Maps each (window, caller id) pair to the native id handed to the native layer. A pair can
    /// be registered only once until it is unregistered.
    /// </summary>
    private readonly Dictionary<(nint Window, int Id), uint> registrations = [];
    /// <summary>
    /// Static so ids stay distinct across every instance in the process. Interlocked makes each
    /// increment atomic.
    /// </summary>
    private static int nextRegistrationId;
    private bool disposed;

    public MacOSGlobalHotkeyService()
        : this(new MacOSHotkeyNative())
    {
    }

    internal MacOSGlobalHotkeyService(IMacOSHotkeyNative native)
    {
        this.native = native;
    }

    public event EventHandler<GlobalHotkeyActivatedEventArgs>? Activated;

    public bool TryRegister(nint windowHandle, int id, GlobalHotkeyGesture gesture)
    {
        // A null gesture throws rather than returning false.
        ArgumentNullException.ThrowIfNull(gesture);
        // Returns false without any native call in these cases: after disposal, for a zero handle,
        // for a negative id, for a pair already registered, for an unknown key name, or for an
        // empty or unsupported modifier set.
        if (disposed || windowHandle == nint.Zero || id < 0 ||
            registrations.ContainsKey((windowHandle, id)) ||
            !TryGetKeyCode(gesture.Key, out var keyCode) ||
            !TryGetCarbonModifiers(gesture.Modifiers, out var modifiers))
        {
            return false;
        }

        // The counter wraps from int.MaxValue to negative values, which cast to large uints. Zero
        // appears only when the counter wraps from -1, and it is skipped, so native ids are never
        // 0.
        var nativeId = (uint)Interlocked.Increment(ref nextRegistrationId);
        if (nativeId == 0)
        {
            nativeId = (uint)Interlocked.Increment(ref nextRegistrationId);
        }

        // The callback captures the window, id and native id so activation can be matched to this
        // exact registration. Nothing is recorded if the native layer refuses.
        if (!native.Register(nativeId, keyCode, modifiers, () => OnActivated(windowHandle, id, nativeId)))
        {
            return false;
        }

        registrations.Add((windowHandle, id), nativeId);
        return true;
    }

    /// <summary>
    /// Matching the native id means a callback from an earlier registration of the same pair raises
    /// nothing once the pair has been re-registered under a new id.
    /// </summary>
    private void OnActivated(nint window, int id, uint nativeId)
    {
        if (!disposed &&
            registrations.TryGetValue((window, id), out var currentNativeId) &&
            currentNativeId == nativeId)
        {
            Activated?.Invoke(this, new GlobalHotkeyActivatedEventArgs(window, id));
        }
    }

    public void Unregister(nint windowHandle, int id)
    {
        // Unknown pairs are ignored. The native layer is called only for a recorded registration,
        // which includes calls made after Dispose has cleared the map.
        if (registrations.Remove((windowHandle, id), out var nativeId))
        {
            native.Unregister(nativeId);
        }
    }

    public bool IsActivationMessage(nint windowHandle, uint message, nint parameter, int id)
    {
        // Carbon handles the physical shortcut outside the app's own keyboard path.
        return false;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Setting the flag first turns any callback that arrives during or after teardown into a
        // no-op and makes TryRegister refuse. Clearing Activated then drops all subscribers.
        disposed = true;
        foreach (var nativeId in registrations.Values)
        {
            native.Unregister(nativeId);
        }

        registrations.Clear();
        Activated = null;
    }

    /// <summary>
    /// For example, Command | Shift gives 0x0100 | 0x0200 = 0x0300. None, or any flag outside the
    /// four supported ones, returns false with a mask of 0.
    /// </summary>
    internal static bool TryGetCarbonModifiers(GlobalHotkeyModifiers modifiers, out uint nativeModifiers)
    {
        nativeModifiers = 0;
        const GlobalHotkeyModifiers supported = GlobalHotkeyModifiers.Alt | GlobalHotkeyModifiers.Control |
            GlobalHotkeyModifiers.Shift | GlobalHotkeyModifiers.Command;
        if ((modifiers & ~supported) != 0 || modifiers == GlobalHotkeyModifiers.None)
        {
            return false;
        }

        if (modifiers.HasFlag(GlobalHotkeyModifiers.Command))
        {
            nativeModifiers |= 0x0100u; // cmdKey
        }

        if (modifiers.HasFlag(GlobalHotkeyModifiers.Shift))
        {
            nativeModifiers |= 0x0200u; // shiftKey
        }

        if (modifiers.HasFlag(GlobalHotkeyModifiers.Alt))
        {
            nativeModifiers |= 0x0800u; // optionKey
        }

        if (modifiers.HasFlag(GlobalHotkeyModifiers.Control))
        {
            nativeModifiers |= 0x1000u; // controlKey
        }

        return true;
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant: "tab" becomes "TAB" and gives 48.
    /// ENTER and RETURN share 36, PRIOR and PAGEUP share 116, and NEXT and PAGEDOWN share 121. A
    /// null or unlisted name falls to uint.MaxValue.
    /// </summary>
    internal static bool TryGetKeyCode(string key, out uint keyCode)
    {
        keyCode = (key?.ToUpperInvariant()) switch
        {
            "A" => 0,
            "S" => 1,
            "D" => 2,
            "F" => 3,
            "H" => 4,
            "G" => 5,
            "Z" => 6,
            "X" => 7,
            "C" => 8,
            "V" => 9,
            "B" => 11,
            "Q" => 12,
            "W" => 13,
            "E" => 14,
            "R" => 15,
            "Y" => 16,
            "T" => 17,
            "D1" => 18,
            "D2" => 19,
            "D3" => 20,
            "D4" => 21,
            "D6" => 22,
            "D5" => 23,
            "D9" => 25,
            "D7" => 26,
            "D8" => 28,
            "D0" => 29,
            "O" => 31,
            "U" => 32,
            "I" => 34,
            "P" => 35,
            "ENTER" or "RETURN" => 36,
            "L" => 37,
            "J" => 38,
            "K" => 40,
            "N" => 45,
            "M" => 46,
            "TAB" => 48,
            "SPACE" => 49,
            "BACK" => 51,
            "ESCAPE" => 53,
            "F17" => 64,
            "F18" => 79,
            "F19" => 80,
            "F20" => 90,
            "F5" => 96,
            "F6" => 97,
            "F7" => 98,
            "F3" => 99,
            "F8" => 100,
            "F9" => 101,
            "F11" => 103,
            "F13" => 105,
            "F16" => 106,
            "F14" => 107,
            "F10" => 109,
            "F12" => 111,
            "F15" => 113,
            "INSERT" => 114,
            "HOME" => 115,
            "PRIOR" or "PAGEUP" => 116,
            "DELETE" => 117,
            "F4" => 118,
            "END" => 119,
            "F2" => 120,
            "NEXT" or "PAGEDOWN" => 121,
            "F1" => 122,
            "LEFT" => 123,
            "RIGHT" => 124,
            "DOWN" => 125,
            "UP" => 126,
            _ => uint.MaxValue
        };
        // uint.MaxValue is the not-found sentinel; no listed key maps to it.
        return keyCode != uint.MaxValue;
    }
}
