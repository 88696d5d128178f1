namespace RallaLio.Desktop.Shared.Input;

/// <summary>
/// Immutable focus facts consumed by the passive-window policy. Categories are bounded so native routing remains
/// independent of Avalonia control implementations.
/// </summary>
internal readonly record struct WindowFocusSnapshot(
    bool WindowIsActive,
    bool WindowIsEnabled,
    bool PassiveActivationSupported,
    WindowFocusTargetCategory Target,
    bool NativePassiveProtectionRequested = false);
