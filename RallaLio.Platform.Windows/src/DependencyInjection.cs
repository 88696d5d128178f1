/*
 * Registers the Windows implementations of the platform abstractions as singletons, so each
 * service exists once per service provider. Where one class serves several interfaces, the class
 * itself is registered once and each interface resolves to it through a factory. The audio capture
 * service and the window privacy service are shared this way.
 */
using Microsoft.Extensions.DependencyInjection;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.AudioCapture;
using RallaLio.Platform.Windows.Authentication;
using RallaLio.Platform.Windows.ExternalBrowser;
using RallaLio.Platform.Windows.ScreenCapture;
using RallaLio.Platform.Windows.SecureStorage;
using RallaLio.Platform.Windows.Updates;
using RallaLio.Platform.Windows.WindowInteraction;

namespace RallaLio.Platform.Windows;

/// <summary>
/// Marks the whole registration as Windows-only, so the platform compatibility analyzer warns about
/// calls from code that may run elsewhere.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DependencyInjection
{
    /// <summary>
    /// Adds every registration to the given collection and returns that same collection, so callers
    /// can chain further registrations.
    /// </summary>
    public static IServiceCollection AddRallaLioWindowsPlatform(this IServiceCollection services)
    {
        // Mapping an interface straight to an implementation type would create a separate instance
        // for it. The forwarding lambdas resolve the concrete registration instead, so
        // IAudioCaptureService, IAudioInputDeviceService and IAudioOutputDeviceService all return
        // one WindowsAudioCaptureService.
        return services.AddSingleton<IPlatformInformationService, WindowsPlatformInformationService>()
            .AddSingleton<IPlatformCapabilities>(PlatformCapabilities.Windows)
            .AddSingleton<ISecureStorageService, WindowsSecureStorageService>()
            .AddSingleton<IExternalBrowserService, WindowsExternalBrowserService>()
            .AddSingleton<WindowsAudioCaptureService>()
            .AddSingleton<IAudioCaptureService>(static provider =>
                provider.GetRequiredService<WindowsAudioCaptureService>())
            .AddSingleton<IAutomaticAudioCaptureService, WindowsAutomaticAudioCaptureService>()
            .AddSingleton<IAudioInputDeviceService>(static provider =>
                provider.GetRequiredService<WindowsAudioCaptureService>())
            .AddSingleton<IAudioOutputDeviceService>(static provider =>
                provider.GetRequiredService<WindowsAudioCaptureService>())
            .AddSingleton<IScreenCaptureService, WindowsScreenCaptureService>()
            // Window and cursor privacy share one instance, so the cursor is hidden only over a
            // window that is protected right now.
            .AddSingleton<WindowsWindowPrivacyService>()
            .AddSingleton<IWindowPrivacyService>(static provider =>
                provider.GetRequiredService<WindowsWindowPrivacyService>())
            .AddSingleton<ICursorPrivacyService>(static provider =>
                provider.GetRequiredService<WindowsWindowPrivacyService>())
            .AddSingleton<IGlobalHotkeyService, WindowsGlobalHotkeyService>()
            .AddSingleton<IApplicationDockService, WindowsApplicationDockService>()
            .AddSingleton<IWindowCursorService, WindowsWindowCursorService>()
            .AddSingleton<IWindowTaskSwitcherService, WindowsWindowTaskSwitcherService>()
            .AddSingleton<IWindowActivationService, WindowsWindowActivationService>()
            .AddSingleton<IAuthProtocolRegistration, WindowsAuthProtocolRegistration>()
            .AddSingleton<IAppInstallerTrustVerifier, WindowsAppInstallerTrustVerifier>()
            .AddSingleton<IAppInstallerLauncher, WindowsAppInstallerLauncher>();
    }
}
