/*
 * Picks the audio capture source, microphone by default, with optional device ids.
 */
namespace RallaLio.Platform.Abstractions;

public sealed record AudioCaptureOptions(
    AudioCaptureSource Source = AudioCaptureSource.Microphone,
    string? MicrophoneDeviceId = null,
    string? SystemAudioDeviceId = null);
