/*
 * Creates windows from the service provider and tracks the main window, at most one interview
 * window and at most one system design window tied to a session id. Opening the interview window
 * hides the main window, and closing it shows the main window again unless shutdown is under way.
 * Shutdown has two phases: PrepareApplicationShutdownAsync asks design workspaces to finish and
 * sets the shutdown flags, and CompleteApplicationShutdown requires both flags before closing
 * windows and ending the desktop lifetime. CancelApplicationShutdown resets the flags.
 * SelectScreenRegionAsync shows a RegionSelectionWindow owned by the current window and awaits its
 * result.
 */
using Avalonia.Controls;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Desktop.Views;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace RallaLio.Desktop.Shared.Navigation;

internal sealed class WindowCoordinator : IWindowCoordinator
{
    private readonly IServiceProvider services;
    private MainWindow? mainWindow;
    private InterviewWindow? interviewWindow;
    private SystemDesignWindow? designWindow;
    private string? designSessionId;
    /// <summary>
    /// isShuttingDown blocks re-entry into shutdown and stops a closing interview window from
    /// bringing the main window back. shutdownPrepared is set only after every workspace agreed to
    /// close.
    /// </summary>
    private bool isShuttingDown;
    private bool shutdownPrepared;

    public WindowCoordinator(IServiceProvider services) => this.services = services;

    public Window CreateMainWindow()
    {
        var shellView = services.GetRequiredService<ShellView>();
        shellView.DataContext = services.GetRequiredService<ShellViewModel>();
        mainWindow = services.GetRequiredService<MainWindow>();
        mainWindow.Content = shellView;
        return mainWindow;
    }

    public void OpenInterviewWindow()
    {
        // A repeated request reuses the existing window, restoring it only when it is hidden.
        if (interviewWindow is not null)
        {
            if (!interviewWindow.IsVisible)
            {
                interviewWindow.RestoreFromActivation();
            }

            return;
        }

        var window = services.GetRequiredService<InterviewWindow>();
        window.DataContext = services.GetRequiredService<ShellViewModel>();
        interviewWindow = window;
        // The identity check keeps a stale window that closes later from clearing a newer window's
        // reference.
        window.Closed += (_, _) =>
        {
            if (interviewWindow != window)
            {
                return;
            }

            interviewWindow = null;
            if (!isShuttingDown)
            {
                ShowMainWindow();
            }
        };
        // The main window gives up visibility shortcut ownership and hides while the interview
        // window is shown; ShowMainWindow takes ownership back.
        mainWindow?.SetVisibilityShortcutOwnership(takesOwnership: false);
        mainWindow?.Hide();
        try
        {
            window.Show();
        }
        catch
        {
            // If showing fails, the half-created window is closed and the main window is restored,
            // then the exception propagates.
            window.Close();
            if (interviewWindow == window)
            {
                interviewWindow = null;
                if (!isShuttingDown)
                {
                    ShowMainWindow();
                }
            }
            throw;
        }
    }

    public void CloseInterviewWindow()
    {
        if (interviewWindow is not null)
        {
            interviewWindow.Close();
            return;
        }

        if (!isShuttingDown)
        {
            ShowMainWindow();
        }
    }

    private void ShowMainWindow()
    {
        if (mainWindow is not null)
        {
            mainWindow.SetVisibilityShortcutOwnership(takesOwnership: true);
            if (mainWindow.WindowState == WindowState.Minimized)
            {
                mainWindow.WindowState = WindowState.Normal;
            }
            mainWindow.Show();
            mainWindow.Activate();
        }
    }

    public async Task OpenSystemDesignAsync(string sessionId)
    {
        if (designWindow is not null)
        {
            // For the same session, the existing window is brought forward instead of being
            // reloaded.
            if (designSessionId == sessionId)
            {
                designWindow.Show();
                designWindow.Activate();
                return;
            }

            // Switching sessions first lets the open workspace flush. If it refuses, the old
            // window stays and the new session is not opened.
            if (designWindow.DataContext is SystemDesignViewModel activeWorkspace &&
                !await activeWorkspace.FlushBeforeLeavingAsync())
            {
                designWindow.Show();
                designWindow.Activate();
                return;
            }

            designWindow.CloseForSignOut();
        }

        var viewModel = services.GetRequiredService<SystemDesignViewModel>();
        var window = services.GetRequiredService<SystemDesignWindow>();
        window.Attach(viewModel);
        designWindow = window;
        designSessionId = sessionId;
        window.Closed += (_, _) =>
        {
            if (designWindow == window)
            {
                designWindow = null;
                designSessionId = null;
            }
        };
        // The window is shown before the view model loads the session, so initialization runs with
        // the window already open.
        window.Show();
        await viewModel.InitializeAsync(sessionId);
    }

    public void CloseSystemDesignForSignOut() => designWindow?.CloseForSignOut();

    public async Task<bool> PrepareSystemDesignCloseAsync()
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        // Both the chat design view and the standalone workspace must agree to close. The first
        // refusal returns false, and having no workspace counts as agreement.
        if (shell.ChatDesign is { } chat && !await chat.PrepareShutdownAsync())
        {
            return false;
        }

        return designWindow?.DataContext is not SystemDesignViewModel workspace ||
            await workspace.PrepareShutdownAsync();
    }

    /// <summary>
    /// A fire-and-forget entry point that completes shutdown only when preparation succeeds; a
    /// refusal leaves the application running.
    /// </summary>
    public async void ShutdownApplication()
    {
        if (await PrepareApplicationShutdownAsync())
        {
            CompleteApplicationShutdown();
        }
    }

    public async Task<bool> PrepareApplicationShutdownAsync(CancellationToken token = default)
    {
        // A second prepare while shutdown is in progress or already prepared returns false without
        // touching the flags.
        if (isShuttingDown)
        {
            return false;
        }
        token.ThrowIfCancellationRequested();
        isShuttingDown = true;
        try
        {
            // On refusal, the flags are reset and the design window is brought forward.
            if (!await PrepareSystemDesignCloseAsync())
            {
                CancelApplicationShutdown();
                designWindow?.Show();
                designWindow?.Activate();
                return false;
            }

            token.ThrowIfCancellationRequested();
            shutdownPrepared = true;
            return true;
        }
        catch
        {
            // Cancellation or any other failure also resets the flags before rethrowing, so a
            // later shutdown attempt can start over.
            CancelApplicationShutdown();
            throw;
        }
    }

    public void CancelApplicationShutdown()
    {
        shutdownPrepared = false;
        isShuttingDown = false;
    }

    public void CompleteApplicationShutdown()
    {
        if (!isShuttingDown || !shutdownPrepared)
        {
            throw new InvalidOperationException("Application shutdown has not been prepared.");
        }

        // shutdownPrepared is cleared while isShuttingDown stays true. Closing the interview
        // window below therefore doesn't reopen the main window, and a second completion throws.
        shutdownPrepared = false;
        mainWindow?.SetVisibilityShortcutOwnership(takesOwnership: false);
        designWindow?.CloseForSignOut();
        interviewWindow?.Close();
        // With a classic desktop lifetime the whole application shuts down; otherwise only the
        // main window is closed.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
        else
        {
            mainWindow?.Close();
        }
    }

    public async Task<ScreenRegion?> SelectScreenRegionAsync()
    {
        var overlay = new RegionSelectionWindow(
            new TaskCompletionSource<ScreenRegion?>(TaskCreationOptions.RunContinuationsAsynchronously),
            services.GetRequiredService<IWindowPrivacyService>(),
            services.GetRequiredService<ICursorPrivacyService>(),
            services.GetRequiredService<ShellViewModel>().ReportCaptureProtectionRegistrationFailure,
            services.GetRequiredService<IWindowCursorService>(),
            services.GetRequiredService<IWindowTaskSwitcherService>(),
            services.GetRequiredService<IPlatformCapabilities>());
        // On macOS the overlay spans the bounding box of all screens. For example, screens at X 0
        // with width 1440 and X 1440 with width 1920 give left 0 and width 3360.
        if (OperatingSystem.IsMacOS())
        {
            var screens = overlay.Screens.All;
            if (screens.Count > 0)
            {
                var left = screens.Min(screen => screen.Bounds.X);
                var top = screens.Min(screen => screen.Bounds.Y);
                overlay.Position = new global::Avalonia.PixelPoint(left, top);
                overlay.Width = screens.Max(screen => screen.Bounds.Right) - left;
                overlay.Height = screens.Max(screen => screen.Bounds.Bottom) - top;
            }
        }
        // The interview window owns the overlay when it exists; otherwise the main window does.
        return await ShowRegionSelectorAsync(overlay, (Window?)interviewWindow ?? mainWindow);
    }

    internal static async Task<ScreenRegion?> ShowRegionSelectorAsync(
        RegionSelectionWindow overlay,
        Window? owner)
    {
        // The overlay closes if its owner closes, and the overlay's Closed handler then sets a
        // null result.
        void CloseWithOwner(object? sender, EventArgs args) => overlay.Close();
        if (owner is not null)
        {
            owner.Closed += CloseWithOwner;
        }
        try
        {
            // The overlay is shown as a dialog only when the owner exists and is visible;
            // otherwise it is shown as a plain window.
            if (owner is not null && owner.IsVisible)
            {
                await overlay.ShowDialog(owner);
            }
            else
            {
                overlay.Show();
            }
            return await overlay.Completion;
        }
        finally
        {
            // The handler is detached and the overlay is closed if still visible, so an exception
            // or early return does not leave it on screen.
            if (owner is not null)
            {
                owner.Closed -= CloseWithOwner;
            }
            if (overlay.IsVisible)
            {
                overlay.Close();
            }
        }
    }
}
