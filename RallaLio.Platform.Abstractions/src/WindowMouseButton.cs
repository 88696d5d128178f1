/*
 * Names the mouse buttons that can be dispatched, including the two extra side buttons.
 */
namespace RallaLio.Platform.Abstractions;

public enum WindowMouseButton
{
    Left,
    Right,
    Middle,
    XButton1,
    XButton2
}
