/*
 * Registers the macOS implementations of the platform abstraction interfaces as singletons and
 * returns the same collection so calls can be chained. Where several interfaces resolve through a
 * factory to one concrete registration, they all share that single instance.
 * MacOSAudioCaptureService backs audio capture, input devices and output devices.
 * UnavailableMacOSServices backs window privacy, cursor, task switcher, activation and cursor
 * privacy. The remaining interfaces each get their own dedicated macOS class.
 */
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.MacOS.Authentication;
using RallaLio.Platform.MacOS.AudioCapture;
using RallaLio.Platform.MacOS.ExternalBrowser;
using RallaLio.Platform.MacOS.ScreenCapture;
using RallaLio.Platform.MacOS.SecureStorage;
using RallaLio.Platform.MacOS.Updates;
using RallaLio.Platform.MacOS.WindowInteraction;
using Microsoft.Extensions.DependencyInjection;

namespace RallaLio.Platform.MacOS;

public static class DependencyInjection
{
    public static IServiceCollection AddRallaLioMacOSPlatform(this IServiceCollection services)
    {
        // The factory lambdas resolve the concrete type instead of naming it as the
        // implementation, because each AddSingleton with an implementation type creates a separate
        // instance. The concrete registrations of MacOSAudioCaptureService and
        // UnavailableMacOSServices must stay in the collection, or GetRequiredService throws on
        // first resolution.
        return services.AddSingleton<IPlatformInformationService, MacOSPlatformInformationService>()
            .AddSingleton<IPlatformCapabilities>(PlatformCapabilities.MacOS)
            .AddSingleton<ISecureStorageService, MacOSKeychainStorageService>()
            .AddSingleton<IExternalBrowserService, MacOSExternalBrowserService>()
            .AddSingleton<UnavailableMacOSServices>()
            .AddSingleton<MacOSAudioCaptureService>()
            .AddSingleton<IAudioCaptureService>(static provider =>
                provider.GetRequiredService<MacOSAudioCaptureService>())
            .AddSingleton<IAutomaticAudioCaptureService, MacOSAutomaticAudioCaptureService>()
            .AddSingleton<IAudioInputDeviceService>(static provider =>
                provider.GetRequiredService<MacOSAudioCaptureService>())
            .AddSingleton<IAudioOutputDeviceService>(static provider =>
                provider.GetRequiredService<MacOSAudioCaptureService>())
            .AddSingleton<IScreenCaptureService, MacOSScreenCaptureService>()
            .AddSingleton<IWindowPrivacyService>(static provider =>
                provider.GetRequiredService<UnavailableMacOSServices>())
            .AddSingleton<IGlobalHotkeyService, MacOSGlobalHotkeyService>()
            .AddSingleton<IApplicationDockService, MacOSApplicationDockService>()
            .AddSingleton<IWindowCursorService>(static provider =>
                provider.GetRequiredService<UnavailableMacOSServices>())
            .AddSingleton<IWindowTaskSwitcherService>(static provider =>
                provider.GetRequiredService<UnavailableMacOSServices>())
            .AddSingleton<IWindowActivationService>(static provider =>
                provider.GetRequiredService<UnavailableMacOSServices>())
            .AddSingleton<ICursorPrivacyService>(static provider =>
                provider.GetRequiredService<UnavailableMacOSServices>())
            .AddSingleton<IAuthProtocolRegistration, MacOSAuthProtocolRegistration>()
            .AddSingleton<IAppInstallerTrustVerifier, MacOSAppInstallerTrustVerifier>()
            .AddSingleton<IAppInstallerLauncher, MacOSAppInstallerLauncher>();
    }
}
