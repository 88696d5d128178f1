/*
 * Lists audio input devices and starts a capture stream that hands packets to a callback, taking a
 * cancellation token.
 */
using Abstractions = RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.AudioCapture;

internal interface IMacOSAudioNative
{
    IReadOnlyList<Abstractions.AudioInputDevice> GetInputs();
    IMacOSAudioStream Start(Abstractions.AudioCaptureOptions options, Action<MacOSAudioPacket> packet, CancellationToken cancellationToken);
}
