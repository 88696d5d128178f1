using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.WindowInteraction;

/// <summary>
/// A tool window is left out of Alt+Tab and the taskbar; an app window is forced into both.
/// </summary>
internal sealed class WindowsWindowTaskSwitcherService : IWindowTaskSwitcherService
{
    internal const uint WS_EX_TOOLWINDOW = 0x00000080;
    internal const uint WS_EX_APPWINDOW = 0x00040000;
    private readonly IWindowsWindowStyleNative native;

    public WindowsWindowTaskSwitcherService()
        : this(new WindowsWindowStyleNative())
    {
    }

    internal WindowsWindowTaskSwitcherService(IWindowsWindowStyleNative native)
    {
        this.native = native;
    }

    public (uint Style, uint ExtendedStyle) ExcludeFromTaskSwitcher(uint style, uint extendedStyle) =>
        (style, (extendedStyle | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW);

    /// <summary>Throws Win32Exception when the style cannot be read or written.</summary>
    public void ApplyExclusion(nint windowHandle, bool exclude, bool showInTaskbar)
    {
        var current = native.GetExtendedStyle(windowHandle);
        var updated = exclude
            ? ExcludeFromTaskSwitcher(0, current).ExtendedStyle
            : showInTaskbar
                ? (current & ~WS_EX_TOOLWINDOW) | WS_EX_APPWINDOW
                : current & ~(WS_EX_TOOLWINDOW | WS_EX_APPWINDOW);
        if (updated == current)
        {
            return;
        }

        native.SetExtendedStyle(windowHandle, updated);
        native.RefreshFrameWithoutActivation(windowHandle);
    }
}
