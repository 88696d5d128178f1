/*
 * Declares a disposable source whose ReadLevel call returns the current audio level as a double.
 */
using Microsoft.Extensions.Logging;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.Telemetry;

namespace RallaLio.Platform.Windows.AudioCapture;

internal interface IWindowsAudioLevelSource : IDisposable
{
    double ReadLevel();
}
