using System.Net.Http.Json;
using Avalonia;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RallaLio.Backend;
using RallaLio.Desktop;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Tests.Infrastructure;

namespace RallaLio.Tests.Desktop.Shell;

/// <summary>
/// The desktop's own host (Program.CreateHost) over a private local-data folder, against the
/// backend stand-in; the Avalonia test application is the desktop's App without services.
/// </summary>
public sealed class ShellTestHost : IAsyncDisposable
{
    private readonly string? previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? previousBaseUrl = Environment.GetEnvironmentVariable("RALLALIO_Api__BaseUrl");
    private readonly TemporaryDirectory dataHome = new();

    private ShellTestHost(BackendStandIn backend)
    {
        Backend = backend;
    }

    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(ShellTestHost)));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder
        .Configure(() => new App(null, null))
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs a test body on the headless UI thread of the desktop's App.</summary>
    public static Task OnUiThreadAsync(Func<Task> body) =>
        Session.Value.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    public BackendStandIn Backend { get; private set; }

    public static async Task<ShellTestHost> StartAsync()
    {
        var backend = await BackendStandIn.StartAsync();
        var host = new ShellTestHost(backend);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", host.dataHome.Path);
        Environment.SetEnvironmentVariable("RALLALIO_Api__BaseUrl", backend.BaseAddress.ToString());
        return host;
    }

    /// <summary>One start of the program's host; a second call is the next start.</summary>
    public IHost CreateProgramHost()
    {
        var host = RallaLio.Desktop.Program.CreateHost();
        host.Start();
        return host;
    }

    /// <summary>Signs in through the shell's login form.</summary>
    public static async Task<ShellViewModel> SignInAsync(IServiceProvider services, string email, string password)
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        shell.Email = email;
        shell.Password = password;
        await shell.SubmitAuthCommand.ExecuteAsync(null);
        return shell;
    }

    /// <summary>Waits up to 20 s for a state the program reaches on its own.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The expected state did not arrive in time.");
            await Task.Delay(5);
        }
    }

    /// <summary>
    /// A new stand-in on the same address: every account and token the client holds is unknown.
    /// </summary>
    public async Task RestartBackendAsync()
    {
        var port = Backend.BaseAddress.Port;
        await Backend.DisposeAsync();
        Backend = await BackendStandIn.StartAsync(port);
    }

    public async Task RegisterAsync(string email, string password)
    {
        using var client = new HttpClient { BaseAddress = Backend.BaseAddress };
        using var response = await client.PostAsJsonAsync("auth/register",
            new { email, password, password_confirmation = password });
        response.EnsureSuccessStatusCode();
    }

    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        Environment.SetEnvironmentVariable("RALLALIO_Api__BaseUrl", previousBaseUrl);
        await Backend.DisposeAsync();
        dataHome.Dispose();
    }
}
