/*
 * An overlay window on which the user drags a rectangle with the left button to pick a screen
 * region, reported through Completion as a ScreenRegion in screen pixels or as null. On open, the
 * window handle is registered with the privacy service when capture protection is supported, and a
 * cursor privacy session begins. On close, everything is released and the task gets a result if it
 * has none. Escape, deactivation, a drag under 4 pixels or a failed registration all end with
 * null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using RallaLio.Desktop.Shared.Privacy;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.Navigation;

internal sealed partial class RegionSelectionWindow : Window
{
    private readonly TaskCompletionSource<ScreenRegion?> completion;
    private readonly IWindowPrivacyService windowPrivacyService;
    private readonly Action? captureProtectionRegistrationFailed;
    private readonly CursorPrivacySession cursorPrivacySession;
    /// <summary>
    /// IsVisible doubles as the drag-in-progress flag that the move and release handlers check.
    /// Hit-testing is off, so the rectangle never takes pointer events.
    /// </summary>
    private readonly Border selection = new()
    {
        BorderBrush = new SolidColorBrush(Color.FromRgb(44, 229, 184)),
        BorderThickness = new Thickness(2),
        Background = new SolidColorBrush(Color.FromArgb(45, 44, 229, 184)),
        IsHitTestVisible = false,
        IsVisible = false
    };
    /// <summary>
    /// The start point is kept twice: in window coordinates for drawing and in screen pixels for
    /// the result.
    /// </summary>
    private PixelPoint startScreen;
    private Point start;
    private IntPtr registeredWindowHandle;
    private IPointer? capturedPointer;
    private readonly bool supportsCaptureProtection;

    internal Task<ScreenRegion?> Completion => completion.Task;

    private void HandleOpened(object? sender, EventArgs eventArgs)
    {
        registeredWindowHandle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        // When registration is required but fails, the failure is reported and selection ends with
        // null before any cursor privacy session starts.
        if (supportsCaptureProtection && !windowPrivacyService.RegisterWindow(registeredWindowHandle))
        {
            captureProtectionRegistrationFailed?.Invoke();
            Complete(null);
            return;
        }
        BeginCursorPrivacy();
    }

    private void HandleActivated(object? sender, EventArgs eventArgs) => BeginCursorPrivacy();

    private void HandleDeactivated(object? sender, EventArgs eventArgs) => Complete(null);

    private void HandleWindowPointerEntered(object? sender, PointerEventArgs eventArgs)
    {
        BeginCursorPrivacy();
    }

    private void HandleClosed(object? sender, EventArgs eventArgs)
    {
        ReleasePointerCapture();
        cursorPrivacySession.Close();
        windowPrivacyService.UnregisterWindow(registeredWindowHandle);
        registeredWindowHandle = IntPtr.Zero;
        // Closing by other means, such as the owner closing, still completes the task with null so
        // awaiting code does not hang. A region that was already set is kept.
        completion.TrySetResult(null);
    }

    private void HandleKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != Key.Escape)
        {
            return;
        }
        eventArgs.Handled = true;
        Complete(null);
    }

    private void BeginCursorPrivacy()
    {
        if (supportsCaptureProtection && windowPrivacyService.IsCaptureProtectionEnabled)
        {
            cursorPrivacySession.Begin();
        }
    }

    private void HandlePointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        if (!eventArgs.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // Any earlier capture is released first. Capturing keeps the moves and the release coming
        // to this window during the drag.
        ReleasePointerCapture();
        capturedPointer = eventArgs.Pointer;
        capturedPointer.Capture(this);
        start = eventArgs.GetPosition(this);
        startScreen = ToScreen(start);
        selection.IsVisible = true;
        Canvas.SetLeft(selection, start.X);
        Canvas.SetTop(selection, start.Y);
        selection.Width = 0;
        selection.Height = 0;
        eventArgs.Handled = true;
    }

    private void HandlePointerMoved(object? sender, PointerEventArgs eventArgs)
    {
        if (!selection.IsVisible)
        {
            return;
        }
        var current = eventArgs.GetPosition(this);
        Canvas.SetLeft(selection, Math.Min(start.X, current.X));
        Canvas.SetTop(selection, Math.Min(start.Y, current.Y));
        selection.Width = Math.Abs(current.X - start.X);
        selection.Height = Math.Abs(current.Y - start.Y);
    }

    private void HandlePointerReleased(object? sender, PointerReleasedEventArgs eventArgs)
    {
        // Only the release of the pointer that started the drag counts.
        if (!selection.IsVisible || !ReferenceEquals(capturedPointer, eventArgs.Pointer))
        {
            return;
        }
        // The region is normalized so any drag direction works: start (300,200) and end (100,50)
        // give x 100, y 50, width 200, height 150.
        var end = ToScreen(eventArgs.GetPosition(this));
        var x = Math.Min(startScreen.X, end.X);
        var y = Math.Min(startScreen.Y, end.Y);
        var width = Math.Abs(end.X - startScreen.X);
        var height = Math.Abs(end.Y - startScreen.Y);
        eventArgs.Handled = true;
        Complete(width < 4 || height < 4 ? null : new ScreenRegion(x, y, width, height));
    }

    private void Complete(ScreenRegion? region)
    {
        ReleasePointerCapture();
        // Closing only on the first result avoids a second Close when, for example, Escape is
        // followed by deactivation.
        if (completion.TrySetResult(region))
        {
            Close();
        }
    }

    private void ReleasePointerCapture()
    {
        capturedPointer?.Capture(null);
        capturedPointer = null;
    }

    private PixelPoint ToScreen(Point point)
    {
        // Outside macOS the point is scaled and offset by hand: (10,20) at scaling 1.5 with window
        // position (100,0) becomes (115,30).
        return OperatingSystem.IsMacOS()
            ? this.PointToScreen(point)
            : new PixelPoint(
                Position.X + (int)Math.Round(point.X * RenderScaling),
                Position.Y + (int)Math.Round(point.Y * RenderScaling));
    }
}
