/*
 * Begins id-tagged captures of an optional region, reporting a capture or an exception through a
 * callback, and cancels them by id.
 */
using Abstractions = RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.ScreenCapture;

internal interface IMacOSScreenCaptureBridge
{
    void Begin(ulong id, Abstractions.ScreenRegion? region, Action<Abstractions.ScreenCapture?, Exception?> completed);
    void Cancel(ulong id);
}
