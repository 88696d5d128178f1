/*
 * Lists the available input devices and starts level monitoring for one of them by identifier. The
 * returned session is disposable and exposes a Stop method, a LevelChanged event and a Failed
 * event that always carries a non-null capture exception.
 */
namespace RallaLio.Platform.Abstractions;

public interface IAudioInputDeviceService
{
    IReadOnlyList<AudioInputDevice> GetInputDevices();

    IAudioInputLevelMonitorSession StartLevelMonitoring(
        string inputDeviceId,
        CancellationToken cancellationToken);
}

public interface IAudioInputLevelMonitorSession : IDisposable
{
    event EventHandler<AudioInputLevelChangedEventArgs> LevelChanged;

    event EventHandler<AudioInputLevelMonitoringFailedEventArgs> Failed;

    void Stop();
}

public sealed class AudioInputLevelChangedEventArgs : EventArgs
{
    public AudioInputLevelChangedEventArgs(double level)
    {
        // Finite levels are clamped into 0 to 1, so 1.7 becomes 1 and -0.2 becomes 0, while NaN or
        // infinity becomes 0.
        Level = double.IsFinite(level)
            ? Math.Clamp(level, 0, 1)
            : 0;
    }

    public double Level { get; }
}

public sealed class AudioInputLevelMonitoringFailedEventArgs : EventArgs
{
    public AudioInputLevelMonitoringFailedEventArgs(AudioCaptureException exception)
    {
        Exception = exception ?? throw new ArgumentNullException(nameof(exception));
    }

    public AudioCaptureException Exception { get; }
}
