/*
 * Lists the sources an audio capture can draw from: the microphone, system output, or both.
 */
namespace RallaLio.Platform.Abstractions;

public enum AudioCaptureSource
{
    Microphone,
    SystemAudio,
    MicrophoneAndSystemAudio
}
