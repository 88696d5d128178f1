/*
 * Starts and tracks audio work on Windows: one recording session at a time, plus one input-level
 * monitor and one output-level monitor, with all three slots guarded by syncRoot. A recording goes
 * through Start, which gets an IWaveIn from the endpoint provider. For a plain microphone source
 * it uses a single capture; otherwise it combines the loopback capture, and the microphone where
 * asked, in a TimelineWaveIn. It forces the 16 kHz, 16-bit, mono format and wraps the capture in a
 * WindowsAudioCaptureSession. Each session and monitor receives a release callback that empties
 * its slot when it finishes. Failures leave this class as AudioCaptureException, and errors raised
 * while cleaning up a failed start are attached to the start exception's Data.
 */
using System.Runtime.InteropServices;
using RallaLio.Platform.Abstractions;
using NAudio.Wave;

namespace RallaLio.Platform.Windows.AudioCapture;

internal sealed class WindowsAudioCaptureService : IAudioCaptureService, IAudioInputDeviceService, IAudioOutputDeviceService
{
    /// <summary>
    /// The capture format and the session's byte cap both derive from these three constants: 16,000
    /// samples × 1 channel × 2 bytes gives 32,000 PCM bytes per second.
    /// </summary>
    internal const int SampleRate = 16_000;
    internal const int BitsPerSample = 16;
    internal const int Channels = 1;
    /// <summary>
    /// The default recording cap; at 32,000 bytes per second, two minutes is 3,840,000 PCM bytes.
    /// </summary>
    internal static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How long a session waits after requesting a stop before it completes on its own; the mixed
    /// capture in CreateCapture receives half of this.
    /// </summary>
    internal static readonly TimeSpan StopCompletionTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The level monitors read their source every 40 ms, which is about 25 readings per second.
    /// </summary>
    internal static readonly TimeSpan LevelPollingInterval = TimeSpan.FromMilliseconds(40);

    private static readonly WaveFormat TargetFormat = new(SampleRate, BitsPerSample, Channels);
    private readonly IWindowsAudioEndpointProvider endpointProvider;
    private readonly Lock syncRoot = new();
    /// <summary>
    /// A non-null value makes Start throw; only ReleaseSession clears it, so a new recording can
    /// begin only after the previous session has completed or aborted.
    /// </summary>
    private WindowsAudioCaptureSession? activeSession;
    /// <summary>
    /// Unlike recordings, a new level monitor replaces the running one: the old monitor is stopped
    /// first instead of the new request being rejected.
    /// </summary>
    private WindowsAudioInputLevelMonitorSession? activeLevelMonitor;
    private WindowsAudioInputLevelMonitorSession? activeOutputLevelMonitor;

    public WindowsAudioCaptureService() : this(new WindowsAudioEndpointProvider())
    {
    }

    /// <summary>
    /// Keeps the default duration and stop limits and wraps the factory in a
    /// DelegateWindowsAudioEndpointProvider.
    /// </summary>
    internal WindowsAudioCaptureService(Func<IWaveIn> captureFactory) =>
        endpointProvider = new DelegateWindowsAudioEndpointProvider(captureFactory);

    internal WindowsAudioCaptureService(IWindowsAudioEndpointProvider endpointProvider) =>
        this.endpointProvider = endpointProvider;

    /// <summary>
    /// Both limits must be strictly positive; zero or a negative span throws
    /// ArgumentOutOfRangeException before any capture is created.
    /// </summary>
    internal WindowsAudioCaptureService(
        Func<IWaveIn> captureFactory,
        TimeSpan maximumDuration,
        TimeSpan stopCompletionTimeout)
    {
        ArgumentNullException.ThrowIfNull(captureFactory);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumDuration, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(stopCompletionTimeout, TimeSpan.Zero);

        endpointProvider = new DelegateWindowsAudioEndpointProvider(captureFactory);
        MaximumRecordingDuration = maximumDuration;
        RecordingStopCompletionTimeout = stopCompletionTimeout;
    }

    /// <summary>
    /// These defaults come from the constants unless the four-argument constructor overrides them.
    /// </summary>
    private TimeSpan MaximumRecordingDuration { get; } = MaximumDuration;

    private TimeSpan RecordingStopCompletionTimeout { get; } = StopCompletionTimeout;

    public IAudioCaptureSession StartMicrophone(CancellationToken cancellationToken) =>
        StartMicrophone(inputDeviceId: null, cancellationToken);

    public IAudioCaptureSession StartMicrophone(string? inputDeviceId, CancellationToken cancellationToken) =>
        Start(new AudioCaptureOptions(AudioCaptureSource.Microphone, inputDeviceId, null), cancellationToken);

    /// <summary>
    /// Waits for a session whose cancellation has been requested but which has not yet released its
    /// slot, then calls Start, so a quick restart after cancelling does not hit the already-active
    /// error. The wait is capped at the stop timeout plus 250 ms (2.25 s with defaults); a timeout
    /// is rethrown as an AudioCaptureException.
    /// </summary>
    public Task<IAudioCaptureSession> StartAsync(
        AudioCaptureOptions options,
        CancellationToken cancellationToken) =>
        Task.Run<IAudioCaptureSession>(async () =>
        {
            WindowsAudioCaptureSession? cancelledSession;
            // Only the snapshot is taken under the lock: the await happens outside it, and
            // ReleaseSession needs the same lock to clear the slot.
            lock (syncRoot)
            {
                cancelledSession = activeSession is { IsCancellationRequested: true } ? activeSession : null;
            }

            if (cancelledSession is not null)
            {
                try
                {
                    await cancelledSession.Completion
                        .WaitAsync(RecordingStopCompletionTimeout + TimeSpan.FromMilliseconds(250), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && cancelledSession.Completion.IsCanceled)
                {
                }
                catch (TimeoutException exception)
                {
                    throw MapException(exception);
                }
            }

            // The token is checked again because the wait above can take seconds.
            cancellationToken.ThrowIfCancellationRequested();
            return Start(options, cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Argument errors are thrown before the try block and are therefore not mapped to
    /// AudioCaptureException; every later failure is mapped.
    /// </summary>
    public IAudioCaptureSession Start(AudioCaptureOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Rejects Source values cast from integers that match no enum member.
        if (!Enum.IsDefined(options.Source))
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        cancellationToken.ThrowIfCancellationRequested();
        lock (syncRoot)
        {
            if (activeSession is not null)
            {
                throw new InvalidOperationException("A microphone recording is already active.");
            }

            IWaveIn? capture = null;
            WindowsAudioCaptureSession? session = null;
            try
            {
                capture = CreateCapture(options);
                capture.WaveFormat = TargetFormat;
                session = new WindowsAudioCaptureSession(
                    capture,
                    ReleaseSession,
                    MaximumRecordingDuration,
                    RecordingStopCompletionTimeout);
                // The slot is filled before session.Start so that a release during start and the
                // catch below both see this same instance.
                activeSession = session;
                session.Start(cancellationToken);
                return session;
            }
            catch (Exception exception)
            {
                // The slot is cleared only if it still holds this attempt's session, which leaves
                // any other session untouched.
                if (ReferenceEquals(activeSession, session))
                {
                    activeSession = null;
                }

                // Once a session exists, AbortStart owns the capture and disposes it. Without a
                // session the capture is disposed here, and any dispose error is recorded on the
                // start exception.
                session?.AbortStart(exception);
                if (session is null)
                {
                    TryDisposeAfterFailedStart(capture, exception);
                }

                throw MapException(exception);
            }
        }
    }

    /// <summary>
    /// Any source other than Microphone gets the loopback capture. Only MicrophoneAndSystemAudio
    /// also adds the microphone, and the list is wrapped in a TimelineWaveIn whose stop timeout is
    /// half the session's (1 s with defaults).
    /// </summary>
    private IWaveIn CreateCapture(AudioCaptureOptions options)
    {
        if (options.Source == AudioCaptureSource.Microphone)
        {
            return endpointProvider.CreateCapture(options.MicrophoneDeviceId);
        }

        var captures = new List<IWaveIn>();
        try
        {
            if (options.Source == AudioCaptureSource.MicrophoneAndSystemAudio)
            {
                captures.Add(endpointProvider.CreateCapture(options.MicrophoneDeviceId));
            }

            captures.Add(endpointProvider.CreateLoopbackCapture(options.SystemAudioDeviceId));
            foreach (var capture in captures)
            {
                capture.WaveFormat = TargetFormat;
            }

            return new TimelineWaveIn(
                captures,
                MaximumRecordingDuration,
                TimeSpan.FromTicks(RecordingStopCompletionTimeout.Ticks / 2),
                null);
        }
        catch (Exception exception)
        {
            // If creating or configuring any capture fails, every capture created so far is
            // disposed and the original exception is rethrown unmapped; Start maps it.
            foreach (var capture in captures)
            {
                TryDisposeAfterFailedStart(capture, exception);
            }

            throw;
        }
    }

    /// <summary>
    /// Provider errors are converted to AudioCaptureException so callers see a single exception
    /// type.
    /// </summary>
    public IReadOnlyList<AudioInputDevice> GetInputDevices()
    {
        try
        {
            return endpointProvider.GetInputDevices();
        }
        catch (Exception exception)
        {
            throw MapException(exception);
        }
    }

    public IReadOnlyList<AudioOutputDevice> GetOutputDevices()
    {
        try
        {
            return endpointProvider.GetOutputDevices();
        }
        catch (Exception exception)
        {
            throw MapException(exception);
        }
    }

    /// <summary>
    /// Stopping the previous output monitor runs its release callback, which clears the slot before
    /// the new monitor is assigned. The cleanup on failure mirrors Start: clear the slot, abort the
    /// monitor, or dispose the source if no monitor was built.
    /// </summary>
    public IAudioInputLevelMonitorSession StartOutputLevelMonitoring(string outputDeviceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (syncRoot)
        {
            activeOutputLevelMonitor?.Stop();

            IWindowsAudioLevelSource? levelSource = null;
            WindowsAudioInputLevelMonitorSession? monitor = null;
            try
            {
                levelSource = endpointProvider.CreateOutputLevelSource(outputDeviceId);
                monitor = new WindowsAudioInputLevelMonitorSession(
                    levelSource,
                    ReleaseOutputLevelMonitor,
                    LevelPollingInterval);
                activeOutputLevelMonitor = monitor;
                monitor.Start(cancellationToken);
                return monitor;
            }
            catch (Exception exception)
            {
                if (ReferenceEquals(activeOutputLevelMonitor, monitor))
                {
                    activeOutputLevelMonitor = null;
                }

                monitor?.AbortStart(exception);
                if (monitor is null)
                {
                    TryDisposeAfterFailedStart(levelSource, exception);
                }

                throw MapException(exception);
            }
        }
    }

    /// <summary>
    /// Input monitoring is independent of the output monitor and of recording, so all three can run
    /// at once.
    /// </summary>
    public IAudioInputLevelMonitorSession StartLevelMonitoring(
        string inputDeviceId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (syncRoot)
        {
            activeLevelMonitor?.Stop();

            IWindowsAudioLevelSource? levelSource = null;
            WindowsAudioInputLevelMonitorSession? monitor = null;
            try
            {
                levelSource = endpointProvider.CreateLevelSource(inputDeviceId);
                monitor = new WindowsAudioInputLevelMonitorSession(
                    levelSource,
                    ReleaseLevelMonitor,
                    LevelPollingInterval);
                activeLevelMonitor = monitor;
                monitor.Start(cancellationToken);
                return monitor;
            }
            catch (Exception exception)
            {
                if (ReferenceEquals(activeLevelMonitor, monitor))
                {
                    activeLevelMonitor = null;
                }

                monitor?.AbortStart(exception);
                if (monitor is null)
                {
                    TryDisposeAfterFailedStart(levelSource, exception);
                }

                throw MapException(exception);
            }
        }
    }

    /// <summary>
    /// Existing AudioCaptureException values pass through unchanged, so mapping twice is harmless.
    /// 0x80070005 is access denied and 0x80070490 is element not found; anything else becomes
    /// DeviceUnavailable.
    /// </summary>
    internal static AudioCaptureException MapException(Exception exception)
    {
        if (exception is AudioCaptureException captureException)
        {
            return captureException;
        }

        var reason = exception switch
        {
            UnauthorizedAccessException => AudioCaptureFailureReason.PermissionDenied,
            COMException { HResult: unchecked((int)0x80070005) } => AudioCaptureFailureReason.PermissionDenied,
            COMException { HResult: unchecked((int)0x80070490) } => AudioCaptureFailureReason.NoInputDevice,
            _ => AudioCaptureFailureReason.DeviceUnavailable
        };
        return new AudioCaptureException(reason, "Microphone capture failed.", exception);
    }

    /// <summary>
    /// The identity check keeps a late release from an old session from clearing a newer one that
    /// has already taken the slot.
    /// </summary>
    private void ReleaseSession(WindowsAudioCaptureSession session)
    {
        lock (syncRoot)
        {
            if (ReferenceEquals(activeSession, session))
            {
                activeSession = null;
            }
        }
    }

    private void ReleaseLevelMonitor(WindowsAudioInputLevelMonitorSession monitor)
    {
        lock (syncRoot)
        {
            if (ReferenceEquals(activeLevelMonitor, monitor))
            {
                activeLevelMonitor = null;
            }
        }
    }

    private void ReleaseOutputLevelMonitor(WindowsAudioInputLevelMonitorSession monitor)
    {
        lock (syncRoot)
        {
            if (ReferenceEquals(activeOutputLevelMonitor, monitor))
            {
                activeOutputLevelMonitor = null;
            }
        }
    }

    /// <summary>
    /// Cleanup errors are stored under a fixed key in the start exception's Data, so the start
    /// failure stays the exception that is thrown.
    /// </summary>
    private static void TryDisposeAfterFailedStart(IDisposable? resource, Exception startException)
    {
        if (resource is null)
        {
            return;
        }

        try
        {
            resource.Dispose();
        }
        catch (Exception cleanupException)
        {
            startException.Data["AudioCaptureCleanupException"] = cleanupException;
        }
    }
}
