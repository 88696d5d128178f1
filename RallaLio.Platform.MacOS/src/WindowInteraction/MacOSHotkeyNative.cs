/*
 * All state is static, so every instance shares one event handler, installed on the first
 * successful Register, and one id-to-registration map guarded by Gate. Register tags each hot key
 * with Signature and the caller's id; OnHotKey reads that pair back from the event, looks up the
 * callback and runs it.
 */
using System.Runtime.InteropServices;

namespace RallaLio.Platform.MacOS.WindowInteraction;

/// <summary>
/// Registers Carbon hot keys on the application event target. Carbon delivers kEventHotKeyPressed
/// on the main run loop, so activated runs on the UI thread; one handler serves every id.
/// </summary>
internal sealed class MacOSHotkeyNative : IMacOSHotkeyNative
{
    private const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";
    /// <summary>
    /// OnHotKey reports hot-key events with any other signature as not handled.
    /// </summary>
    private const uint Signature = 0x52414C4C; // 'RALL'
    private const uint EventClassKeyboard = 0x6B657962; // 'keyb'
    private const uint EventHotKeyPressed = 5;
    private const uint EventParamDirectObject = 0x2D2D2D2D; // '----'
    private const uint TypeEventHotKeyID = 0x686B6964; // 'hkid'
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by caller id; the native reference is what Unregister passes back to the native call.
    /// </summary>
    private static readonly Dictionary<uint, (nint Reference, Action Activated)> Registrations = [];
    /// <summary>
    /// Kept in a static field so the delegate handed to Carbon is never collected.
    /// </summary>
    private static readonly EventHandler Handler = OnHotKey;
    /// <summary>
    /// Set only after installation succeeds, so a failed install is retried on the next Register.
    /// </summary>
    private static bool handlerInstalled;

    public bool Register(uint id, uint key, uint modifiers, Action activated)
    {
        // Other systems get false before the native library is ever loaded.
        if (!OperatingSystem.IsMacOS()) return false;
        lock (Gate)
        {
            if (!handlerInstalled)
            {
                var spec = new EventTypeSpec { EventClass = EventClassKeyboard, EventKind = EventHotKeyPressed };
                // The count argument 1 matches the one-element type array.
                if (InstallEventHandler(GetApplicationEventTarget(), Handler, 1, [spec], 0, out _) != 0) return false;
                handlerInstalled = true;
            }
            var hotKeyId = new EventHotKeyID { Signature = Signature, Id = id };
            // On failure the map is left as it was.
            if (RegisterEventHotKey(key, modifiers, hotKeyId, GetApplicationEventTarget(), 0, out var reference) != 0) return false;
            Registrations[id] = (reference, activated);
            return true;
        }
    }

    public void Unregister(uint id)
    {
        lock (Gate)
        {
            // Unknown ids are ignored.
            if (Registrations.Remove(id, out var registration)) UnregisterEventHotKey(registration.Reference);
        }
    }

    private static int OnHotKey(nint callReference, nint eventReference, nint userData)
    {
        // Reads the 8-byte id struct with no actual-type or actual-size output; a read error or a
        // foreign signature leaves the event to other handlers.
        if (GetEventParameter(eventReference, EventParamDirectObject, TypeEventHotKeyID, 0,
                (nuint)Marshal.SizeOf<EventHotKeyID>(), 0, out var hotKeyId) != 0 || hotKeyId.Signature != Signature)
        {
            return -9874; // eventNotHandledErr
        }
        Action? activated;
        // The callback is copied under the lock and run outside it, so Register and Unregister on
        // other threads do not wait on it; an id no longer registered is still reported as
        // handled.
        lock (Gate) activated = Registrations.TryGetValue(hotKeyId.Id, out var registration) ? registration.Activated : null;
        activated?.Invoke();
        return 0;
    }

    /// <summary>
    /// Two sequential 32-bit fields, signature then id, in the order the native calls read them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EventHotKeyID
    {
        public uint Signature;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventTypeSpec
    {
        public uint EventClass;
        public uint EventKind;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EventHandler(nint callReference, nint eventReference, nint userData);

    [DllImport(Carbon)]
    private static extern nint GetApplicationEventTarget();

    [DllImport(Carbon)]
    private static extern int InstallEventHandler(nint target, EventHandler handler, nuint count, EventTypeSpec[] types, nint userData, out nint reference);

    [DllImport(Carbon)]
    private static extern int RegisterEventHotKey(uint key, uint modifiers, EventHotKeyID id, nint target, uint options, out nint reference);

    [DllImport(Carbon)]
    private static extern int UnregisterEventHotKey(nint reference);

    [DllImport(Carbon)]
    private static extern int GetEventParameter(nint eventReference, uint name, uint desiredType, nint actualType, nuint size, nint actualSize, out EventHotKeyID data);
}
