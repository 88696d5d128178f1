/*
 * Cuts a stream of 512-sample 16 kHz frames into speech segments from per-frame probabilities and
 * hands each to emit as mono 16-bit WAV. Silent frames fill a pre-roll ring; a segment closes
 * after 1.5 s of silence with a 160 ms tail, and one reaching 30 s is emitted as continuing.
 * Nothing is locked, so calls must not overlap.
 */
using System.Buffers.Binary;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.AudioCapture;

internal sealed class SpeechSegmenter(Action<AudioSpeechSegment> emit)
{
    internal const int SampleRate = 16000;
    internal const int FrameSamples = 512;
    internal const int MaximumSegmentSamples = SampleRate * 30;
    /// <summary>
    /// Milliseconds converted to samples: 4800, 4000, 24000 and 2560.
    /// </summary>
    private const int PreRollSamples = 300 * SampleRate / 1000;
    private const int MinimumSpeechSamples = 250 * SampleRate / 1000;
    private const int EndSilenceSamples = 1500 * SampleRate / 1000;
    private const int TailSamples = 160 * SampleRate / 1000;
    /// <summary>
    /// Ring of up to 300 ms before speech; preRollPosition is the next write slot and preRollCount
    /// the number of samples held.
    /// </summary>
    private readonly short[] preRoll = new short[PreRollSamples];
    private readonly short[] utterance = new short[MaximumSegmentSamples];
    private int preRollPosition;
    private int preRollCount;
    private int count;
    private int speechSamples;
    private int silenceSamples;
    /// <summary>
    /// Utterance index just after the last speech frame; 0 means none since the start or since the
    /// last split.
    /// </summary>
    private int lastSpeechEnd;
    private bool active;
    private bool hasSplit;

    internal void Observe(ReadOnlySpan<short> frame, float probability)
    {
        if (frame.Length != FrameSamples) throw new ArgumentException("VAD requires 512-sample frames.", nameof(frame));
        // Starting needs 0.5 but staying active only 0.35; a NaN or infinite probability counts as
        // silence.
        var speech = float.IsFinite(probability) && probability >= (active ? 0.35f : 0.5f);
        if (!active)
        {
            if (!speech)
            {
                Remember(frame);
                return;
            }

            active = true;
            // Copies oldest first: with position 100 and a full ring, i = 0 reads slot 100.
            for (var i = 0; i < preRollCount; i++)
                utterance[count++] = preRoll[(preRollPosition - preRollCount + i + PreRollSamples) % PreRollSamples];
            preRollCount = 0;
        }

        if (count + frame.Length > MaximumSegmentSamples)
        {
            Emit(count, true);
            hasSplit = true;
            count = 0;
            lastSpeechEnd = 0;
        }

        frame.CopyTo(utterance.AsSpan(count));
        count += frame.Length;
        if (speech)
        {
            // Counts speech frames in total, not in a row, and stops at 4000, which 8 frames
            // reach.
            speechSamples = Math.Min(MinimumSpeechSamples, speechSamples + frame.Length);
            silenceSamples = 0;
            lastSpeechEnd = count;
        }
        else silenceSamples += frame.Length;

        // 24000 samples of silence take 47 frames in a row.
        if (silenceSamples < EndSilenceSamples) return;
        if (speechSamples >= MinimumSpeechSamples)
        {
            // For example, last speech at 32000 and count 56064 emits 34560 samples; with no
            // speech since a split, an empty final segment closes the continued chain instead.
            if (lastSpeechEnd > 0) Emit(Math.Min(count, lastSpeechEnd + TailSamples), false);
            else if (hasSplit) emit(new AudioSpeechSegment([], TimeSpan.Zero, false));
        }

        // The last 300 ms, whether emitted or dropped, seeds the ring for the next start.
        Remember(utterance.AsSpan(Math.Max(0, count - PreRollSamples), Math.Min(count, PreRollSamples)));
        active = false;
        hasSplit = false;
        lastSpeechEnd = silenceSamples = speechSamples = count = 0;
    }

    private void Remember(ReadOnlySpan<short> samples)
    {
        foreach (var sample in samples)
        {
            preRoll[preRollPosition] = sample;
            preRollPosition = (preRollPosition + 1) % PreRollSamples;
            preRollCount = Math.Min(preRollCount + 1, PreRollSamples);
        }
    }

    private void Emit(int samples, bool continues)
    {
        // With under 250 ms of speech nothing is emitted, forced splits included.
        if (speechSamples < MinimumSpeechSamples) return;
        var pcm = new byte[44 + samples * 2];
        "RIFF"u8.CopyTo(pcm);
        BinaryPrimitives.WriteInt32LittleEndian(pcm.AsSpan(4), pcm.Length - 8);
        "WAVEfmt "u8.CopyTo(pcm.AsSpan(8));
        // fmt chunk: length 16, PCM format 1, one channel, 16000 Hz, 32000 bytes per second, block
        // align 2, 16 bits.
        BinaryPrimitives.WriteInt32LittleEndian(pcm.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(pcm.AsSpan(24), SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(pcm.AsSpan(28), SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(34), 16);
        "data"u8.CopyTo(pcm.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(pcm.AsSpan(40), samples * 2);
        for (var i = 0; i < samples; i++) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(44 + i * 2), utterance[i]);
        emit(new AudioSpeechSegment(pcm, TimeSpan.FromSeconds((double)samples / SampleRate), continues));
    }
}
