using System.Diagnostics;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.MacOS.Authentication;
using RallaLio.Platform.MacOS.ExternalBrowser;
using RallaLio.Platform.MacOS.ScreenCapture;
using RallaLio.Platform.MacOS.SecureStorage;
using RallaLio.Platform.MacOS.WindowInteraction;
using RallaLio.Platform.StandIn;

namespace RallaLio.Tests.MacOS;

/// <summary>
/// Screen capture, keychain, hotkeys, browser and sign-in link registration of the macOS platform,
/// each through its native seam. Screen capture and hotkeys need the X display of DISPLAY.
/// </summary>
public sealed class MacOSServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("rallalio-macos-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task Screen_capture_returns_the_region_as_png()
    {
        var service = new MacOSScreenCaptureService(new StandInScreenCaptureNative());

        var capture = await service.CaptureRegionAsync(new ScreenRegion(10, 20, 300, 200), CancellationToken.None);

        Assert.Equal((300, 200), (capture.Width, capture.Height));
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], capture.PngBytes[..4]);
    }

    [Fact]
    public async Task Screen_capture_refuses_an_image_over_the_limits_or_without_png_signature()
    {
        var oversized = new MacOSScreenCaptureService(new FixedCapture(new ScreenCapture([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], 2001, 2000)));
        var notPng = new MacOSScreenCaptureService(new FixedCapture(new ScreenCapture(new byte[16], 10, 10)));

        await Assert.ThrowsAsync<InvalidDataException>(() => oversized.CaptureFullScreenAsync(CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => notPng.CaptureFullScreenAsync(CancellationToken.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = notPng.CaptureRegionAsync(new ScreenRegion(0, 0, 0, 5), CancellationToken.None); });
    }

    [Fact]
    public async Task A_capture_the_bridge_fails_is_reported_and_its_request_cancelled()
    {
        var bridge = new FailingBridge();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new MacOSScreenCaptureNative(bridge).CaptureAsync(null, CancellationToken.None));

        Assert.Equal(bridge.Begun, bridge.Cancelled);
    }

    [Fact]
    public async Task Keychain_stores_retrieves_and_removes_a_value()
    {
        var storage = new MacOSKeychainStorageService(new StandInKeychainNative(Path.Combine(folder, "keychain.json")));

        await storage.StoreAsync("access-token", "секрет-1", CancellationToken.None);
        await storage.StoreAsync("access-token", "секрет-2", CancellationToken.None);
        Assert.Equal("секрет-2", await storage.RetrieveAsync("access-token", CancellationToken.None));
        await storage.RemoveAsync("access-token", CancellationToken.None);
        await storage.RemoveAsync("access-token", CancellationToken.None);
        Assert.Null(await storage.RetrieveAsync("access-token", CancellationToken.None));
    }

    [Fact]
    public async Task Keychain_errors_other_than_not_found_are_raised()
    {
        var storage = new MacOSKeychainStorageService(new FailingKeychain());

        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.RetrieveAsync("k", CancellationToken.None).AsTask());
        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.RemoveAsync("k", CancellationToken.None).AsTask());
    }

    [Fact]
    public async Task A_registered_hotkey_fires_when_pressed()
    {
        using var service = new MacOSGlobalHotkeyService(new StandInHotkeyNative());
        var pressed = new TaskCompletionSource<GlobalHotkeyActivatedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.Activated += (_, e) => pressed.TrySetResult(e);

        Assert.True(service.TryRegister(42, 7, new GlobalHotkeyGesture("R", GlobalHotkeyModifiers.Control | GlobalHotkeyModifiers.Alt)));
        using (var xdotool = Process.Start("xdotool", ["key", "ctrl+alt+r"])) await xdotool.WaitForExitAsync();
        var activation = await pressed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal((42, 7), ((int)activation.WindowHandle, activation.Id));
        service.Unregister(42, 7);
    }

    [Fact]
    public void Hotkeys_map_to_carbon_codes_and_refuse_duplicates_and_bare_keys()
    {
        var native = new RecordingHotkeys();
        using var service = new MacOSGlobalHotkeyService(native);

        Assert.True(service.TryRegister(1, 1, new GlobalHotkeyGesture("PageDown", GlobalHotkeyModifiers.Command | GlobalHotkeyModifiers.Shift)));
        Assert.False(service.TryRegister(1, 1, new GlobalHotkeyGesture("A", GlobalHotkeyModifiers.Control)));
        Assert.False(service.TryRegister(1, 2, new GlobalHotkeyGesture("A", GlobalHotkeyModifiers.None)));
        Assert.False(service.TryRegister(1, 3, new GlobalHotkeyGesture("OemTilde", GlobalHotkeyModifiers.Control)));
        Assert.Equal((121u, 0x300u), (native.Key, native.Modifiers));
    }

    [Fact]
    public void A_press_of_an_old_registration_is_dropped_after_registering_again()
    {
        var native = new RecordingHotkeys();
        using var service = new MacOSGlobalHotkeyService(native);
        var count = 0;
        service.Activated += (_, _) => count++;
        service.TryRegister(1, 1, new GlobalHotkeyGesture("B", GlobalHotkeyModifiers.Control));
        var old = native.Activated!;

        service.Unregister(1, 1);
        service.TryRegister(1, 1, new GlobalHotkeyGesture("B", GlobalHotkeyModifiers.Control));
        old();
        native.Activated!();

        Assert.Equal(1, count);
    }

    [Fact]
    public void The_browser_opens_only_https_links_without_credentials()
    {
        var launcher = new RecordingBrowser();
        var browser = new MacOSExternalBrowserService(launcher);

        browser.Open(new Uri("https://example.test/auth/start?state=1"));
        Assert.Throws<ArgumentException>(() => browser.Open(new Uri("http://example.test/")));
        Assert.Throws<ArgumentException>(() => browser.Open(new Uri("https://user:pass@example.test/")));

        Assert.Equal(["https://example.test/auth/start?state=1"], launcher.Opened);
    }

    [Fact]
    public void Sign_in_link_registration_claims_a_free_scheme_and_never_takes_another_apps()
    {
        var record = Path.Combine(folder, "scheme.txt");
        var ours = new MacOSAuthProtocolRegistration(new StandInAuthProtocolNative(record, "/opt/rallalio/app"));
        var other = new MacOSAuthProtocolRegistration(new StandInAuthProtocolNative(record, "/opt/other/app"));

        Assert.False(ours.IsRegisteredForCurrentApplication());
        Assert.Equal(AuthProtocolRegistrationResult.Registered, ours.TryRegisterForCurrentApplication());
        Assert.Equal(AuthProtocolRegistrationResult.OwnedByAnotherApplication, other.TryRegisterForCurrentApplication());
        Assert.True(ours.IsRegisteredForCurrentApplication());
    }

    [Fact]
    public void Sign_in_link_registration_without_the_native_library_fails_quietly()
    {
        var registration = new MacOSAuthProtocolRegistration(new MissingAuthNative());

        Assert.False(registration.IsRegisteredForCurrentApplication());
        Assert.Equal(AuthProtocolRegistrationResult.Failed, registration.TryRegisterForCurrentApplication());
    }

    private sealed class FixedCapture(ScreenCapture capture) : IMacOSScreenCaptureNative
    {
        public Task<ScreenCapture> CaptureAsync(ScreenRegion? region, CancellationToken cancellationToken) => Task.FromResult(capture);
    }

    private sealed class FailingBridge : IMacOSScreenCaptureBridge
    {
        internal ulong Begun { get; private set; }
        internal ulong Cancelled { get; private set; }

        public void Begin(ulong id, ScreenRegion? region, Action<ScreenCapture?, Exception?> completed)
        {
            Begun = id;
            completed(null, new UnauthorizedAccessException());
        }

        public void Cancel(ulong id) => Cancelled = id;
    }

    private sealed class FailingKeychain : IMacOSKeychainNative
    {
        public int Store(string service, string account, byte[] data) => -25308;
        public int Retrieve(string service, string account, out byte[]? data) { data = null; return -25308; }
        public int Remove(string service, string account) => -25308;
    }

    private sealed class RecordingHotkeys : IMacOSHotkeyNative
    {
        internal uint Key { get; private set; }
        internal uint Modifiers { get; private set; }
        internal Action? Activated { get; private set; }

        public bool Register(uint id, uint key, uint modifiers, Action activated)
        {
            (Key, Modifiers, Activated) = (key, modifiers, activated);
            return true;
        }

        public void Unregister(uint id) { }
    }

    private sealed class RecordingBrowser : IMacOSBrowserLauncher
    {
        internal List<string> Opened { get; } = [];
        public void Open(Uri uri) => Opened.Add(uri.AbsoluteUri);
    }

    private sealed class MissingAuthNative : IMacOSAuthProtocolNative
    {
        public MacOSAuthRegistration GetRegistration() => throw new DllNotFoundException();
        public MacOSAuthRegistration RegisterCurrentBundle() => throw new DllNotFoundException();
    }
}
