using System.Diagnostics;
using System.Runtime.CompilerServices;
using RallaLio.Platform.MacOS.Authentication;

namespace RallaLio.Tests.MacOS;

/// <summary>
/// The single-instance coordinator across two processes: this test process holds the instance and
/// a second process (this assembly run with `dotnet exec`) forwards its link to it.
/// </summary>
public sealed class MacOSSingleInstanceTests
{
    private const string SecondLaunch = "--rallalio-macos-second-launch";

    [Fact]
    public async Task A_second_launch_forwards_its_link_to_the_running_copy()
    {
        var name = "RallaLioAI.Tests." + Guid.NewGuid().ToString("N")[..12];
        Assert.True(MacOSSingleInstanceCoordinator.TryAcquire(name, null, out var coordinator));
        using var _ = coordinator;
        var received = new List<string>();
        var link = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        coordinator!.Subscribe(activation => { lock (received) received.Add(activation); link.TrySetResult(activation); });

        // A launch without a link brings nothing to the handler; the one with a link delivers it.
        Assert.Equal(0, await LaunchSecondAsync(name, ""));
        Assert.Equal(0, await LaunchSecondAsync(name, "rallalio://auth/callback?code=abc&state=xyz"));

        Assert.Equal("rallalio://auth/callback?code=abc&state=xyz", await link.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(MacOSSingleInstanceCoordinator.TryAcquire(name, null, out var second));
        Assert.Null(second);
        lock (received) Assert.Single(received);
    }

    [Fact]
    public void Only_an_exact_callback_link_is_taken_from_the_arguments()
    {
        string[] args =
        [
            "--verbose", "https://auth/callback", "rallalio://auth/Callback", "rallalio://auth:443/callback",
            "rallalio://user@auth/callback", "rallalio://auth/callback#x", "rallalio://login/callback",
            "RALLALIO://AUTH/callback?code=1",
        ];

        Assert.Equal("RALLALIO://AUTH/callback?code=1", MacOSSingleInstanceCoordinator.ExtractActivation(args));
    }

    [Fact]
    public void The_instance_is_free_again_after_the_first_copy_ends()
    {
        var name = "RallaLioAI.Tests." + Guid.NewGuid().ToString("N")[..12];
        Assert.True(MacOSSingleInstanceCoordinator.TryAcquire(name, null, out var first));
        first!.Dispose();

        Assert.True(MacOSSingleInstanceCoordinator.TryAcquire(name, null, out var again));
        again!.Dispose();
    }

    private static async Task<int> LaunchSecondAsync(string name, string link)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        foreach (var argument in new[] { "exec", typeof(MacOSSingleInstanceTests).Assembly.Location, SecondLaunch, name, link })
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start)!;
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return process.ExitCode;
    }

    /// <summary>
    /// In the second process, forwards the link as a later launch of the app does, then exits.
    /// </summary>
#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void RunSecondLaunch()
    {
        var args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, SecondLaunch);
        if (index < 0 || index + 2 >= args.Length) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var link = args[index + 2].Length == 0 ? null : args[index + 2];
        MacOSSingleInstanceCoordinator.ForwardActivationAsync(args[index + 1], link!, timeout.Token).GetAwaiter().GetResult();
        Environment.Exit(0);
    }
}
