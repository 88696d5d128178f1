/*
 * A capture session exposes its result as a Completion task and can be stopped, with enums for why
 * capture failed or stopped.
 */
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
    UnsupportedSource,
    CaptureFailed,
    Unknown,
}

public enum AudioCaptureStopReason
{
    Manual,
    MaximumDuration,
}
