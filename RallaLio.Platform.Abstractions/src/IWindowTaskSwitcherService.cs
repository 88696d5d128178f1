namespace RallaLio.Platform.Abstractions;

/// <summary>
/// Keeps overlay windows out of the operating system task switcher.
/// </summary>
public interface IWindowTaskSwitcherService
{
    (uint Style, uint ExtendedStyle) ExcludeFromTaskSwitcher(
        uint style,
        uint extendedStyle);

    /// <summary>
    /// Acts on a live window handle, unlike the style calculation above, which only returns values.
    /// </summary>
    void ApplyExclusion(
        nint windowHandle,
        bool exclude,
        bool showInTaskbar);
}
