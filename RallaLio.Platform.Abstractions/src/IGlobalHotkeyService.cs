/*
 * Registers global hotkeys per window handle and id, and tests window messages for their
 * activation.
 */
namespace RallaLio.Platform.Abstractions;

public interface IGlobalHotkeyService
{
    /// <summary>
    /// The default accessors drop handlers, so Activated never fires unless overridden.
    /// </summary>
    event EventHandler<GlobalHotkeyActivatedEventArgs> Activated
    {
        add { }
        remove { }
    }

    bool TryRegister(nint windowHandle, int id, GlobalHotkeyGesture gesture);

    void Unregister(nint windowHandle, int id);

    bool IsActivationMessage(nint windowHandle, uint message, nint parameter, int id);
}
