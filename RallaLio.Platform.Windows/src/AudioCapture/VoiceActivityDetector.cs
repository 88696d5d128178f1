using System.Buffers.Binary;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.AudioCapture;

/// <summary>
/// Energy detector over 16-bit little-endian mono PCM: a 20 ms frame whose RMS, as a fraction of
/// full scale, reaches the threshold counts as speech. It also tracks the observed duration.
/// </summary>
internal sealed class VoiceActivityDetector
{
    private readonly int sampleRate;
    private readonly double threshold;
    private readonly TimeSpan maximumDuration;
    private readonly int frameSamples;
    private long observedSamples;
    private double frameSquares;
    private int frameCount;

    public VoiceActivityDetector(int sampleRate, double threshold, TimeSpan maximumDuration)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        this.sampleRate = sampleRate;
        this.threshold = threshold;
        this.maximumDuration = maximumDuration;
        frameSamples = Math.Max(1, sampleRate / 50);
    }

    public TimeSpan Duration => TimeSpan.FromSeconds((double)observedSamples / sampleRate);

    public bool HasSpeech { get; private set; }

    /// <summary>Returns MaximumDuration once the observed audio reaches the limit, else null.</summary>
    public AudioCaptureStopReason? Observe(ReadOnlySpan<byte> pcm)
    {
        for (var offset = 0; offset + 1 < pcm.Length; offset += 2)
        {
            double sample = BinaryPrimitives.ReadInt16LittleEndian(pcm[offset..]) / 32768d;
            frameSquares += sample * sample;
            observedSamples++;
            if (++frameCount < frameSamples)
                continue;
            // For example, a steady amplitude of 0.02 gives RMS 0.02, above the 0.015 threshold.
            HasSpeech |= Math.Sqrt(frameSquares / frameCount) >= threshold;
            frameSquares = 0;
            frameCount = 0;
        }

        return Duration >= maximumDuration ? AudioCaptureStopReason.MaximumDuration : null;
    }
}
