/*
 * Reports which platform features are available as seven boolean flags, with three shared presets;
 * being a record, variants can be derived with a with-expression and compared by value.
 */
namespace RallaLio.Platform.Abstractions;

public sealed record PlatformCapabilities(
    bool ScreenCapture,
    bool AudioCapture,
    bool GlobalHotkeys,
    bool CaptureProtection,
    bool PassiveActivation,
    bool AppUpdates,
    bool BrowserAuthentication)
    : IPlatformCapabilities
{
    /// <summary>
    /// Every flag is true.
    /// </summary>
    public static PlatformCapabilities Windows { get; } = new(
        ScreenCapture: true,
        AudioCapture: true,
        GlobalHotkeys: true,
        CaptureProtection: true,
        PassiveActivation: true,
        AppUpdates: true,
        BrowserAuthentication: true);

    /// <summary>
    /// Matches Windows except that CaptureProtection and PassiveActivation are false.
    /// </summary>
    public static PlatformCapabilities MacOS { get; } = new(
        ScreenCapture: true,
        AudioCapture: true,
        GlobalHotkeys: true,
        CaptureProtection: false,
        PassiveActivation: false,
        AppUpdates: true,
        BrowserAuthentication: true);

    /// <summary>
    /// Every flag is false, so this preset reports no feature as available.
    /// </summary>
    public static PlatformCapabilities MacOSFoundation { get; } = new(
        ScreenCapture: false,
        AudioCapture: false,
        GlobalHotkeys: false,
        CaptureProtection: false,
        PassiveActivation: false,
        AppUpdates: false,
        BrowserAuthentication: false);
}
