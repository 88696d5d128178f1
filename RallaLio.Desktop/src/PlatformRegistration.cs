using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using RallaLio.Infrastructure.Configuration;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.MacOS;
using RallaLio.Platform.MacOS.Authentication;
using RallaLio.Platform.Windows;
using RallaLio.Platform.Windows.Authentication;
#if RALLALIO_STANDIN
using RallaLio.Platform.StandIn;
#endif

namespace RallaLio.Desktop;

/// <summary>
/// Chooses the operating-system layer: Windows and macOS get their own platform and single-instance
/// coordinator; any other system (a build on Linux) gets the platform stand-in.
/// </summary>
internal static class PlatformRegistration
{
    /// <summary>
    /// Returns false when another copy already runs; the launch link has then been handed to it.
    /// </summary>
    public static bool TryStartInstance(string[] args, out IApplicationActivationCoordinator? coordinator)
    {
        bool started;
        if (OperatingSystem.IsWindows())
        {
            started = WindowsSingleInstanceCoordinator.TryStart(args, out var windows);
            coordinator = windows;
            return started;
        }

        if (OperatingSystem.IsMacOS())
        {
            started = MacOSSingleInstanceCoordinator.TryStart(args, out var macOS);
            coordinator = macOS;
            return started;
        }

#if RALLALIO_STANDIN
        started = PlatformStandIn.TryStartInstance(args, out var standIn);
        coordinator = standIn;
        return started;
#else
        throw new PlatformNotSupportedException();
#endif
    }

    public static IServiceCollection AddRallaLioPlatform(this IServiceCollection services)
    {
        if (OperatingSystem.IsWindows())
        {
            return services.AddRallaLioWindowsPlatform();
        }

        if (OperatingSystem.IsMacOS())
        {
            return services.AddRallaLioMacOSPlatform().AddMacOSUpdateChannel();
        }

#if RALLALIO_STANDIN
        return services.AddRallaLioPlatformStandIn().AddMacOSUpdateChannel();
#else
        throw new PlatformNotSupportedException();
#endif
    }

    /// <summary>
    /// The macOS platform checks for updates on the macOS channel of the configured site, for the
    /// process's architecture; Windows keeps the file's channel.
    /// </summary>
    private static IServiceCollection AddMacOSUpdateChannel(this IServiceCollection services) =>
        services.PostConfigure<UpdateOptions>(options =>
        {
            options.Platform = "macos";
            options.Architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            options.ManifestUrl = new Uri(options.ManifestUrl, $"/updates/macos/{options.Architecture}/latest.json");
        });
}
