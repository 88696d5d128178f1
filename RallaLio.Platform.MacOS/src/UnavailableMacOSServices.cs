/*
 * Stands in for platform features the macOS build does not provide. Queries return false or empty
 * lists, teardown methods do nothing, and message handlers report the message as unhandled with a
 * zero result. Operations that would start capture, move the cursor or change window styles throw
 * PlatformNotSupportedException; the async ones return a faulted task instead. Where a method
 * takes a token, it checks cancellation first, so an already cancelled caller sees cancellation
 * rather than the unsupported error.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS;

internal sealed class UnavailableMacOSServices : IAudioCaptureService,
    IAutomaticAudioCaptureService,
    IAudioInputDeviceService,
    IAudioOutputDeviceService,
    IScreenCaptureService,
    IWindowPrivacyService,
    IGlobalHotkeyService,
    IWindowCursorService,
    IWindowTaskSwitcherService,
    IWindowActivationService,
    ICursorPrivacyService,
    IAuthProtocolRegistration,
    IAppInstallerTrustVerifier,
    IAppInstallerLauncher
{
    /// <summary>
    /// A new exception is built for every throw, so no thrown instance or stack trace is shared
    /// between calls.
    /// </summary>
    private static PlatformNotSupportedException Unavailable()
    {
        return new PlatformNotSupportedException("This feature is not available in the current macOS build.");
    }

    public IAudioCaptureSession StartMicrophone(CancellationToken cancellationToken)
    {
        // With a cancelled token, this throws OperationCanceledException before the unsupported
        // error is reached.
        cancellationToken.ThrowIfCancellationRequested();
        throw Unavailable();
    }

    public IAudioCaptureSession Start(AudioCaptureOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw Unavailable();
    }

    public Task<IAutomaticAudioCaptureSession> StartAsync(string? outputDeviceId, CancellationToken cancellationToken)
    {
        // Failures are carried in the returned task instead of being thrown synchronously. An
        // already cancelled token yields a canceled task; otherwise the task is faulted with the
        // unsupported exception.
        return cancellationToken.IsCancellationRequested
            ? Task.FromCanceled<IAutomaticAudioCaptureSession>(cancellationToken)
            : Task.FromException<IAutomaticAudioCaptureSession>(Unavailable());
    }

    public IReadOnlyList<AudioInputDevice> GetInputDevices()
    {
        // Enumeration gives an empty list instead of throwing, so callers can list devices without
        // handling an exception.
        return [];
    }

    public IReadOnlyList<AudioOutputDevice> GetOutputDevices()
    {
        return [];
    }

    public IAudioInputLevelMonitorSession StartLevelMonitoring(string inputDeviceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw Unavailable();
    }

    public IAudioInputLevelMonitorSession StartOutputLevelMonitoring(string outputDeviceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw Unavailable();
    }

    public Task<Abstractions.ScreenCapture> CaptureFullScreenAsync(CancellationToken cancellationToken)
    {
        return cancellationToken.IsCancellationRequested
            ? Task.FromCanceled<Abstractions.ScreenCapture>(cancellationToken)
            : Task.FromException<Abstractions.ScreenCapture>(Unavailable());
    }

    /// <summary>
    /// The region is ignored. Delegating gives exactly the full-screen behaviour: canceled if the
    /// token is cancelled, otherwise faulted.
    /// </summary>
    public Task<Abstractions.ScreenCapture> CaptureRegionAsync(ScreenRegion region, CancellationToken cancellationToken)
    {
        return CaptureFullScreenAsync(cancellationToken);
    }

    /// <summary>
    /// Protection is always reported as off, and the register and enable calls return false to show
    /// nothing was applied.
    /// </summary>
    public bool IsCaptureProtectionEnabled => false;

    public bool RegisterWindow(nint windowHandle)
    {
        return false;
    }

    public bool SetCaptureProtectionEnabled(bool isEnabled)
    {
        return false;
    }

    public bool TryRegister(nint windowHandle, int id, GlobalHotkeyGesture gesture)
    {
        return false;
    }

    public bool IsActivationMessage(nint windowHandle, uint message, nint parameter, int id)
    {
        return false;
    }

    public bool TryBegin(nint protectedWindowHandle)
    {
        return false;
    }

    public bool IsRegisteredForCurrentApplication()
    {
        return false;
    }

    public AuthProtocolRegistrationResult TryRegisterForCurrentApplication()
    {
        // Unavailable lets callers tell this case apart from a failed registration
        // attempt.
        return AuthProtocolRegistrationResult.Unavailable;
    }

    public bool IsTrustedPublisherKey(string publisherPublicKeySha256)
    {
        return false;
    }

    public bool IsTrustedInstaller(string installerPath, string expectedVersion)
    {
        return false;
    }

    public bool TryLaunch(string installerPath, int parentProcessId)
    {
        return false;
    }

    /// <summary>
    /// Teardown is a no-op, so cleanup that pairs with a failed register or begin call still
    /// completes without error.
    /// </summary>
    public void UnregisterWindow(nint windowHandle)
    {
    }

    public void Unregister(nint windowHandle, int id)
    {
    }

    public void End(nint protectedWindowHandle)
    {
    }

    /// <summary>
    /// These void operations have no return value to report failure, so they throw instead.
    /// </summary>
    public void ApplyArrow()
    {
        throw Unavailable();
    }

    public void Hide()
    {
        throw Unavailable();
    }

    /// <summary>
    /// The zero result and false return mean the caller must treat the message as not handled here.
    /// </summary>
    public bool TryHandleArrowMessage(uint message, out nint result)
    {
        result = 0;
        return false;
    }

    public bool TryHandleHiddenMessage(uint message, out nint result)
    {
        result = 0;
        return false;
    }

    /// <summary>
    /// Style adjustments also throw, so no style pair is ever returned.
    /// </summary>
    public (uint Style, uint ExtendedStyle) ExcludeFromTaskSwitcher(uint style, uint extendedStyle)
    {
        throw Unavailable();
    }

    public void ApplyExclusion(nint windowHandle, bool exclude, bool showInTaskbar)
    {
        throw Unavailable();
    }

    public (uint Style, uint ExtendedStyle) ConfigurePassiveActivationStyle(
        uint style,
        uint extendedStyle,
        bool passive)
    {
        throw Unavailable();
    }

    public void ApplyPassiveActivation(nint windowHandle, bool passive)
    {
        throw Unavailable();
    }

    /// <summary>
    /// The text-input callback is never invoked.
    /// </summary>
    public bool TryHandleMouseActivation(
        uint message,
        nint messageParameter,
        Func<int, int, bool> allowsTextInputAtScreenPoint,
        out nint result)
    {
        result = 0;
        return false;
    }

    /// <summary>
    /// Neither callback is invoked, and false reports that no press was dispatched.
    /// </summary>
    public bool TryDispatchPassiveMousePress(
        nint windowHandle,
        uint message,
        nint wordParameter,
        nint messageParameter,
        Func<int, int, bool> isPassiveTargetAtClientPoint,
        Action<WindowMouseButton, Action> dispatch)
    {
        return false;
    }

    public bool TryHandlePointerActivation(
        uint message,
        nint wordParameter,
        Func<int, int, bool> allowsTextInputAtScreenPoint,
        out nint result)
    {
        result = 0;
        return false;
    }
}
