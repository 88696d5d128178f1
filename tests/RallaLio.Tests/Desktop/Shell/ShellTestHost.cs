using System.Net.Http.Json;
using Avalonia;
using Avalonia.Headless;
using Microsoft.Extensions.Hosting;
using RallaLio.Backend;
using RallaLio.Desktop;

namespace RallaLio.Tests.Desktop.Shell;

/// <summary>
/// The desktop's own host (Program.CreateHost) over a private local-data folder, against the
/// backend stand-in; the Avalonia test application is the desktop's App without services.
/// </summary>
public sealed class ShellTestHost : IAsyncDisposable
{
    private readonly string? previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? previousBaseUrl = Environment.GetEnvironmentVariable("RALLALIO_Api__BaseUrl");

    private ShellTestHost(BackendStandIn backend, string dataHome)
    {
        Backend = backend;
        DataHome = dataHome;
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

    public string DataHome { get; }

    public static async Task<ShellTestHost> StartAsync()
    {
        var backend = await BackendStandIn.StartAsync();
        var dataHome = Directory.CreateTempSubdirectory("rallalio-shell-").FullName;
        var host = new ShellTestHost(backend, dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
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
        try { Directory.Delete(DataHome, recursive: true); } catch (IOException) { }
    }
}
