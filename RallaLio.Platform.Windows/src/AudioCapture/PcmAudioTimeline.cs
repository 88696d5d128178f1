/*
 * Mixes 16-bit little-endian PCM chunks from several sources into one fixed-size int buffer and
 * places each chunk by the time it arrived. Add keeps a write cursor per source, so consecutive
 * chunks stay contiguous despite timing jitter. Finish scales the sums back into 16-bit bytes and
 * zeroes them.
 */
using System.Buffers.Binary;

namespace RallaLio.Platform.Windows.AudioCapture;

/// <summary>Sums time-positioned 16-kHz PCM streams into one bounded timeline.</summary>
internal sealed class PcmAudioTimeline
{
    private readonly int[] sums;
    private readonly int[] nextFrames;
    private readonly bool[] received;
    private int lastFrame;

    public PcmAudioTimeline(int sourceCount, TimeSpan maximumDuration)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceCount, 1);
        sums = new int[checked((int)Math.Ceiling(maximumDuration.TotalSeconds * WindowsAudioCaptureService.SampleRate))];
        nextFrames = new int[sourceCount];
        received = new bool[sourceCount];
    }

    public void Add(int source, ReadOnlySpan<byte> pcm, TimeSpan receivedAt)
    {
        var frames = pcm.Length / 2;
        if (frames is 0)
            return;
        var ideal = Math.Max(0, ToFrame(receivedAt) - frames);
        var tolerance = Math.Max(320, frames / 2);
        // A chunk within tolerance of its source's cursor continues from that cursor. Otherwise it
        // starts at its ideal frame, but never before the cursor. Example: 640 frames arriving at
        // frame 16000 give an ideal start of 15360. A cursor at 15500 is within 320 frames and
        // wins. A cursor at 14000 is not, so the chunk starts at 15360 and leaves 1360 silent
        // frames.
        var start = received[source] && Math.Abs(ideal - nextFrames[source]) <= tolerance
            ? nextFrames[source]
            : Math.Max(nextFrames[source], ideal);
        var writable = Math.Min(frames, Math.Max(0, sums.Length - start));
        for (var index = 0; index < writable; index++)
            sums[start + index] += BinaryPrimitives.ReadInt16LittleEndian(pcm[(index * 2)..]);
        received[source] = true;
        nextFrames[source] = Math.Min(sums.Length, start + writable);
        lastFrame = Math.Max(lastFrame, nextFrames[source]);
    }

    public byte[] Finish(TimeSpan stoppedAt)
    {
        var frames = Math.Clamp(Math.Max(lastFrame, ToFrame(stoppedAt)), 0, sums.Length);
        var output = new byte[frames * 2];
        var maximum = 0;
        for (var index = 0; index < frames; index++)
            maximum = Math.Max(maximum, Math.Abs(sums[index]));
        // The mix is scaled down only when its peak exceeds short.MaxValue. A peak of 40000 gives
        // a gain of 32767/40000, which maps that peak to 32767.
        var gain = maximum > short.MaxValue ? (double)short.MaxValue / maximum : 1;
        for (var index = 0; index < frames; index++)
        {
            var sample = (short)Math.Clamp((int)Math.Round(sums[index] * gain), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(index * 2), sample);
        }
        Array.Clear(sums);
        return output;
    }

    public void Clear() => Array.Clear(sums);

    private static int ToFrame(TimeSpan time) =>
        (int)Math.Clamp(time.TotalSeconds * WindowsAudioCaptureService.SampleRate, 0d, int.MaxValue);
}
