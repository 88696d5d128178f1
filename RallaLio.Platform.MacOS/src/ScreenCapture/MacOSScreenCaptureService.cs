/*
 * Checks the requested region, delegates capture to the native layer, and validates the returned
 * PNG against fixed size limits before returning it. The same limits are passed to native code by
 * the bridge and checked again there on the byte length.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.ScreenCapture;

public sealed class MacOSScreenCaptureService : IScreenCaptureService
{
    /// <summary>
    /// The pixel cap is tighter than the side cap: 3072 x 3072 = 9,437,184 pixels is rejected,
    /// while 2560 x 1440 = 3,686,400 passes.
    /// </summary>
    internal const int MaximumImageDimension = 3072;
    internal const long MaximumImagePixels = 4_000_000;
    internal const int MaximumPngBytes = 32 * 1024 * 1024;

    private readonly IMacOSScreenCaptureNative native;

    public MacOSScreenCaptureService()
        : this(new MacOSScreenCaptureNative())
    {
    }

    internal MacOSScreenCaptureService(IMacOSScreenCaptureNative native)
    {
        this.native = native;
    }

    public Task<RallaLio.Platform.Abstractions.ScreenCapture> CaptureFullScreenAsync(CancellationToken cancellationToken) =>
        CaptureAsync(null, cancellationToken);

    public Task<RallaLio.Platform.Abstractions.ScreenCapture> CaptureRegionAsync(ScreenRegion region, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(region);
        // The long casts keep the sums from overflowing; X = 2,147,483,000 with Width 1,000 gives
        // 2,147,484,000, past int.MaxValue, and is rejected.
        if (region.Width <= 0 || region.Height <= 0 ||
            (long)region.X + region.Width > int.MaxValue || (long)region.Y + region.Height > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "Capture region must have valid positive dimensions.");
        }
        return CaptureAsync(region, cancellationToken);
    }

    private async Task<RallaLio.Platform.Abstractions.ScreenCapture> CaptureAsync(ScreenRegion? region, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var capture = await native.CaptureAsync(region, cancellationToken).ConfigureAwait(false);
        // A capture that finished after the caller cancelled is discarded rather than returned.
        cancellationToken.ThrowIfCancellationRequested();
        Validate(capture);
        return capture;
    }

    internal static void Validate(RallaLio.Platform.Abstractions.ScreenCapture capture)
    {
        // Besides the size checks, the bytes must begin with the standard eight-byte PNG
        // signature.
        ReadOnlySpan<byte> pngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (capture.Width <= 0 ||
            capture.Height <= 0 ||
            capture.Width > MaximumImageDimension ||
            capture.Height > MaximumImageDimension ||
            (long)capture.Width * capture.Height > MaximumImagePixels ||
            capture.PngBytes.Length > MaximumPngBytes ||
            !capture.PngBytes.AsSpan().StartsWith(pngSignature))
        {
            throw new InvalidDataException("The screen capture returned an invalid image.");
        }
    }
}
