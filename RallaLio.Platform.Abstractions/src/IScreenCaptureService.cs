using System.Buffers;

namespace RallaLio.Platform.Abstractions;

/// <summary>
/// Captures a single screenshot. Implementations must not create a video
/// recording, an output file, or a microphone recording.
/// </summary>
public interface IScreenCaptureService
{
    Task<ScreenCapture> CaptureFullScreenAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Same single-screenshot rule as the full-screen capture, limited to the given region.
    /// </summary>
    Task<ScreenCapture> CaptureRegionAsync(
        ScreenRegion region,
        CancellationToken cancellationToken);
}
