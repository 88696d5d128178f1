/*
 * Shrinks a screenshot so it fits both a long-edge limit and a pixel-count limit, then encodes it
 * as PNG and reports timings. PrepareForAi gets the target size from CalculateOutputSize and skips
 * resizing when the size is unchanged. Otherwise it redraws the image onto a 24-bit bitmap with
 * bicubic filtering. EncodePng asks LosslessScreenshotPalette for a palette copy and saves that
 * copy when one is returned, or the bitmap itself when not. Cancellation is checked before
 * resizing, after resizing and after the PNG is written.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.ScreenCapture;

[System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal static class ScreenshotImageProcessor
{
    internal const int MaximumLongEdge = 3072;
    internal const long MaximumPixelCount = 4_000_000;

    /// <summary>
    /// Public entry point that discards the timing metrics.
    /// </summary>
    public static RallaLio.Platform.Abstractions.ScreenCapture PrepareForAi(
        Bitmap source,
        CancellationToken cancellationToken) =>
        PrepareForAi(source, cancellationToken, out _);

    internal static RallaLio.Platform.Abstractions.ScreenCapture PrepareForAi(
        Bitmap source,
        CancellationToken cancellationToken,
        out ScreenshotProcessingMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();

        var outputSize = CalculateOutputSize(source.Width, source.Height);
        if (outputSize.Width == source.Width && outputSize.Height == source.Height)
            return EncodePng(source, outputSize, TimeSpan.Zero, out metrics, cancellationToken);

        var resizeStartedAt = Stopwatch.GetTimestamp();
        using var resized = new Bitmap(outputSize.Width, outputSize.Height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(resized))
        {
            // SourceCopy overwrites destination pixels instead of blending, so source alpha is not
            // mixed with the blank canvas.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.DrawImage(
                source,
                new Rectangle(Point.Empty, outputSize),
                new Rectangle(Point.Empty, source.Size),
                GraphicsUnit.Pixel);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return EncodePng(
            resized,
            outputSize,
            Stopwatch.GetElapsedTime(resizeStartedAt),
            out metrics,
            cancellationToken);
    }

    internal static Size CalculateOutputSize(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // Example: for 4000x3000, the long-edge scale is 0.768 and the pixel scale is
        // sqrt(4,000,000/12,000,000)≈0.577. The smaller scale wins, giving 2309x1732 after
        // flooring.
        var longEdgeScale = Math.Min(1.0, (double)MaximumLongEdge / Math.Max(width, height));
        var pixelCountScale = Math.Min(
            1.0,
            Math.Sqrt(MaximumPixelCount / ((double)width * height)));
        var scale = Math.Min(longEdgeScale, pixelCountScale);
        // Math.Max keeps each side at least 1 when an extreme aspect ratio would floor a side to
        // zero.
        return new Size(
            Math.Max(1, (int)Math.Floor(width * scale)),
            Math.Max(1, (int)Math.Floor(height * scale)));
    }

    private static RallaLio.Platform.Abstractions.ScreenCapture EncodePng(
        Bitmap bitmap,
        Size outputSize,
        TimeSpan resizeDuration,
        out ScreenshotProcessingMetrics metrics,
        CancellationToken cancellationToken)
    {
        var quantizationStartedAt = Stopwatch.GetTimestamp();
        // TryCreate may return null, and in that case the bitmap passed in is saved as is.
        using var lossless = LosslessScreenshotPalette.TryCreate(bitmap, cancellationToken);
        var quantizationDuration = Stopwatch.GetElapsedTime(quantizationStartedAt);
        var encodingStartedAt = Stopwatch.GetTimestamp();
        using var output = new MemoryStream();
        (lossless ?? bitmap).Save(output, ImageFormat.Png);
        // Checked after Save, so a cancelled request throws away the encoded bytes instead of
        // returning them.
        cancellationToken.ThrowIfCancellationRequested();
        var imageData = output.ToArray();
        // The last flag records whether the palette copy was the image encoded.
        metrics = new ScreenshotProcessingMetrics(
            resizeDuration,
            quantizationDuration,
            Stopwatch.GetElapsedTime(encodingStartedAt),
            lossless is not null);
        return new RallaLio.Platform.Abstractions.ScreenCapture(
            imageData,
            outputSize.Width,
            outputSize.Height);
    }
}
