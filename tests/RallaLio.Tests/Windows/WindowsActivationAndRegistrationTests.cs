using Microsoft.Extensions.DependencyInjection;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows;
using RallaLio.Platform.Windows.Authentication;

namespace RallaLio.Tests.Windows;

public sealed class WindowsActivationAndRegistrationTests
{
    private sealed class FakeRegistry : IAuthProtocolRegistry
    {
        public AuthProtocolRegistrySnapshot Effective { get; set; } = new(false, false, null);
        public bool WritesForeignKey { get; init; }
        public AuthProtocolRegistrySnapshot ReadEffective() => Effective;
        public bool TryCreateCurrentUserRegistration(string executablePath)
        {
            Effective = new(true, true, WritesForeignKey ? "\"C:\\Other.exe\" \"%1\"" : $"\"{executablePath}\" \"%1\"");
            return true;
        }
    }

    [Fact]
    public void Registration_creates_the_handler_and_never_takes_over_a_foreign_one()
    {
        const string exe = "/opt/RallaLio/RallaLio.exe";
        var registry = new FakeRegistry();
        var registration = new WindowsAuthProtocolRegistration(registry, exe);

        Assert.False(registration.IsRegisteredForCurrentApplication());
        Assert.Equal(AuthProtocolRegistrationResult.Registered, registration.TryRegisterForCurrentApplication());
        Assert.True(registration.IsRegisteredForCurrentApplication());

        var raced = new WindowsAuthProtocolRegistration(new FakeRegistry { WritesForeignKey = true }, exe);
        Assert.Equal(AuthProtocolRegistrationResult.OwnedByAnotherApplication, raced.TryRegisterForCurrentApplication());
        Assert.Equal(AuthProtocolRegistrationResult.Failed,
            new WindowsAuthProtocolRegistration(new FakeRegistry(), "/usr/share/dotnet/dotnet.exe").TryRegisterForCurrentApplication());
    }

    [Fact]
    public async Task Second_launch_forwards_its_callback_link_to_the_first()
    {
        var name = WindowsSingleInstanceCoordinator.CreateInstanceName("test-" + Guid.NewGuid(), "/opt/RallaLio/RallaLio.exe");
        const string link = "rallalio://auth/callback?code=abc&state=xyz";
        var received = new List<string?>();
        var linkArrived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        Assert.True(WindowsSingleInstanceCoordinator.TryAcquire(name, null, out var first));
        using (first)
        {
            first!.Subscribe(activation =>
            {
                lock (received) received.Add(activation);
                if (activation is not null) linkArrived.TrySetResult(activation);
            });
            Assert.False(WindowsSingleInstanceCoordinator.TryAcquire(name, link, out var second));
            Assert.Null(second);

            await WindowsSingleInstanceCoordinator.ForwardActivationAsync(name, link, CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(link, await linkArrived.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        // The plain first launch delivers nothing; only the forwarded link arrives.
        Assert.Equal([link], received);
        Assert.True(WindowsSingleInstanceCoordinator.TryAcquire(name, null, out var again));
        again!.Dispose();
    }

    [Theory]
    [InlineData("RALLALIO://AUTH/callback?x=1", true)]
    [InlineData("rallalio://auth/Callback", false)]
    [InlineData("rallalio://auth:443/callback", false)]
    [InlineData("rallalio://u:p@auth/callback", false)]
    [InlineData("rallalio://auth/callback#frag", false)]
    [InlineData("https://auth/callback", false)]
    public void Only_the_sign_in_callback_link_is_taken_from_the_arguments(string argument, bool accepted)
    {
        Assert.Equal(accepted ? argument : null, WindowsSingleInstanceCoordinator.ExtractActivation(["--flag", argument]));
    }

    [Fact]
    public void Windows_registration_builds_every_platform_service_the_desktop_resolves()
    {
        using var provider = new ServiceCollection().AddLogging().AddRallaLioWindowsPlatform().BuildServiceProvider();
        Type[] resolved =
        [
            typeof(IPlatformInformationService), typeof(ISecureStorageService), typeof(IExternalBrowserService),
            typeof(IAudioCaptureService), typeof(IAudioInputDeviceService), typeof(IAudioOutputDeviceService),
            typeof(IAutomaticAudioCaptureService), typeof(IScreenCaptureService), typeof(IWindowPrivacyService),
            typeof(ICursorPrivacyService), typeof(IWindowCursorService), typeof(IWindowTaskSwitcherService),
            typeof(IWindowActivationService), typeof(IGlobalHotkeyService), typeof(IApplicationDockService),
            typeof(IAuthProtocolRegistration), typeof(IAppInstallerLauncher), typeof(IAppInstallerTrustVerifier),
        ];

        Assert.All(resolved, type => Assert.NotNull(provider.GetRequiredService(type)));
        Assert.Same(PlatformCapabilities.Windows, provider.GetRequiredService<IPlatformCapabilities>());
        // One audio service and one privacy service stand behind their several interfaces.
        Assert.Same(provider.GetRequiredService<IAudioCaptureService>(), provider.GetRequiredService<IAudioOutputDeviceService>());
        Assert.Same(provider.GetRequiredService<IWindowPrivacyService>(), provider.GetRequiredService<ICursorPrivacyService>());
    }
}
