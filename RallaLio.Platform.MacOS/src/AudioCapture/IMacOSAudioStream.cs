/*
 * Handle to a running capture: readiness and completion tasks, stop, and async disposal.
 */
namespace RallaLio.Platform.MacOS.AudioCapture;

internal interface IMacOSAudioStream : IAsyncDisposable
{
    Task Ready { get; }
    Task Completion { get; }
    void Stop();
}
