using NAudio.Wave;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.AudioCapture;

/// <summary>
/// Opens audio endpoints by id; a null or empty id means the default device of that direction.
/// </summary>
internal interface IWindowsAudioEndpointProvider
{
    IWaveIn CreateCapture(string? inputDeviceId);

    IWaveIn CreateLoopbackCapture(string? outputDeviceId);

    IReadOnlyList<AudioInputDevice> GetInputDevices();

    IReadOnlyList<AudioOutputDevice> GetOutputDevices();

    IWindowsAudioLevelSource CreateLevelSource(string inputDeviceId);

    IWindowsAudioLevelSource CreateOutputLevelSource(string outputDeviceId);
}

/// <summary>
/// Hands every capture, microphone or loopback, to one factory; it lists no devices and has no
/// level meters.
/// </summary>
internal sealed class DelegateWindowsAudioEndpointProvider(Func<IWaveIn> captureFactory) : IWindowsAudioEndpointProvider
{
    private readonly Func<IWaveIn> captureFactory = captureFactory ?? throw new ArgumentNullException(nameof(captureFactory));

    public IWaveIn CreateCapture(string? inputDeviceId) => captureFactory();

    public IWaveIn CreateLoopbackCapture(string? outputDeviceId) => captureFactory();

    public IReadOnlyList<AudioInputDevice> GetInputDevices() => [];

    public IReadOnlyList<AudioOutputDevice> GetOutputDevices() => [];

    public IWindowsAudioLevelSource CreateLevelSource(string inputDeviceId) =>
        throw new NotSupportedException("Level metering needs an audio endpoint.");

    public IWindowsAudioLevelSource CreateOutputLevelSource(string outputDeviceId) =>
        throw new NotSupportedException("Level metering needs an audio endpoint.");
}
