namespace RallaLio.Platform.Abstractions;

/// <summary>
/// OS-level shortcut that starts the final answer without requiring the user to
/// focus RallaLio first.
/// </summary>
public sealed record GlobalHotkeyGesture(string Key, GlobalHotkeyModifiers Modifiers);

/// <summary>
/// The values are powers of two so modifiers combine with bitwise OR. For example, Control | Shift
/// is 5.
/// </summary>
[Flags]
public enum GlobalHotkeyModifiers
{
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
    Command = 8,
}
