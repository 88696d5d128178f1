using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.WindowInteraction;

/// <summary>
/// Keeps registered windows out of screen captures and recordings with a display affinity, and
/// tells the cursor privacy session whether a window is protected right now. One instance serves
/// both interfaces so they share the same state.
/// </summary>
internal sealed class WindowsWindowPrivacyService : IWindowPrivacyService, ICursorPrivacyService
{
    private const uint WDA_NONE = 0x00;
    private const uint WDA_MONITOR = 0x01;
    /// <summary>Available from Windows 10 2004; older systems fall back to WDA_MONITOR, which shows the window black.</summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private readonly Func<nint, uint, bool> setDisplayAffinity;
    private readonly HashSet<nint> windows = [];
    private readonly Lock syncRoot = new();
    private bool isEnabled;

    public WindowsWindowPrivacyService()
        : this(User32.SetWindowDisplayAffinity)
    {
    }

    internal WindowsWindowPrivacyService(Func<nint, uint, bool> setDisplayAffinity)
    {
        this.setDisplayAffinity = setDisplayAffinity;
    }

    public bool IsCaptureProtectionEnabled
    {
        get { lock (syncRoot) return isEnabled; }
    }

    /// <summary>Returns false when the window could not be protected while protection is on.</summary>
    public bool RegisterWindow(nint windowHandle)
    {
        if (windowHandle == nint.Zero)
        {
            return false;
        }

        lock (syncRoot)
        {
            if (isEnabled && !Apply(windowHandle, true))
            {
                return false;
            }

            windows.Add(windowHandle);
            return true;
        }
    }

    public void UnregisterWindow(nint windowHandle)
    {
        lock (syncRoot)
        {
            if (windows.Remove(windowHandle) && isEnabled)
            {
                Apply(windowHandle, false);
            }
        }
    }

    /// <summary>
    /// Either every registered window takes the new state or, when one refuses, all of them are
    /// put back to the old state and false is returned.
    /// </summary>
    public bool SetCaptureProtectionEnabled(bool isEnabled)
    {
        lock (syncRoot)
        {
            if (windows.All(window => Apply(window, isEnabled)))
            {
                this.isEnabled = isEnabled;
                return true;
            }

            foreach (var window in windows)
            {
                Apply(window, this.isEnabled);
            }

            return false;
        }
    }

    /// <summary>
    /// The affinity hides the window from captures but not the composited cursor, so the cursor is
    /// hidden over a window only while that window is protected.
    /// </summary>
    public bool TryBegin(nint protectedWindowHandle)
    {
        lock (syncRoot)
        {
            return isEnabled && windows.Contains(protectedWindowHandle);
        }
    }

    /// <summary>Nothing is held per cursor session; the window's protection stays as it is.</summary>
    public void End(nint protectedWindowHandle)
    {
    }

    private bool Apply(nint windowHandle, bool protect) =>
        protect
            ? setDisplayAffinity(windowHandle, WDA_EXCLUDEFROMCAPTURE) || setDisplayAffinity(windowHandle, WDA_MONITOR)
            : setDisplayAffinity(windowHandle, WDA_NONE);
}
