using NAudio.CoreAudioApi;
using NAudio.Wave;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.AudioCapture;

/// <summary>WASAPI endpoints through the Core Audio device enumerator.</summary>
internal sealed class WindowsAudioEndpointProvider : IWindowsAudioEndpointProvider
{
    public IWaveIn CreateCapture(string? inputDeviceId) =>
        new WasapiCapture(GetDevice(DataFlow.Capture, inputDeviceId));

    public IWaveIn CreateLoopbackCapture(string? outputDeviceId) =>
        new WasapiLoopbackCapture(GetDevice(DataFlow.Render, outputDeviceId));

    public IReadOnlyList<AudioInputDevice> GetInputDevices() =>
        ListDevices(DataFlow.Capture, static (id, name, isDefault) => new AudioInputDevice(id, name, isDefault));

    public IReadOnlyList<AudioOutputDevice> GetOutputDevices() =>
        ListDevices(DataFlow.Render, static (id, name, isDefault) => new AudioOutputDevice(id, name, isDefault));

    /// <summary>
    /// A capture endpoint's meter only moves while a stream is open on it, so a capture runs for
    /// as long as the level source lives; its data is discarded.
    /// </summary>
    public IWindowsAudioLevelSource CreateLevelSource(string inputDeviceId)
    {
        var device = GetDevice(DataFlow.Capture, inputDeviceId);
        var capture = new WasapiCapture(device);
        try
        {
            capture.StartRecording();
            return new EndpointLevelSource(device, capture);
        }
        catch
        {
            capture.Dispose();
            device.Dispose();
            throw;
        }
    }

    /// <summary>A render endpoint's meter moves whenever anything plays, so no stream is opened.</summary>
    public IWindowsAudioLevelSource CreateOutputLevelSource(string outputDeviceId) =>
        new EndpointLevelSource(GetDevice(DataFlow.Render, outputDeviceId), null);

    private static MMDevice GetDevice(DataFlow flow, string? id)
    {
        using var enumerator = new MMDeviceEnumerator();
        return string.IsNullOrEmpty(id)
            ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia)
            : enumerator.GetDevice(id);
    }

    private static IReadOnlyList<T> ListDevices<T>(DataFlow flow, Func<string, string, bool, T> create)
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        // With no device of this direction there is no default either (0x80070490, not found).
        if (enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            defaultId = defaultDevice.ID;
        }

        var devices = new List<T>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (device)
                devices.Add(create(device.ID, device.FriendlyName, string.Equals(device.ID, defaultId, StringComparison.Ordinal)));
        }
        return devices;
    }

    private sealed class EndpointLevelSource(MMDevice device, IWaveIn? capture) : IWindowsAudioLevelSource
    {
        /// <summary>The endpoint's linear peak, 0..1, since the previous read.</summary>
        public double ReadLevel() => device.AudioMeterInformation.MasterPeakValue;

        /// <summary>Disposing the capture stops it and waits for its thread.</summary>
        public void Dispose()
        {
            try
            {
                capture?.Dispose();
            }
            finally
            {
                device.Dispose();
            }
        }
    }
}
