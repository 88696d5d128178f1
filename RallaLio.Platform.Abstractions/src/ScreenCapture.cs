/*
 * Records for a screen rectangle and a PNG capture with its size.
 */
namespace RallaLio.Platform.Abstractions;

public sealed record ScreenRegion(
    int X,
    int Y,
    int Width,
    int Height);

public sealed record ScreenCapture(
    byte[] PngBytes,
    int Width,
    int Height);
