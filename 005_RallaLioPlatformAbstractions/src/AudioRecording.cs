namespace RallaLio.Platform.Abstractions;

public interface IAudioCaptureSession : IDisposable
{
    Task<AudioCaptureResult> Completion { get; }

    void Stop();
}

public enum AudioCaptureFailureReason
{
    NoInputDevice,
    PermissionDenied,
    DeviceUnavailable,
    NoOutputDevice,
}

public enum AudioCaptureStopReason
{
    Manual,
    MaximumDuration,
}
