/*
 * Asynchronously captures an optional screen region, taking a cancellation token.
 */
using Abstractions = RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.ScreenCapture;

internal interface IMacOSScreenCaptureNative
{
    Task<Abstractions.ScreenCapture> CaptureAsync(Abstractions.ScreenRegion? region, CancellationToken cancellationToken);
}
