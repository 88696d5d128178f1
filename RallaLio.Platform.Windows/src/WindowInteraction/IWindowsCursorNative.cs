/*
 * Declares two cursor operations: switching to the arrow cursor and hiding the cursor.
 */
using Microsoft.Extensions.Logging;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.Telemetry;

namespace RallaLio.Platform.Windows.WindowInteraction;

internal interface IWindowsCursorNative
{
    void ApplyArrow();
    void Hide();
}
