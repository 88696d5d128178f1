/*
 * Read-only flags reporting which platform features are available, so callers can check before
 * using screen capture, audio, hotkeys, updates or browser sign-in.
 */
namespace RallaLio.Platform.Abstractions;

public interface IPlatformCapabilities
{
    bool ScreenCapture { get; }

    bool AudioCapture { get; }

    bool GlobalHotkeys { get; }

    bool CaptureProtection { get; }

    bool PassiveActivation { get; }

    bool AppUpdates { get; }

    bool BrowserAuthentication { get; }
}
