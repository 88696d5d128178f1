/*
 * Starts the desktop app and shuts it down in order. Main first asks the platform layer to start
 * an instance and exits early if that fails. Otherwise it builds a host with file logging, JSON
 * and environment configuration, and the app's service registrations, then starts it. Avalonia
 * then runs on the calling thread until the desktop lifetime ends. The host is stopped and
 * analytics disposed only if the host start succeeded, and the activation coordinator outlives the
 * host.
 */
using Avalonia;
using RallaLio.Desktop.Shared.Diagnostics;
using RallaLio.Application;
using RallaLio.Application.Analytics;
using RallaLio.Application.LocalFiles;
using RallaLio.Infrastructure;
using RallaLio.Infrastructure.LocalFiles;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RallaLio.Desktop;

public static partial class Program
{
    /// <summary>
    /// This is a relative path; SetBasePath makes it resolve against the executable's directory,
    /// not the working directory.
    /// </summary>
    private static readonly string AppSettingsPath = Path.Combine(
        "config",
        "appsettings.json");

    /// <summary>
    /// The desktop UI runs on this thread, so it is marked as a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // When this returns false, Main leaves before any host, logger or window is created.
        if (!PlatformRegistration.TryStartInstance(
                args,
                out var activationCoordinator))
        {
            return;
        }

        // The host's using sits inside this block, so the host is disposed before the coordinator.
        using (activationCoordinator)
        {
            using var host = CreateHost();
            var logger = host.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger("RallaLio.Startup");
            // Lets the finally block tell whether host.Start() succeeded, so a host that never
            // started is not stopped.
            var started = false;

            try
            {
                host.Start();
                started = true;

                var version = typeof(Program).Assembly.GetName().Version;
                LogApplicationStarted(
                    logger,
                    Environment.ProcessId,
                    version,
                    Environment.OSVersion.VersionString);

                // This blocks until the desktop lifetime ends. The lambda defers reading
                // host.Services until App is constructed. Avalonia receives an empty array rather
                // than Main's args.
                BuildAvaloniaApp(
                        () => host.Services,
                        activationCoordinator)
                    .StartWithClassicDesktopLifetime([]);
            }
            catch (Exception exception)
            {
                LogApplicationFailure(logger, exception);
                // The failure is logged before the rethrow, and the rethrow keeps the original
                // stack trace.
                throw;
            }
            finally
            {
                // This runs after both normal exit and failure.
                LogApplicationStopping(logger);
                if (started)
                {
                    // Main is synchronous, so these async calls are blocked on. The host stops
                    // before analytics is disposed, and the using then disposes the host.
                    host.StopAsync().GetAwaiter().GetResult();
                    host.Services.GetRequiredService<IAnalyticsService>()
                        .DisposeAsync()
                        .AsTask()
                        .GetAwaiter()
                        .GetResult();
                }
            }
        }
    }

    public static IHost CreateHost(string[]? args = null)
    {
        // One instance supplies the log directory and is registered as the singleton, so logging
        // and services share one ActiveDirectory.
        var localFiles = new LocalFileStorage();

        return Host.CreateDefaultBuilder(args ?? [])
            .ConfigureLogging(logging =>
            {
                logging.AddProvider(new RollingFileLoggerProvider(
                    Path.Combine(localFiles.ActiveDirectory, "logs")));
            })
            .ConfigureAppConfiguration((_, configuration) =>
            {
                // The JSON file is required, so startup fails if config/appsettings.json is
                // missing beside the executable. Environment variables are added later and so
                // override it, e.g. RALLALIO_ActivationTelemetry__X overrides
                // ActivationTelemetry:X.
                configuration
                    .SetBasePath(AppContext.BaseDirectory)
                    .AddJsonFile(AppSettingsPath, optional: false, reloadOnChange: false)
                    .AddEnvironmentVariables(prefix: "RALLALIO_");
            })
            .ConfigureServices((context, services) =>
            {
                services.AddSingleton<ILocalFileStorage>(localFiles);
                // If the section is missing, Get returns null and default options are used.
                var activationTelemetry = context.Configuration
                    .GetSection("ActivationTelemetry")
                    .Get<ActivationTelemetryOptions>()
                    ?? new ActivationTelemetryOptions();
                services.AddSingleton(activationTelemetry);
                // The policy resolves to the same options object, so both registrations share one
                // configured instance.
                services.AddSingleton<IActivationTelemetryPolicy>(provider =>
                    provider.GetRequiredService<ActivationTelemetryOptions>());

                services.AddRallaLioApplication()
                    .AddRallaLioInfrastructure(context.Configuration)
                    .AddRallaLioPlatform()
                    .AddRallaLioPresentation();
            })
            .Build();
    }

    /// <summary>
    /// The source generator supplies the body, which avoids formatting work when this level is
    /// disabled.
    /// </summary>
    [LoggerMessage(
        EventId = 1001,
        Level = LogLevel.Information,
        Message = "Application started. ProcessId={ProcessId}; Version={Version}; OS={OperatingSystem}")]
    private static partial void LogApplicationStarted(
        ILogger logger,
        int processId,
        Version? version,
        string operatingSystem);

    [LoggerMessage(
        EventId = 1002,
        Level = LogLevel.Critical,
        Message = "Application terminated unexpectedly")]
    private static partial void LogApplicationFailure(
        ILogger logger,
        Exception exception);

    [LoggerMessage(
        EventId = 1003,
        Level = LogLevel.Information,
        Message = "Application is stopping")]
    private static partial void LogApplicationStopping(ILogger logger);

    /// <summary>Used as the Avalonia entry point (AppBuilder).</summary>
    public static AppBuilder BuildAvaloniaApp(
        Func<IServiceProvider>? services = null,
        IApplicationActivationCoordinator? activationCoordinator = null) =>
        AppBuilder.Configure(() => new App(
                services?.Invoke(),
                activationCoordinator))
            .UsePlatformDetect()
            .With(new Win32PlatformOptions
            {
                OverlayPopups = true
            })
            .With(new AvaloniaNativePlatformOptions
            {
                OverlayPopups = true
            })
            .With(new MacOSPlatformOptions
            {
                ShowInDock = true
            })
            .WithInterFont()
            .LogToTrace();
}
