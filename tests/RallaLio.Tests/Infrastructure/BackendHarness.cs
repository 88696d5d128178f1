/*
 * Builds a service provider over the application and infrastructure layers, pointed by
 * configuration at a BackendStandIn on loopback. Secure storage is kept in memory, local files and
 * the analytics queue live under a temporary folder, and a RedirectBrowser handles browser
 * sign-in. Tests reach services through Api or Get<T> and create accounts with SignUpAsync.
 * DisposeAsync releases the provider, then the backend, then the folder.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RallaLio.Application;
using RallaLio.Application.Analytics;
using RallaLio.Application.Common;
using RallaLio.Application.LocalFiles;
using RallaLio.Backend;
using RallaLio.Infrastructure;
using RallaLio.Infrastructure.Analytics;
using RallaLio.Infrastructure.LocalFiles;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Tests.Infrastructure;

/// <summary>
/// The backend stand-in on a loopback port and the two lower layers joined as the program joins
/// them, with in-memory secure storage and a browser that hands the app's callback link back.
/// </summary>
internal sealed class BackendHarness : IAsyncDisposable
{
    private readonly TemporaryDirectory root = new();

    private BackendHarness(BackendStandIn backend)
    {
        Backend = backend;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Api:BaseUrl"] = backend.BaseAddress.ToString(),
            ["Updates:ManifestUrl"] = "https://rallalio.ai/updates/windows/x64/latest.json"
        }).Build();
        // One options object is registered both as itself and as the telemetry policy, so both
        // lookups return the same instance with activation and its second version enabled.
        var telemetry = new ActivationTelemetryOptions { Enabled = true, ActivationV2Enabled = true };
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ISecureStorageService>(new MemorySecureStorage())
            .AddSingleton<ILocalFileStorage>(new LocalFileStorage(root.Path))
            .AddSingleton(telemetry)
            .AddSingleton<IActivationTelemetryPolicy>(telemetry)
            .AddSingleton<IExternalBrowserService>(Browser)
            .AddSingleton<IAuthProtocolRegistration>(Browser)
            .AddRallaLioApplication()
            .AddRallaLioInfrastructure(configuration);
        // This registration comes after AddRallaLioInfrastructure, so the container resolves this
        // queue, whose file sits in the temporary folder, as the single IAnalyticsEventQueue.
        services.AddSingleton<IAnalyticsEventQueue>(new AnalyticsEventQueue(Path.Combine(root.Path, "queue.json")));
        // ValidateOnBuild makes a missing dependency fail when the harness is built rather than at
        // first use.
        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    public BackendStandIn Backend { get; }

    public ServiceProvider Services { get; }

    public RedirectBrowser Browser { get; } = new();

    public IBackendApiClient Api => Services.GetRequiredService<IBackendApiClient>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<BackendHarness> StartAsync() => new(await BackendStandIn.StartAsync());

    public async Task<string> SignUpAsync(string email, bool paid = false)
    {
        // The paid mark is set in the store by email before the account is registered.
        if (paid) Backend.Store.SetPaid(email);
        // Registration goes through the real API client with a fixed password and its
        // confirmation, and the new user's id is returned.
        var result = await Api.RegisterAsync(email, "correct horse", "correct horse", CancellationToken.None);
        return result.User.Id;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await Backend.DisposeAsync();
        root.Dispose();
    }

    /// <summary>
    /// Opens a page the way a browser would and keeps the rallalio: link it is redirected to.
    /// </summary>
    internal sealed class RedirectBrowser : IExternalBrowserService, IAuthProtocolRegistration
    {
        // The stand-in serves the authorize page over HTTPS with its own loopback certificate.
        private readonly HttpClient http = new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (request, _, _, _) => request.RequestUri is { IsLoopback: true },
        });

        /// <summary>
        /// Completes once with the redirect target or an error. The TrySet calls keep a later Open
        /// from throwing.
        /// </summary>
        public TaskCompletionSource<string> Callback { get; } = new();

        public bool IsRegisteredForCurrentApplication() => true;

        /// <summary>
        /// Open returns at once and discards the task, so the outcome reaches the test only through
        /// Callback.
        /// </summary>
        public void Open(Uri uri) => _ = FollowAsync(uri);

        private async Task FollowAsync(Uri uri)
        {
            try
            {
                using var response = await http.GetAsync(uri);
                // Redirects are not followed, so a 302 with a Location header yields the app's own
                // link unchanged. Any other status fails Callback.
                if (response.StatusCode == HttpStatusCode.Redirect && response.Headers.Location is { } location)
                    Callback.TrySetResult(location.OriginalString);
                else Callback.TrySetException(new HttpRequestException($"No redirect: {response.StatusCode}"));
            }
            catch (HttpRequestException exception)
            {
                // Only HTTP request failures are passed to Callback; other exceptions stay on the
                // discarded task.
                Callback.TrySetException(exception);
            }
        }
    }
}
