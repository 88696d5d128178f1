// Stand-in for Carbon's RegisterEventHotKey: grabs the key on the X display's root window with
// XGrabKey through libX11 (Debian package libx11-6) and calls activated from its own event thread
// on each press (try it with `xdotool key ctrl+alt+r`). Carbon key codes and modifier bits are
// mapped to X keysyms and masks; Caps Lock and Num Lock are grabbed too so they do not hide a press.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using RallaLio.Platform.MacOS.WindowInteraction;

namespace RallaLio.Platform.StandIn;

internal sealed class StandInHotkeyNative : IMacOSHotkeyNative
{
    private const string LibX11 = "libX11.so.6";
    private const int KeyPress = 2;
    private const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;
    private static readonly uint[] IgnoredMasks = [0, LockMask, Mod2Mask, LockMask | Mod2Mask];
    private static readonly Dictionary<uint, string> Keysyms = new()
    {
        [0] = "a", [1] = "s", [2] = "d", [3] = "f", [4] = "h", [5] = "g", [6] = "z", [7] = "x", [8] = "c", [9] = "v",
        [11] = "b", [12] = "q", [13] = "w", [14] = "e", [15] = "r", [16] = "y", [17] = "t", [18] = "1", [19] = "2",
        [20] = "3", [21] = "4", [22] = "6", [23] = "5", [25] = "9", [26] = "7", [28] = "8", [29] = "0", [31] = "o",
        [32] = "u", [34] = "i", [35] = "p", [36] = "Return", [37] = "l", [38] = "j", [40] = "k", [45] = "n", [46] = "m",
        [48] = "Tab", [49] = "space", [51] = "BackSpace", [53] = "Escape", [64] = "F17", [79] = "F18", [80] = "F19",
        [90] = "F20", [96] = "F5", [97] = "F6", [98] = "F7", [99] = "F3", [100] = "F8", [101] = "F9", [103] = "F11",
        [105] = "F13", [106] = "F16", [107] = "F14", [109] = "F10", [111] = "F12", [113] = "F15", [114] = "Insert",
        [115] = "Home", [116] = "Prior", [117] = "Delete", [118] = "F4", [119] = "End", [120] = "F2", [121] = "Next",
        [122] = "F1", [123] = "Left", [124] = "Right", [125] = "Down", [126] = "Up",
    };
    /// <summary>
    /// Kept in a static field so the delegate handed to Xlib is never collected.
    /// </summary>
    private static readonly ErrorHandler RecordError = (_, _) =>
    {
        grabFailed = true;
        return 0;
    };
    private static volatile bool grabFailed;
    private readonly ConcurrentQueue<Action<nint>> work = new();
    private readonly Dictionary<uint, (byte KeyCode, uint Mask, Action Activated)> grabs = [];
    private readonly object startGate = new();
    private Task<bool>? started;

    public bool Register(uint id, uint key, uint modifiers, Action activated)
    {
        if (!Keysyms.TryGetValue(key, out var keysym)) return false;
        // Carbon cmdKey 0x100, shiftKey 0x200, optionKey 0x800 and controlKey 0x1000.
        var mask = ((modifiers & 0x100) != 0 ? Mod4Mask : 0) | ((modifiers & 0x200) != 0 ? ShiftMask : 0) |
            ((modifiers & 0x800) != 0 ? Mod1Mask : 0) | ((modifiers & 0x1000) != 0 ? ControlMask : 0);
        return Invoke(display =>
        {
            var keyCode = XKeysymToKeycode(display, XStringToKeysym(keysym));
            if (keyCode == 0 || grabs.ContainsKey(id)) return false;
            var root = XDefaultRootWindow(display);
            grabFailed = false;
            var previous = XSetErrorHandler(RecordError);
            foreach (var ignored in IgnoredMasks) XGrabKey(display, keyCode, mask | ignored, root, 0, 1, 1);
            XSync(display, 0);
            XSetErrorHandler(previous);
            if (grabFailed)
            {
                // Another client holds the combination: release whatever was grabbed.
                Ungrab(display, keyCode, mask);
                return false;
            }
            grabs[id] = (keyCode, mask, activated);
            return true;
        });
    }

    public void Unregister(uint id)
    {
        Invoke(display =>
        {
            if (!grabs.Remove(id, out var grab)) return false;
            Ungrab(display, grab.KeyCode, grab.Mask);
            return true;
        });
    }

    private static void Ungrab(nint display, byte keyCode, uint mask)
    {
        var previous = XSetErrorHandler(RecordError);
        foreach (var ignored in IgnoredMasks) XUngrabKey(display, keyCode, mask | ignored, XDefaultRootWindow(display));
        XSync(display, 0);
        XSetErrorHandler(previous);
    }

    /// <summary>
    /// Runs one X request on the event thread, which alone uses its display connection.
    /// </summary>
    private bool Invoke(Func<nint, bool> request)
    {
        lock (startGate)
        {
            if (started is null)
            {
                var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                new Thread(() => Run(ready)) { IsBackground = true, Name = "Stand-in X11 hotkeys" }.Start();
                started = ready.Task;
            }
        }
        if (!started.GetAwaiter().GetResult()) return false;
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        work.Enqueue(display => result.TrySetResult(request(display)));
        return result.Task.Wait(TimeSpan.FromSeconds(5)) && result.Task.Result;
    }

    private void Run(TaskCompletionSource<bool> ready)
    {
        nint display;
        try
        {
            display = XOpenDisplay(null);
        }
        catch (DllNotFoundException)
        {
            display = 0;
        }
        ready.TrySetResult(display != 0);
        if (display == 0) return;
        var xEvent = Marshal.AllocHGlobal(192);
        while (true)
        {
            while (work.TryDequeue(out var request)) request(display);
            while (XPending(display) > 0)
            {
                XNextEvent(display, xEvent);
                if (Marshal.ReadInt32(xEvent) != KeyPress) continue;
                // XKeyEvent on 64-bit: state at byte 80, keycode at byte 84.
                var state = (uint)Marshal.ReadInt32(xEvent, 80) & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
                var keyCode = (byte)Marshal.ReadInt32(xEvent, 84);
                foreach (var grab in grabs.Values.Where(grab => grab.KeyCode == keyCode && grab.Mask == state).ToList())
                {
                    try
                    {
                        grab.Activated();
                    }
                    catch (Exception)
                    {
                        // A failing handler must not end the event thread.
                    }
                }
            }
            Thread.Sleep(10);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ErrorHandler(nint display, nint errorEvent);

    [DllImport(LibX11)]
    private static extern nint XOpenDisplay(string? name);

    [DllImport(LibX11)]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport(LibX11)]
    private static extern nint XStringToKeysym(string name);

    [DllImport(LibX11)]
    private static extern byte XKeysymToKeycode(nint display, nint keysym);

    [DllImport(LibX11)]
    private static extern int XGrabKey(nint display, int keyCode, uint modifiers, nint window, int ownerEvents, int pointerMode, int keyboardMode);

    [DllImport(LibX11)]
    private static extern int XUngrabKey(nint display, int keyCode, uint modifiers, nint window);

    [DllImport(LibX11)]
    private static extern int XSync(nint display, int discard);

    [DllImport(LibX11)]
    private static extern int XPending(nint display);

    [DllImport(LibX11)]
    private static extern int XNextEvent(nint display, nint xEvent);

    [DllImport(LibX11)]
    private static extern nint XSetErrorHandler(ErrorHandler handler);

    [DllImport(LibX11, EntryPoint = "XSetErrorHandler")]
    private static extern nint XSetErrorHandler(nint handler);
}
