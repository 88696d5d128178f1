/*
 * Builds the environment for the design tests. It starts BackendStandIn on a loopback address and
 * registers the program's application and infrastructure services with the API base URL pointed at
 * it. It then registers a new account and creates one session and one chat for it through the
 * registered API client. NewStoreAsync hands out SystemDesignStore instances bound to that
 * account, and DisposeAsync tears everything down.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RallaLio.Application;
using RallaLio.Application.Analytics;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Application.SystemDesign;
using RallaLio.Backend;
using RallaLio.Infrastructure;
using RallaLio.Infrastructure.SystemDesign;
using RallaLio.Platform.Abstractions;
using RallaLio.Tests.Infrastructure;

namespace RallaLio.Tests.Desktop.Design;

/// <summary>
/// The backend stand-in on a loopback port and the services the program registers against it,
/// signed in as a fresh account that owns one session with one chat.
/// </summary>
internal sealed class DesignBackend : IAsyncDisposable
{
    public required BackendStandIn Server { get; init; }
    public required ServiceProvider Services { get; init; }
    public required string Email { get; init; }
    public required string AccountId { get; init; }
    public required string SessionId { get; init; }
    public required string ChatId { get; init; }
    /// <summary>
    /// Temporary folder handed to SystemDesignFileDraftStorage, so drafts written by any store from
    /// this backend land here and are removed on dispose.
    /// </summary>
    public required TemporaryDirectory DraftDirectory { get; init; }

    public IBackendApiClient Api => Services.GetRequiredService<IBackendApiClient>();

    /// <summary>
    /// configure runs after the default registrations and before the provider is built, so a test
    /// can add to or change them, as the save-timeout test does with the HTTP client.
    /// </summary>
    public static async Task<DesignBackend> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var server = await BackendStandIn.StartAsync();
        var drafts = new TemporaryDirectory();
        var collection = new ServiceCollection();
        collection
            .AddLogging()
            .AddSingleton<ISecureStorageService, MemorySecureStorage>()
            .AddSingleton(new ActivationTelemetryOptions())
            .AddSingleton<IActivationTelemetryPolicy>(provider => provider.GetRequiredService<ActivationTelemetryOptions>())
            .AddRallaLioApplication()
            .AddRallaLioInfrastructure(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Api:BaseUrl"] = server.BaseAddress.ToString() }).Build())
            .AddSingleton<ISystemDesignDraftStorage>(provider =>
                new SystemDesignFileDraftStorage(provider.GetRequiredService<ISecureStorageService>(), drafts.Path));
        configure?.Invoke(collection);
        var services = collection.BuildServiceProvider();
        var api = services.GetRequiredService<IBackendApiClient>();
        // A new GUID in the address gives each start its own account.
        var email = $"design-{Guid.NewGuid():N}@example.test";
        // The session and chat are created right after registering, with no separate sign-in call;
        // the password is passed twice as the password and its confirmation.
        var auth = await api.RegisterAsync(email, "design-password-1", "design-password-1", CancellationToken.None);
        var session = await api.CreateSessionAsync(new CreateSessionRequest("System design", null, null, null, "ru", [], null), CancellationToken.None);
        var chat = await api.CreateChatAsync(session.Id, new CreateChatRequest("Design chat", "auto"), CancellationToken.None);
        return new DesignBackend
        {
            Server = server, Services = services, Email = email, AccountId = auth.User.Id, SessionId = session.Id,
            ChatId = chat.Id, DraftDirectory = drafts
        };
    }

    /// <summary>A store as the program makes it: over the registered API, draft storage and codec.</summary>
    public async Task<SystemDesignStore> NewStoreAsync()
    {
        // ActivatorUtilities fills the constructor from Services and builds a new instance on
        // every call. Two calls therefore give two independent stores over the same API and draft
        // storage, which the conflict tests use as two editors.
        var store = ActivatorUtilities.CreateInstance<SystemDesignStore>(Services);
        // Binds the store to the registered account before the caller opens or creates anything.
        await store.SetAccountAsync(AccountId);
        return store;
    }

    public async ValueTask DisposeAsync()
    {
        // The provider and its clients are disposed before the server shuts down, and the draft
        // folder is deleted last.
        await Services.DisposeAsync();
        await Server.DisposeAsync();
        DraftDirectory.Dispose();
    }
}
