using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using RallaLio.Desktop.Shared.Input;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.WindowInteraction;
using RallaLio.Tests.Desktop.Shell;

namespace RallaLio.Tests.Windows;

public sealed class WindowsWindowInteractionTests
{
    private sealed class FakeHotkeyNative : IWindowsHotkeyNative
    {
        public List<(nint Window, int Id, uint Modifiers, uint Key)> Registered { get; } = [];
        public bool Register(nint windowHandle, int id, uint modifiers, uint virtualKey)
        {
            Registered.Add((windowHandle, id, modifiers, virtualKey));
            return true;
        }
        public bool Unregister(nint windowHandle, int id) => Registered.RemoveAll(r => r.Window == windowHandle && r.Id == id) > 0;
    }

    private sealed class FakeStyleNative(uint style) : IWindowsWindowStyleNative
    {
        public uint Style { get; private set; } = style;
        public int Writes { get; private set; }
        public int Refreshes { get; private set; }
        public uint GetExtendedStyle(nint windowHandle) => Style;
        public void SetExtendedStyle(nint windowHandle, uint style) { Style = style; Writes++; }
        public void RefreshFrameWithoutActivation(nint windowHandle) => Refreshes++;
    }

    private sealed class FakeCursorNative : IWindowsCursorNative
    {
        public string Last = "";
        public void ApplyArrow() => Last = "arrow";
        public void Hide() => Last = "hidden";
    }

    [Fact]
    public void Hotkey_registers_with_win32_codes_and_claims_only_its_own_wm_hotkey()
    {
        var native = new FakeHotkeyNative();
        var service = new WindowsGlobalHotkeyService(native);
        var gesture = new GlobalHotkeyGesture("R", GlobalHotkeyModifiers.Control | GlobalHotkeyModifiers.Shift);

        Assert.True(service.TryRegister(42, 7, gesture));
        Assert.Equal((42, 7, 6u, 0x52u), native.Registered.Single());
        Assert.False(service.TryRegister(42, 7, gesture));
        Assert.True(service.IsActivationMessage(42, 0x0312, 7, 7));
        Assert.False(service.IsActivationMessage(42, 0x0312, 8, 7));
        Assert.False(service.IsActivationMessage(43, 0x0312, 7, 7));

        service.Unregister(42, 7);
        Assert.Empty(native.Registered);
        Assert.False(service.IsActivationMessage(42, 0x0312, 7, 7));
    }

    [Theory]
    [InlineData("F12", GlobalHotkeyModifiers.Command, true)]
    [InlineData("PageDown", GlobalHotkeyModifiers.Alt, true)]
    [InlineData("D1", GlobalHotkeyModifiers.None, false)]
    [InlineData("OemTilde", GlobalHotkeyModifiers.Control, false)]
    [InlineData("F25", GlobalHotkeyModifiers.Control, false)]
    public void Hotkey_needs_a_modifier_and_a_mapped_key(string key, GlobalHotkeyModifiers modifiers, bool accepted)
    {
        Assert.Equal(accepted, new WindowsGlobalHotkeyService(new FakeHotkeyNative()).TryRegister(1, 1, new(key, modifiers)));
    }

    [Fact]
    public void Task_switcher_exclusion_turns_an_app_window_into_a_tool_window_and_back()
    {
        var native = new FakeStyleNative(WindowsWindowTaskSwitcherService.WS_EX_APPWINDOW | 0x8);
        var service = new WindowsWindowTaskSwitcherService(native);

        service.ApplyExclusion(1, exclude: true, showInTaskbar: true);
        Assert.Equal(WindowsWindowTaskSwitcherService.WS_EX_TOOLWINDOW | 0x8, native.Style);
        service.ApplyExclusion(1, exclude: true, showInTaskbar: true);
        Assert.Equal((1, 1), (native.Writes, native.Refreshes));

        service.ApplyExclusion(1, exclude: false, showInTaskbar: true);
        Assert.Equal(WindowsWindowTaskSwitcherService.WS_EX_APPWINDOW | 0x8, native.Style);
    }

    [Fact]
    public void Passive_activation_toggles_no_activate_and_refreshes_the_frame()
    {
        var native = new FakeStyleNative(0);
        var service = new WindowsWindowActivationService(native);

        service.ApplyPassiveActivation(1, passive: true);
        Assert.Equal(WindowsWindowActivationService.WS_EX_NOACTIVATE, native.Style);
        service.ApplyPassiveActivation(1, passive: false);
        Assert.Equal((0u, 2), (native.Style, native.Refreshes));
    }

    [Fact]
    public void Passive_press_is_dispatched_with_its_button_at_the_signed_client_point()
    {
        var service = new WindowsWindowActivationService(new FakeStyleNative(0));
        (int X, int Y)? asked = null;
        WindowMouseButton? dispatched = null;
        // WM_XBUTTONDOWN, XBUTTON2 in the high word of wParam; x = -5, y = 7 in lParam.
        nint lParam = (7 << 16) | 0xFFFB;

        var handled = service.TryDispatchPassiveMousePress(1, 0x020B, 2 << 16, lParam,
            (x, y) => { asked = (x, y); return true; }, (button, _) => dispatched = button);

        Assert.True(handled);
        Assert.Equal((-5, 7), asked);
        Assert.Equal(WindowMouseButton.XButton2, dispatched);
        Assert.False(service.TryDispatchPassiveMousePress(1, 0x0201, 0, lParam, (_, _) => false, (_, _) => dispatched = null));
        Assert.NotNull(dispatched);
    }

    [Fact]
    public Task A_move_dispatched_through_the_forwarder_arrives_as_a_press_of_the_given_button()
    {
        return ShellTestHost.OnUiThreadAsync(() =>
        {
            var window = new Window { Width = 200, Height = 100 };
            PointerUpdateKind? pressed = null;
            window.PointerPressed += (_, e) => pressed = e.GetCurrentPoint(window).Properties.PointerUpdateKind;
            window.Show();

            Assert.True(PassiveMousePressForwarder.Forward(window.PlatformImpl!, WindowMouseButton.Right,
                () => window.MouseMove(new Point(20, 20))));
            window.Close();

            Assert.Equal(PointerUpdateKind.RightButtonPressed, pressed);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void Cursor_service_answers_only_wm_setcursor()
    {
        var native = new FakeCursorNative();
        var service = new WindowsWindowCursorService(native);

        Assert.True(service.TryHandleHiddenMessage(0x0020, out var result));
        Assert.Equal(("hidden", (nint)1), (native.Last, result));
        Assert.False(service.TryHandleArrowMessage(0x0200, out _));
        Assert.Equal("hidden", native.Last);
    }

    [Fact]
    public void Capture_protection_applies_to_all_windows_or_rolls_back()
    {
        var affinity = new Dictionary<nint, uint>();
        nint refusing = 0;
        var service = new WindowsWindowPrivacyService((window, value) =>
        {
            if (window == refusing && value != 0) return false;
            affinity[window] = value;
            return true;
        });

        Assert.False(service.RegisterWindow(0));
        Assert.True(service.RegisterWindow(1));
        Assert.False(service.TryBegin(1));
        Assert.True(service.SetCaptureProtectionEnabled(true));
        Assert.Equal(0x11u, affinity[1]);
        Assert.True(service.TryBegin(1));
        Assert.False(service.TryBegin(2));

        Assert.True(service.SetCaptureProtectionEnabled(false));
        refusing = 2;
        Assert.True(service.RegisterWindow(2));
        Assert.False(service.SetCaptureProtectionEnabled(true));
        Assert.False(service.IsCaptureProtectionEnabled);
        Assert.Equal(0u, affinity[1]);
    }

    [Theory]
    [InlineData(4000, 3000, 2309, 1732)]
    [InlineData(6000, 1000, 3072, 512)]
    [InlineData(1200, 800, 1200, 800)]
    [InlineData(100_000, 1, 3072, 1)]
    public void Screenshots_shrink_to_the_edge_and_pixel_limits_but_never_grow(int width, int height, int expectedWidth, int expectedHeight)
    {
        var size = RallaLio.Platform.Windows.ScreenCapture.ScreenshotImageProcessor.CalculateOutputSize(width, height);

        Assert.Equal((expectedWidth, expectedHeight), (size.Width, size.Height));
    }
}
