namespace RallaLio.Platform.Windows.ScreenCapture;

/// <summary>Time spent in each step of preparing a screenshot, and whether the exact palette was used.</summary>
internal sealed record ScreenshotProcessingMetrics(
    TimeSpan ResizeDuration,
    TimeSpan QuantizationDuration,
    TimeSpan EncodingDuration,
    bool UsedLosslessPalette);
