/*
 * Checks the desktop host's wiring without a user flow. Every presentation registration resolves
 * from the program's host, the update options name the macos platform with a canonical manifest
 * URL, and a second launch passes its link to the first instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RallaLio.Desktop;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Infrastructure.Configuration;

namespace RallaLio.Tests.Desktop.Shell;

[Collection("Desktop shell")]
public sealed class ShellStartTests
{
    [Fact]
    public Task The_host_resolves_every_registered_view_and_view_model()
    {
        return ShellTestHost.OnUiThreadAsync(async () =>
        {
            await using var test = await ShellTestHost.StartAsync();
            using var host = test.CreateProgramHost();

            // A fresh collection is filled only to list the presentation registrations. Each
            // registered service type must then resolve from the real host.
            foreach (var descriptor in new ServiceCollection().AddRallaLioPresentation())
            {
                Assert.NotNull(host.Services.GetRequiredService(descriptor.ServiceType));
            }

            // One shell view model serves every window.
            Assert.Same(host.Services.GetRequiredService<ShellViewModel>(), host.Services.GetRequiredService<ShellViewModel>());
        });
    }

    [Fact]
    public async Task The_macOS_platform_checks_for_updates_on_the_macOS_channel()
    {
        await using var test = await ShellTestHost.StartAsync();
        using var host = test.CreateProgramHost();

        var updates = host.Services.GetRequiredService<IOptions<UpdateOptions>>().Value;
        Assert.Equal(("macos", true), (updates.Platform, updates.HasCanonicalManifestUrl()));
    }

    [Fact]
    public async Task A_second_launch_hands_its_link_to_the_running_copy()
    {
        const string link = "rallalio://auth/callback?code=abc&state=xyz";
        // The first TryStartInstance claims the instance and returns a handle. A second call with
        // the link is refused and gets null, and the link arrives through the first handle's
        // subscription.
        Assert.True(PlatformRegistration.TryStartInstance([], out var first));
        using (first)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread
            // that delivers the activation.
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            first!.Subscribe(activation => received.TrySetResult(activation));

            Assert.False(PlatformRegistration.TryStartInstance([link], out var second));
            Assert.Null(second);
            Assert.Equal(link, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
