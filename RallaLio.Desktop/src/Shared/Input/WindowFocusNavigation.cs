/*
 * Enumerates how window focus moved and which category the focus target falls into.
 */
namespace RallaLio.Desktop.Shared.Input;

internal enum WindowFocusNavigation
{
    Unspecified,
    Pointer,
    Tab,
    Directional,
    Other
}

internal enum WindowFocusTargetCategory
{
    Unavailable,
    Editable,
    Passive,
    Outside
}
