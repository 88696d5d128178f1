/*
 * Registers the application's singletons and the probe driver as a hosted service; the concrete
 * analytics and social sign-in services are each registered once and their interfaces resolve to
 * that same instance, so one AnalyticsService owns the only delivery worker.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RallaLio.Application.Analytics;
using RallaLio.Application.Authentication;

namespace RallaLio.Application;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the application services. ActivationTelemetryOptions and IActivationTelemetryPolicy
    /// are registered by the host from configuration.
    /// </summary>
    public static IServiceCollection AddRallaLioApplication(this IServiceCollection services)
    {
        // TryAdd keeps a TimeProvider the host registered earlier, such as a fake clock.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ApplicationState>();
        services.AddSingleton<IPerformanceTelemetryPolicy, PerformanceTelemetryPolicy>();
        services.AddSingleton<AnalyticsService>();
        services.AddSingleton<IAnalyticsService>(provider => provider.GetRequiredService<AnalyticsService>());
        services.AddSingleton<PerformanceProbeScheduler>();
        services.AddHostedService<PerformanceProbeDriver>();
        services.AddSingleton<SocialAuthService>();
        services.AddSingleton<ISocialAuthService>(provider => provider.GetRequiredService<SocialAuthService>());
        return services;
    }
}
