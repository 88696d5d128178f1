/*
 * Registers id-keyed hotkeys with an activation callback and unregisters them by id.
 */
namespace RallaLio.Platform.MacOS.WindowInteraction;

internal interface IMacOSHotkeyNative
{
    bool Register(uint id, uint key, uint modifiers, Action activated);
    void Unregister(uint id);
}
