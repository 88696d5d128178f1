// Stand-in for macOS and its native bridge library RallaLioMac: registers the macOS platform's own
// services with AddRallaLioMacOSPlatform, then builds those that need a native on the stand-in
// natives of this folder, and starts the single-instance coordinator without the macOS check.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.MacOS;
using RallaLio.Platform.MacOS.AudioCapture;
using RallaLio.Platform.MacOS.Authentication;
using RallaLio.Platform.MacOS.ExternalBrowser;
using RallaLio.Platform.MacOS.ScreenCapture;
using RallaLio.Platform.MacOS.SecureStorage;
using RallaLio.Platform.MacOS.Updates;
using RallaLio.Platform.MacOS.WindowInteraction;

namespace RallaLio.Platform.StandIn;

public static class PlatformStandIn
{
    public static IServiceCollection AddRallaLioPlatformStandIn(this IServiceCollection services)
    {
        var audio = new StandInAudioNative();
        return services.AddRallaLioMacOSPlatform()
            .Replace(ServiceDescriptor.Singleton<ISecureStorageService>(static _ => new MacOSKeychainStorageService(new StandInKeychainNative())))
            .Replace(ServiceDescriptor.Singleton<IExternalBrowserService>(static provider => new MacOSExternalBrowserService(new StandInBrowserLauncher(
                (provider.GetService<ILoggerFactory>() ?? NullLoggerFactory.Instance).CreateLogger<StandInBrowserLauncher>()))))
            .Replace(ServiceDescriptor.Singleton(_ => new MacOSAudioCaptureService(audio)))
            .Replace(ServiceDescriptor.Singleton<IAutomaticAudioCaptureService>(_ =>
                new MacOSAutomaticAudioCaptureService(audio, static () => new SileroSpeechProbabilityDetector())))
            .Replace(ServiceDescriptor.Singleton<IScreenCaptureService>(static _ => new MacOSScreenCaptureService(new StandInScreenCaptureNative())))
            .Replace(ServiceDescriptor.Singleton<IGlobalHotkeyService>(static _ => new MacOSGlobalHotkeyService(new StandInHotkeyNative())))
            .Replace(ServiceDescriptor.Singleton<IAuthProtocolRegistration>(static _ => new MacOSAuthProtocolRegistration(new StandInAuthProtocolNative())))
            .Replace(ServiceDescriptor.Singleton<IAppInstallerTrustVerifier>(static _ => new MacOSAppInstallerTrustVerifier(new StandInInstallerInspection())))
            .Replace(ServiceDescriptor.Singleton<IAppInstallerLauncher>(static _ => new MacOSAppInstallerLauncher(new StandInUpdateCommandRunner())));
    }

    /// <summary>
    /// As MacOSSingleInstanceCoordinator.TryStart: the first launch holds the instance and gets the
    /// coordinator; a later one forwards its link to it and returns false.
    /// </summary>
    public static bool TryStartInstance(string[] args, out MacOSSingleInstanceCoordinator? coordinator)
    {
        ArgumentNullException.ThrowIfNull(args);
        var name = MacOSSingleInstanceCoordinator.CreateInstanceName(
            Environment.UserName, Environment.ProcessPath ?? AppContext.BaseDirectory);
        var activation = MacOSSingleInstanceCoordinator.ExtractActivation(args);
        if (MacOSSingleInstanceCoordinator.TryAcquire(name, activation, out coordinator)) return true;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            MacOSSingleInstanceCoordinator.ForwardActivationAsync(name, activation!, timeout.Token).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Console.Error.WriteLine("The running copy could not be reached: " + exception.Message);
        }
        return false;
    }
}
