/*
 * Scores a block of 16-bit samples with a speech probability, and can reset.
 */
namespace RallaLio.Platform.Windows.AudioCapture;

internal interface ISpeechProbabilityDetector : IDisposable
{
    float Predict(ReadOnlySpan<short> samples);
    void Reset();
}
