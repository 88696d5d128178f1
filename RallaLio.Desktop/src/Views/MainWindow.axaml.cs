/*
 * Hosts the shell view, keeps the window registered with the privacy service, and owns the global
 * show/hide hotkey unless the interview window has taken it. Opened stores the handle, attaches
 * one hotkey delivery path and registers the toggle. Changes to the shell's ToggleWindowShortcut
 * and calls to SetVisibilityShortcutOwnership register the hotkey again or drop it, and Closed
 * releases the hotkey, the shell subscription and the privacy registration. Both delivery paths
 * end in ToggleVisibility; the hotkey service path gets there through a post to the UI thread.
 */
using Avalonia.Controls;
using RallaLio.Desktop.Shared.Branding;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.Navigation;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Views;

/// <summary>
/// The main window hosting ShellView. While it owns the visibility shortcut it registers the
/// global toggle hotkey on its own handle; the title-bar close goes through the two-step shutdown.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel shell;
    private readonly IWindowCoordinator windowCoordinator;
    private readonly IWindowPrivacyService windowPrivacy;
    private readonly IGlobalHotkeyService? globalHotkeys;
    /// <summary>
    /// Starts true, so this window owns the shortcut until the interview window claims it.
    /// </summary>
    private bool ownsVisibilityShortcut = true;
    private bool isToggleHotkeyRegistered;
    private int toggleHotkeyId;
    /// <summary>
    /// Shared by all instances. Interlocked.Increment hands each registration a fresh id, the first
    /// being 0x4D01.
    /// </summary>
    private static int nextHotkeyId = 0x4D00;
    /// <summary>
    /// Zero until Opened, and RegisterToggleHotkey does nothing while it is zero.
    /// </summary>
    private nint windowHandle;

    public MainWindow(
        ShellViewModel shell,
        IWindowCoordinator windowCoordinator,
        IWindowPrivacyService windowPrivacy,
        IGlobalHotkeyService? globalHotkeys = null)
    {
        this.shell = shell;
        this.windowCoordinator = windowCoordinator;
        this.windowPrivacy = windowPrivacy;
        this.globalHotkeys = globalHotkeys;
        InitializeComponent();
        Icon = ApplicationBranding.TryGetIcon();

        Opened += (_, _) =>
        {
            windowHandle = TryGetPlatformHandle()?.Handle ?? 0;
            windowPrivacy.RegisterWindow(windowHandle);
            // Opened comes again with each Show after Hide; the handler is attached only once.
            if (OperatingSystem.IsWindows())
            {
                Win32Properties.RemoveWndProcHookCallback(this, HandleWndProc);
                Win32Properties.AddWndProcHookCallback(this, HandleWndProc);
            }
            else if (globalHotkeys is not null)
            {
                globalHotkeys.Activated -= HandleHotkeyActivated;
                globalHotkeys.Activated += HandleHotkeyActivated;
            }

            RegisterToggleHotkey();
        };
        Closed += (_, _) =>
        {
            // The hotkey is unregistered first, while the stored handle is still the one it was
            // registered on.
            UnregisterToggleHotkey();
            if (globalHotkeys is not null)
            {
                globalHotkeys.Activated -= HandleHotkeyActivated;
            }

            // Dropping the constructor's shell subscription stops shortcut changes from
            // registering the hotkey again after the window has closed.
            shell.PropertyChanged -= HandleShellPropertyChanged;
            windowPrivacy.UnregisterWindow(windowHandle);
        };
        // A returning browser or an unfocused wait may have ended the social sign-in meanwhile.
        Activated += (_, _) => _ = shell.RefreshSocialAuthWaitStateAsync();
        shell.PropertyChanged += HandleShellPropertyChanged;
    }

    /// <summary>
    /// The interview window takes the shortcut while it is shown and gives it back when it closes.
    /// </summary>
    public void SetVisibilityShortcutOwnership(bool takesOwnership)
    {
        // The flag is set before registering, because RegisterToggleHotkey returns early when this
        // window does not own the shortcut.
        ownsVisibilityShortcut = takesOwnership;
        if (takesOwnership)
        {
            RegisterToggleHotkey();
        }
        else
        {
            UnregisterToggleHotkey();
        }
    }

    private void HandleShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Shortcut changes are skipped while the interview window owns the shortcut. When
        // ownership returns, RegisterToggleHotkey reads the current shell.ToggleWindowShortcut
        // anyway.
        if (args.PropertyName == nameof(ShellViewModel.ToggleWindowShortcut) && ownsVisibilityShortcut)
        {
            RegisterToggleHotkey();
        }
    }

    private void RegisterToggleHotkey()
    {
        // Unregistering first means a changed shortcut replaces the old one, and any early return
        // below leaves nothing registered.
        UnregisterToggleHotkey();
        // Without a handle, a hotkey service or platform support for global hotkeys, the method
        // returns without touching the warning.
        if (!ownsVisibilityShortcut || windowHandle == 0 || globalHotkeys is null || !shell.Capabilities.GlobalHotkeys)
        {
            return;
        }

        if (!InterviewWindow.TryCreateGlobalGesture(shell.ToggleWindowShortcut, out var gesture))
        {
            ShowShortcutWarning(UiText.Format($"Сочетание {shell.ToggleWindowShortcut} не поддерживается. Выберите другое сочетание в настройках."));
            return;
        }

        // Each attempt gets a new id, so a press that still carries an earlier id no longer
        // matches.
        toggleHotkeyId = Interlocked.Increment(ref nextHotkeyId);
        isToggleHotkeyRegistered = globalHotkeys.TryRegister(windowHandle, toggleHotkeyId, gesture!);
        // Passing null hides the warning once registration succeeds.
        ShowShortcutWarning(isToggleHotkeyRegistered
            ? null
            : InterviewWindow.CreateGlobalHotkeyUnavailableMessage(shell.ToggleWindowShortcut));
    }

    private void UnregisterToggleHotkey()
    {
        if (isToggleHotkeyRegistered)
        {
            globalHotkeys?.Unregister(windowHandle, toggleHotkeyId);
            isToggleHotkeyRegistered = false;
        }
    }

    private void ShowShortcutWarning(string? message)
    {
        if (Content is ShellView view && view.MainWindowShortcutWarning is { } warning)
        {
            // The warning is visible only while there is a message; the tooltip and the inner text
            // block carry the same text.
            warning.IsVisible = message is not null;
            ToolTip.SetTip(warning, message);
            if (warning.Child is TextBlock text)
            {
                text.Text = message;
            }
        }
    }

    private void ToggleVisibility()
    {
        if (IsVisible)
        {
            Hide();
            return;
        }

        // A minimized window is set back to normal first, so Show and Activate bring it into view.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Show();
        Activate();
    }

    private void HandleHotkeyActivated(object? sender, GlobalHotkeyActivatedEventArgs args)
    {
        // The registration flag, handle and id must all match. The toggle is then posted to the UI
        // thread, because the service may raise this event on another thread.
        if (isToggleHotkeyRegistered && args.WindowHandle == windowHandle && args.Id == toggleHotkeyId)
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(ToggleVisibility);
        }
    }

    private nint HandleWndProc(nint handle, uint message, nint wParam, nint lParam, ref bool handled)
    {
        if (isToggleHotkeyRegistered && globalHotkeys?.IsActivationMessage(handle, message, wParam, toggleHotkeyId) == true)
        {
            handled = true;
            ToggleVisibility();
        }

        // Zero is returned whether or not the message matched; it is the handled flag that marks
        // the hotkey message as consumed.
        return 0;
    }

    /// <summary>
    /// Closing the window by the user starts the two-step shutdown, which lets open design work
    /// flush first; the shutdown then closes this window itself.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only a close that the user started and that is not programmatic is cancelled and turned
        // into the shutdown; the shutdown's own programmatic Close passes through.
        if (e.CloseReason == WindowCloseReason.WindowClosing && !e.IsProgrammatic)
        {
            e.Cancel = true;
            windowCoordinator.ShutdownApplication();
        }

        base.OnClosing(e);
    }
}
