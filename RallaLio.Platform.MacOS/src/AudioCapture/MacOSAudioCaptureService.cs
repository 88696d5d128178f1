/*
 * Enforces a single live recording at a time and hands out microphone and system-audio level
 * monitors that never overlap a recording. Every change to the recording and monitor fields
 * happens under one lock. A recording session reports back through a callback when it finishes,
 * and that callback frees the slot for the next recording. `StartAsync` builds on `Start` and
 * waits until the session signals it is ready. `Dispose` marks the service as closed and disposes
 * whatever recording and monitors are still held.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.AudioCapture;

internal sealed class MacOSAudioCaptureService(
    IMacOSAudioNative native,
    TimeProvider? clock = null,
    TimeSpan? maximumDuration = null)
    : IAudioCaptureService, IAudioInputDeviceService, IAudioOutputDeviceService, IDisposable
{
    /// <summary>
    /// Default recording cap, used when the constructor gets no `maximumDuration`.
    /// </summary>
    internal static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(2);
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private readonly TimeSpan maximumDuration = maximumDuration ?? MaximumDuration;
    private readonly object gate = new();

    public MacOSAudioCaptureService() : this(new MacOSAudioNative()) { }

    private MacOSAudioRecordingSession? active;
    private MacOSAudioLevelMonitor? inputMonitor;
    private MacOSAudioLevelMonitor? outputMonitor;
    private bool disposed;

    public IAudioCaptureSession StartMicrophone(CancellationToken cancellationToken)
        => Start(new AudioCaptureOptions(AudioCaptureSource.Microphone), cancellationToken);

    public IAudioCaptureSession StartMicrophone(string? inputDeviceId, CancellationToken cancellationToken)
        => Start(new AudioCaptureOptions(AudioCaptureSource.Microphone, MicrophoneDeviceId: inputDeviceId), cancellationToken);

    public IAudioCaptureSession Start(AudioCaptureOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A cast integer that is not a defined `AudioCaptureSource` value is rejected here, before
        // the lock is taken.
        if (!Enum.IsDefined(options.Source)) throw new ArgumentOutOfRangeException(nameof(options));
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A second `Start` fails until the earlier session's finish callback clears `active`,
            // or until this service is disposed.
            if (active is not null) throw new InvalidOperationException("An audio recording is already active.");
            // Starting a recording stops any running input or output level monitor.
            inputMonitor?.Stop(); outputMonitor?.Stop();
            var session = new MacOSAudioRecordingSession(native, options, maximumDuration, clock, finished =>
            {
                // The `ReferenceEquals` check means a late callback from an older session cannot
                // clear a newer session that has since taken the slot.
                lock (gate) if (ReferenceEquals(active, finished)) active = null;
            }, cancellationToken);
            active = session;
            // `active` is set before `Begin` and both run under the lock, so no other `Start` can
            // slip in between them.
            session.Begin();
            return session;
        }
    }

    public async Task<IAudioCaptureSession> StartAsync(
        AudioCaptureOptions options,
        CancellationToken cancellationToken)
    {
        // The cast holds because `Start` always builds a `MacOSAudioRecordingSession`.
        var session = (MacOSAudioRecordingSession)Start(options, cancellationToken);
        try
        {
            await session.Ready.WaitAsync(cancellationToken).ConfigureAwait(false);
            return session;
        }
        catch
        {
            // A failed or cancelled wait disposes the session, and that session's finish callback
            // then frees the recording slot.
            session.Dispose();
            // This continuation reads any fault of `Completion`, so the fault is observed and not
            // reported as an unobserved task exception.
            _ = session.Completion.ContinueWith(task => task.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            throw;
        }
    }

    public IReadOnlyList<AudioInputDevice> GetInputDevices() => native.GetInputs();
    /// <summary>
    /// The list is always a single fixed system-audio entry and does not query the native layer.
    /// </summary>
    public IReadOnlyList<AudioOutputDevice> GetOutputDevices() => [new(MacOSAudioNative.SystemAudioId, "System audio (all applications)", true)];

    public IAudioInputLevelMonitorSession StartLevelMonitoring(string inputDeviceId, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // At most one input monitor is kept, and starting another stops the previous one
            // first.
            inputMonitor?.Stop();
            return inputMonitor = new(native, new AudioCaptureOptions(AudioCaptureSource.Microphone, inputDeviceId), cancellationToken);
        }
    }

    public IAudioInputLevelMonitorSession StartOutputLevelMonitoring(string outputDeviceId, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // As with input, a new output monitor replaces and stops the earlier one.
            outputMonitor?.Stop();
            return outputMonitor = new(native, new AudioCaptureOptions(AudioCaptureSource.SystemAudio, SystemAudioDeviceId: outputDeviceId), cancellationToken);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // A repeated `Dispose` does nothing.
            if (disposed) return;
            disposed = true;
            active?.Dispose();
            inputMonitor?.Dispose();
            outputMonitor?.Dispose();
        }
    }
}
