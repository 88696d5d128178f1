/*
 * Turns a key plus modifier flags into a "+"-joined shortcut string such as "Ctrl+Shift+K", parses
 * such strings back, and decides which keys may be a shortcut's primary key. Capture and parsing
 * apply the same rule: a non-modifier key with a Windows virtual-key code, plus at least one of
 * Control, Alt or Meta, and on macOS F21–F24 are refused. Matching compares the parsed key and
 * flags, not the text, so modifier order, letter case and the aliases "Option" and "Command" do
 * not matter. The public overloads read the current OS, while the internal ones take it as a
 * parameter.
 */
using Avalonia.Input;
using System;

namespace RallaLio.Desktop.Shared.Input;

/// <summary>
/// Converts Avalonia keyboard events into the canonical persisted format used by assistant command shortcuts.
/// The formatter is deliberately small and deterministic so platform capture and tests can share it.
/// </summary>
internal static class ShortcutGesture
{
    public static string Format(Key key, KeyModifiers modifiers)
    {
        // Modifiers are added in a fixed order (Cmd, Ctrl, Alt, Shift), so the same flags always
        // give the same string.
        var parts = new System.Collections.Generic.List<string>(4);
        if (modifiers.HasFlag(KeyModifiers.Meta))
        {
            parts.Add("Cmd");
        }
        if (modifiers.HasFlag(KeyModifiers.Control))
        {
            parts.Add("Ctrl");
        }
        if (modifiers.HasFlag(KeyModifiers.Alt))
        {
            parts.Add("Alt");
        }
        if (modifiers.HasFlag(KeyModifiers.Shift))
        {
            parts.Add("Shift");
        }

        // Enter is named explicitly rather than relying on the enum's ToString for that value.
        // Digit keys are named "D0" to "D9", so the leading D is dropped: Key.D5 with Control
        // gives "Ctrl+5", and TryParseKey adds the D back.
        var keyName = key == Key.Enter ? "Enter" : key.ToString();
        parts.Add(keyName.Length == 2 && keyName[0] == 'D' && char.IsAsciiDigit(keyName[1])
            ? keyName[1].ToString()
            : keyName);
        return string.Join('+', parts);
    }

    public static bool TryCreateCapture(Key key, KeyModifiers modifiers, out string shortcut)
    {
        return TryCreateCapture(key, modifiers, OperatingSystem.IsMacOS(), out shortcut);
    }

    internal static bool TryCreateCapture(Key key, KeyModifiers modifiers, bool isMacOS, out string shortcut)
    {
        // Every false return leaves the out value empty.
        shortcut = string.Empty;
        // A lone modifier press, or Tab, Escape, the Windows keys or System, is refused, so
        // capture waits for a real primary key.
        var incompleteModifierState = IsModifierKey(key) || key is Key.None or Key.Tab or Key.Escape or Key.LWin or
            Key.RWin or Key.System;
        // Shift alone is not enough: Shift+A returns false, while Ctrl+Shift+A yields
        // "Ctrl+Shift+A".
        if (incompleteModifierState || (!modifiers.HasFlag(KeyModifiers.Control) &&
                                        !modifiers.HasFlag(KeyModifiers.Alt) &&
                                        !modifiers.HasFlag(KeyModifiers.Meta)) ||
            !IsSupportedKey(key, isMacOS))
        {
            return false;
        }

        shortcut = Format(key, modifiers);
        return true;
    }

    public static bool IsModifierKey(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or
            Key.LWin or Key.RWin;
    }

    public static bool Matches(string actual, string configured)
    {
        // Both strings must parse. For example, "Shift+Ctrl+k" matches "Ctrl+Shift+K", and
        // "Option+1" matches "Alt+1".
        return TryParse(actual, out var actualKey, out var actualModifiers) &&
               TryParse(configured, out var configuredKey, out var configuredModifiers) &&
               actualKey == configuredKey &&
               actualModifiers == configuredModifiers;
    }

    /// <summary>
    /// Parses the canonical persisted format. Requires a non-modifier key and at least Control, Alt, or Meta.
    /// </summary>
    public static bool TryParse(string configured, out Key key, out KeyModifiers modifiers)
    {
        return TryParse(configured, OperatingSystem.IsMacOS(), out key, out modifiers);
    }

    internal static bool TryParse(string configured, bool isMacOS, out Key key, out KeyModifiers modifiers)
    {
        key = Key.None;
        modifiers = KeyModifiers.None;
        if (string.IsNullOrWhiteSpace(configured))
        {
            return false;
        }

        // Trimming and dropping empty entries accept loose input, so " Ctrl + K " becomes
        // ["Ctrl","K"]. The last part is the key and the rest are modifiers, so a bare "K" fails
        // the two-part check.
        var parts = configured.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !TryParseKey(parts[^1], out key) || !Enum.IsDefined(key) || IsModifierKey(key) ||
            !IsSupportedKey(key, isMacOS))
        {
            key = Key.None;
            return false;
        }

        foreach (var part in parts[..^1])
        {
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= KeyModifiers.Control;
            }
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase) ||
                     part.Equals("Option", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= KeyModifiers.Alt;
            }
            else if (part.Equals("Cmd", StringComparison.OrdinalIgnoreCase) ||
                     part.Equals("Command", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= KeyModifiers.Meta;
            }
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= KeyModifiers.Shift;
            }
            else
            {
                // Any unknown modifier token rejects the whole string and resets both outputs.
                key = Key.None;
                modifiers = KeyModifiers.None;
                return false;
            }
        }

        return modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Alt) ||
               modifiers.HasFlag(KeyModifiers.Meta);
    }

    private static bool TryParseKey(string keyName, out Key key)
    {
        key = Key.None;
        // A single digit "5" becomes "D5" to reach the enum name. Requiring a leading letter stops
        // Enum.TryParse from accepting numeric text such as "65" as a raw enum value.
        if (keyName.Length == 1 && char.IsAsciiDigit(keyName[0]))
        {
            keyName = $"D{keyName}";
        }

        return keyName.Length > 0 && char.IsAsciiLetter(keyName[0]) && Enum.TryParse(keyName,
            ignoreCase: true, out key);
    }

    public static bool IsSupportedKey(Key key)
    {
        return IsSupportedKey(key, OperatingSystem.IsMacOS());
    }

    internal static bool IsSupportedKey(Key key, bool isMacOS)
    {
        // Support means having a Windows virtual-key code. On macOS, F21 to F24 are excluded as
        // well.
        return (!isMacOS || key is not (Key.F21 or Key.F22 or Key.F23 or Key.F24)) &&
               TryGetWindowsVirtualKey(key, out _);
    }

    /// <summary>
    /// Maps the supported primary-key set to Windows low-level virtual-key codes.
    /// </summary>
    public static bool TryGetWindowsVirtualKey(Key key, out uint virtualKey)
    {
        var name = key.ToString();
        if (name.Length == 1)
        {
            var character = name[0];
            if (character is >= 'A' and <= 'Z')
            {
                // Windows codes for A to Z equal the uppercase ASCII code, so 'K' maps to 0x4B.
                virtualKey = name[0];
                return true;
            }

        }

        if (name.Length == 2 && name[0] == 'D')
        {
            var character = name[1];
            if (character is >= '0' and <= '9')
            {
                // Digits work the same way: D7 maps to '7', which is 0x37.
                virtualKey = name[1];
                return true;
            }
        }

        // Names of length 2 or 3 starting with F cover "F1" to "F24". Longer enum names that start
        // with F fail the length check.
        if (name.Length is 2 or 3 && name[0] == 'F' && int.TryParse(name.AsSpan(1), out var function) &&
            function is >= 1 and <= 24)
        {
            // 0x70 is F1, so F5 gives 0x70 + 4 = 0x74 and F24 gives 0x87.
            virtualKey = (uint)(0x70 + function - 1);
            return true;
        }

        // The remaining supported keys come from this fixed table. Zero marks every other key as
        // unsupported.
        virtualKey = key switch
        {
            Key.Left => 0x25,
            Key.Up => 0x26,
            Key.Right => 0x27,
            Key.Down => 0x28,
            Key.Space => 0x20,
            Key.Home => 0x24,
            Key.PageUp => 0x21,
            Key.PageDown => 0x22,
            Key.End => 0x23,
            Key.Delete => 0x2E,
            Key.Insert => 0x2D,
            Key.Enter => 0x0D,
            Key.Back => 0x08,
            _ => 0
        };
        return virtualKey != 0;
    }
}
