using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.AudioCapture;

/// <summary>
/// One native packet: at most 16,000 mono 16 kHz samples from one source, and the time in seconds
/// since the stream became ready at which the packet ends.
/// </summary>
internal sealed record MacOSAudioPacket(short[] Samples, AudioCaptureSource Source, double EndSeconds)
{
    /// <summary>
    /// The native layer reports the source as 0 for the microphone and 1 for system audio.
    /// </summary>
    internal MacOSAudioPacket(short[] samples, int source, double endSeconds)
        : this(samples, (AudioCaptureSource)source, endSeconds)
    {
    }
}
