/*
 * Fills the service collection with the app's infrastructure: bound options, two named HTTP
 * clients, the backend API client, analytics, updates and system design services. The backend
 * client's message pipeline runs the diagnostic handler, then the bearer token handler, before
 * each request is sent. A single BackendApiClient instance is built from the backend named client
 * and handed out for three interfaces as well as its own type. Nearly all registrations are
 * singletons, so each one is built on first resolution and then shared.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using RallaLio.Application.Analytics;
using RallaLio.Application.Authentication;
using RallaLio.Application.Common;
using RallaLio.Application.LocalFiles;
using RallaLio.Application.Settings;
using RallaLio.Application.SystemDesign;
using RallaLio.Application.Updates;
using RallaLio.Infrastructure.Analytics;
using RallaLio.Infrastructure.Authentication;
using RallaLio.Infrastructure.Configuration;
using RallaLio.Infrastructure.Http;
using RallaLio.Infrastructure.Settings;
using RallaLio.Infrastructure.SystemDesign;
using RallaLio.Infrastructure.Updates;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Each name is used both to configure a client and to create it, so the two uses must stay
    /// identical.
    /// </summary>
    private const string BackendClientName = "RallaLio.Backend";
    private const string UpdatesClientName = "RallaLio.Updates";

    /// <summary>
    /// Registers the backend client and the local services. One BackendApiClient serves every
    /// interface it implements, so SessionExpired and the token checks are shared. Api is
    /// validated at start; Updates only when used, so a bad update channel reads as not
    /// configured instead of stopping the app.
    /// </summary>
    public static IServiceCollection AddRallaLioInfrastructure(this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddOptions<ApiOptions>().Bind(configuration.GetSection(ApiOptions.SectionName))
            .ValidateDataAnnotations().ValidateOnStart();
        services.AddOptions<UpdateOptions>().Bind(configuration.GetSection(UpdateOptions.SectionName))
            .ValidateDataAnnotations();
        // TryAdd keeps any TimeProvider registered before this call, so an earlier registration
        // wins over the system clock.
        services.TryAddSingleton(TimeProvider.System);

        services.AddSingleton<IAccessTokenProvider, SecureAccessTokenProvider>();
        services.AddSingleton<SseParser>();
        services.AddTransient<DiagnosticHttpHandler>();
        services.AddTransient<BearerTokenHandler>();
        services.AddHttpClient(BackendClientName, (provider, client) =>
            {
                var api = provider.GetRequiredService<IOptions<ApiOptions>>().Value;
                // Relative paths replace the last segment of a base address without a trailing slash.
                var baseUrl = api.BaseUrl.ToString();
                client.BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
                client.Timeout = TimeSpan.FromSeconds(api.RequestTimeoutSeconds);
            })
            // Outermost, so the logged times include the token lookup.
            .AddHttpMessageHandler<DiagnosticHttpHandler>()
            .AddHttpMessageHandler<BearerTokenHandler>();
        // ActivatorUtilities takes the named HttpClient as an explicit argument and resolves the
        // remaining constructor parameters from the container.
        services.AddSingleton(provider => ActivatorUtilities.CreateInstance<BackendApiClient>(provider,
            provider.GetRequiredService<IHttpClientFactory>().CreateClient(BackendClientName)));
        services.AddSingleton<IBackendApiClient>(provider => provider.GetRequiredService<BackendApiClient>());
        services.AddSingleton<ISocialAuthApi>(provider => provider.GetRequiredService<BackendApiClient>());
        services.AddSingleton<IPerformanceProbeApi>(provider => provider.GetRequiredService<BackendApiClient>());

        // The queue's time source is read with GetService, which the TryAdd above keeps from being
        // null unless it is removed later.
        services.AddSingleton<IAnalyticsEventQueue>(provider =>
            new AnalyticsEventQueue(null, provider.GetService<TimeProvider>()));
        services.AddSingleton<IAnalyticsTransport, BackendAnalyticsTransport>();

        services.AddHttpClient(UpdatesClientName, (provider, client) =>
        {
            // An invalid Updates section leaves the default timeout; the service then reports
            // the channel as not configured.
            try
            {
                // Reading Value runs validation and throws OptionsValidationException when it
                // fails; HttpClient's default timeout of 100 seconds then stays in place.
                client.Timeout = TimeSpan.FromSeconds(
                    provider.GetRequiredService<IOptions<UpdateOptions>>().Value.RequestTimeoutSeconds);
            }
            catch (OptionsValidationException)
            {
            }
        });
        // The trust verifier is optional and comes through as null when none is registered, while
        // ILocalFileStorage is required and its absence makes this resolution throw.
        services.AddSingleton<IAppUpdateService>(provider => new AppUpdateService(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient(UpdatesClientName),
            provider.GetRequiredService<IOptions<UpdateOptions>>(),
            provider.GetRequiredService<ILocalFileStorage>(),
            provider.GetService<IAppInstallerTrustVerifier>()));

        services.AddSingleton<ISystemDesignApi, SystemDesignApi>();
        // Resolution throws if no ISecureStorageService is registered.
        services.AddSingleton<ISystemDesignDraftStorage>(provider =>
            new SystemDesignFileDraftStorage(provider.GetRequiredService<ISecureStorageService>()));
        services.AddSingleton<ISystemDesignContractCodec, JsonSystemDesignContractCodec>();
        services.AddSingleton<IChatViewPreferences>(_ => new LocalChatViewPreferences());
        return services;
    }
}
