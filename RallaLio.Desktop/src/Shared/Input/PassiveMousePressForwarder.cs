/*
 * Turns the first mouse move that reaches the platform's raw input callback while dispatchMove
 * runs into a press of the given button. It does this by swapping a wrapper in as the callback,
 * and the result reports whether such a rewrite happened.
 */
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.Input;

internal static class PassiveMousePressForwarder
{
    public static bool Forward(
        ITopLevelImpl platform,
        WindowMouseButton button,
        Action dispatchMove)
    {
        // With no callback installed there is nothing to wrap, so nothing is forwarded.
        var input = platform.Input;
        if (input is null)
        {
            return false;
        }

        var pressType = button switch
        {
            WindowMouseButton.Left => RawPointerEventType.LeftButtonDown,
            WindowMouseButton.Right => RawPointerEventType.RightButtonDown,
            WindowMouseButton.Middle => RawPointerEventType.MiddleButtonDown,
            WindowMouseButton.XButton1 => RawPointerEventType.XButton1Down,
            WindowMouseButton.XButton2 => RawPointerEventType.XButton2Down,
            _ => throw new ArgumentOutOfRangeException(nameof(button))
        };
        var forwarded = false;

        platform.Input = PlatformInput;
        try
        {
            dispatchMove();
            return forwarded;
        }
        finally
        {
            // The original callback is restored only if the wrapper is still installed, so a
            // callback set during dispatch is kept. The cast builds a delegate equal to the one
            // installed, since it has the same method and target.
            if (platform.Input == (Action<RawInputEventArgs>)PlatformInput)
            {
                platform.Input = input;
            }
        }

        void PlatformInput(RawInputEventArgs args)
        {
            if (!forwarded
                && args is RawPointerEventArgs { Type: RawPointerEventType.Move } pointerEvent
                && args.Device is IMouseDevice)
            {
                forwarded = true;
                pointerEvent.Type = pressType;
                // Cleared so the press carries no points from the move it replaces.
                pointerEvent.IntermediatePoints = null;
            }

            input(args);
        }
    }
}
