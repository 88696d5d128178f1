namespace RallaLio.Platform.Abstractions;

public interface IWindowPrivacyService
{
    bool IsCaptureProtectionEnabled { get; }

    bool RegisterWindow(nint windowHandle);

    void UnregisterWindow(nint windowHandle);

    /// <summary>
    /// Returns false when the OS could not apply the requested protection
    /// state. Callers must not persist an unapplied desired state.
    /// </summary>
    bool SetCaptureProtectionEnabled(bool isEnabled);
}

/// <summary>
/// Opens a URL in the operating system browser.
/// </summary>
public interface IExternalBrowserService
{
    void Open(Uri uri);
}

public enum AuthProtocolRegistrationResult
{
    Registered,
    OwnedByAnotherApplication,
    Unavailable,
    Failed,
}
