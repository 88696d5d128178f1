/*
 * Records one capture into an in-memory WAV file and turns the outcome into a single Completion
 * task. Incoming buffers are trimmed to a byte budget derived from the maximum duration and fed to
 * a VoiceActivityDetector. Reaching the budget, a detector result, the maximum-duration timer,
 * Stop, Dispose or token cancellation each request a stop. Only the first stop reason is kept, via
 * compare-exchange on requestedStopReason. Completion runs once, triggered either by the capture's
 * RecordingStopped event or by the stop-completion timer; it disposes every resource, calls
 * release, and then reports canceled, a mapped exception, or the WAV bytes with duration, reason
 * and speech flag.
 */
using RallaLio.Platform.Abstractions;
using NAudio.Wave;

namespace RallaLio.Platform.Windows.AudioCapture;

internal sealed class WindowsAudioCaptureSession : IAudioCaptureSession
{
    private const double SpeechThreshold = 0.015;

    private readonly IWaveIn capture;
    private readonly Action<WindowsAudioCaptureSession> release;
    private readonly TimeSpan maximumDuration;
    private readonly TimeSpan stopCompletionTimeout;
    /// <summary>
    /// The PCM byte budget, always a whole number of blocks and at least one block; see
    /// CalculateMaximumPcmBytes.
    /// </summary>
    private readonly long maximumPcmBytes;
    private readonly MemoryStream wavStream = new();
    private readonly Lock syncRoot = new();
    private readonly WaveFileWriter writer;
    private readonly VoiceActivityDetector activityDetector;
    /// <summary>
    /// Continuations run asynchronously so awaiting code does not execute inline on the audio or
    /// timer thread that completes the task.
    /// </summary>
    private readonly TaskCompletionSource<AudioCaptureResult> completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationToken cancellationToken;
    private CancellationTokenRegistration cancellationRegistration;
    private Timer? maximumDurationTimer;
    private Timer? stopCompletionTimer;
    /// <summary>
    /// The flags below are ints so they can be used with Interlocked and Volatile.
    /// requestedStopReason stays -1 until the first stop request stores its reason.
    /// </summary>
    private long writtenPcmBytes;
    private int cancellationRequested;
    private int isCompleted;
    private int isDisposed;
    private int isStarted;
    private int requestedStopReason = -1;

    public WindowsAudioCaptureSession(
        IWaveIn capture,
        Action<WindowsAudioCaptureSession> release,
        TimeSpan maximumDuration,
        TimeSpan stopCompletionTimeout)
    {
        this.capture = capture;
        this.release = release;
        this.maximumDuration = maximumDuration;
        this.stopCompletionTimeout = stopCompletionTimeout;
        maximumPcmBytes = CalculateMaximumPcmBytes(maximumDuration, capture.WaveFormat.BlockAlign);
        activityDetector = new VoiceActivityDetector(
            WindowsAudioCaptureService.SampleRate,
            SpeechThreshold,
            maximumDuration);
        writer = new WaveFileWriter(wavStream, capture.WaveFormat);
    }

    public Task<AudioCaptureResult> Completion => completion.Task;

    internal bool IsCancellationRequested => Volatile.Read(ref cancellationRequested) != 0;

    /// <summary>
    /// Handlers and the cancellation registration are attached before recording starts. If the
    /// token is already cancelled, Register runs Cancel at once, but that RequestStop is ignored
    /// because isStarted is still 0, so the check at the end repeats the cancel once a stop can
    /// take effect.
    /// </summary>
    internal void Start(CancellationToken cancellationToken)
    {
        this.cancellationToken = cancellationToken;
        capture.DataAvailable += HandleDataAvailable;
        capture.RecordingStopped += HandleRecordingStopped;
        cancellationRegistration = cancellationToken.Register(
            static state => ((WindowsAudioCaptureSession)state!).Cancel(),
            this);
        capture.StartRecording();
        // Set only after StartRecording returns, so no stop request reaches the capture before it
        // is recording.
        Volatile.Write(ref isStarted, 1);
        ArmMaximumDurationTimer();
        if (cancellationToken.IsCancellationRequested)
        {
            Cancel();
        }
    }

    /// <summary>
    /// Used when Start fails. Taking isCompleted first makes any later Complete, data buffer or
    /// stop request a no-op. Cleanup errors go into the start exception's Data, and the task ends
    /// canceled rather than faulted because the caller already receives the start exception.
    /// </summary>
    internal void AbortStart(Exception startException)
    {
        if (Interlocked.Exchange(ref isCompleted, 1) != 0)
        {
            return;
        }

        DisposeSafely(maximumDurationTimer, startException);
        DisposeSafely(stopCompletionTimer, startException);
        DisposeSafely(cancellationRegistration, startException);
        ExecuteSafely(() => capture.DataAvailable -= HandleDataAvailable, startException);
        ExecuteSafely(() => capture.RecordingStopped -= HandleRecordingStopped, startException);
        ExecuteSafely(() =>
        {
            lock (syncRoot)
            {
                writer.Dispose();
            }
        }, startException);
        DisposeSafely(capture, startException);
        DisposeSafely(wavStream, startException);
        ExecuteSafely(() => release(this), startException);
        completion.TrySetCanceled();
    }

    public void Stop() => RequestStop(AudioCaptureStopReason.Manual);

    /// <summary>
    /// Dispose only requests a manual stop; resources are freed when Complete runs. Once completed,
    /// or after a first Dispose, it does nothing.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref isDisposed, 1) != 0)
        {
            return;
        }

        if (Volatile.Read(ref isCompleted) == 0)
        {
            RequestStop(AudioCaptureStopReason.Manual);
        }
    }

    /// <summary>
    /// Writes at most the remaining budget, rounded down to whole blocks. Example with BlockAlign
    /// 2: 101 bytes left and a 3,200-byte buffer give min 101, trimmed to 100, which fills the
    /// budget and sets MaximumDuration as the reason, replacing any detector result.
    /// </summary>
    private void HandleDataAvailable(object? sender, WaveInEventArgs eventArgs)
    {
        AudioCaptureStopReason? stopReason = null;
        lock (syncRoot)
        {
            if (Volatile.Read(ref isCompleted) != 0 || eventArgs.BytesRecorded <= 0)
            {
                return;
            }

            var remainingBytes = maximumPcmBytes - writtenPcmBytes;
            // Math.Max turns a negative remainder into 0, and the minimum with the int
            // BytesRecorded keeps the cast within range.
            var bytesToWrite = (int)Math.Min(eventArgs.BytesRecorded, Math.Max(remainingBytes, 0));
            bytesToWrite -= bytesToWrite % capture.WaveFormat.BlockAlign;
            if (bytesToWrite > 0)
            {
                writer.Write(eventArgs.Buffer, 0, bytesToWrite);
                writtenPcmBytes += bytesToWrite;
                stopReason = activityDetector.Observe(eventArgs.Buffer.AsSpan(0, bytesToWrite));
            }

            if (writtenPcmBytes >= maximumPcmBytes)
            {
                stopReason = AudioCaptureStopReason.MaximumDuration;
            }
        }

        // RequestStop is called after the lock is released, so StopRecording runs without the
        // session lock held.
        if (stopReason is { } reason)
        {
            RequestStop(reason);
        }
    }

    /// <summary>
    /// A normal stop carries a null exception; a device error arrives here and faults the
    /// Completion task.
    /// </summary>
    private void HandleRecordingStopped(object? sender, StoppedEventArgs eventArgs) =>
        Complete(eventArgs.Exception);

    /// <summary>
    /// The flag is set before the stop request so Complete reports canceled even if another reason
    /// was already stored first.
    /// </summary>
    private void Cancel()
    {
        Interlocked.Exchange(ref cancellationRequested, 1);
        RequestStop(AudioCaptureStopReason.Manual);
    }

    /// <summary>
    /// Ignored before Start has finished or after completion, and only the first reason wins the
    /// compare-exchange against -1. The completion timer is armed before StopRecording so the
    /// session still completes if RecordingStopped never arrives. A throwing StopRecording
    /// completes the session with that exception.
    /// </summary>
    private void RequestStop(AudioCaptureStopReason reason)
    {
        if (Volatile.Read(ref isStarted) == 0)
        {
            return;
        }

        if (Volatile.Read(ref isCompleted) != 0 ||
            Interlocked.CompareExchange(ref requestedStopReason, (int)reason, -1) != -1)
        {
            return;
        }

        ArmStopCompletionTimer();

        try
        {
            capture.StopRecording();
        }
        catch (Exception exception)
        {
            Complete(exception);
        }
    }

    /// <summary>
    /// Disposing the writer finishes the WAV header before the bytes are copied. In the cleanup
    /// below, the first error is kept and later ones are dropped. The outcome is chosen in order:
    /// cancellation beats any exception, which beats a result. A reason still at -1 (the capture
    /// stopped with no request) is reported as Manual.
    /// </summary>
    private void Complete(Exception? exception)
    {
        if (Interlocked.Exchange(ref isCompleted, 1) != 0)
        {
            return;
        }

        var bytes = Array.Empty<byte>();
        var duration = TimeSpan.Zero;
        var hasSpeech = false;
        try
        {
            lock (syncRoot)
            {
                writer.Dispose();
                bytes = wavStream.ToArray();
                duration = activityDetector.Duration;
                hasSpeech = activityDetector.HasSpeech;
            }
        }
        catch (Exception finalizeException)
        {
            exception ??= finalizeException;
        }
        finally
        {
            DisposeSafely(maximumDurationTimer, ref exception);
            DisposeSafely(stopCompletionTimer, ref exception);
            DisposeSafely(cancellationRegistration, ref exception);
            ExecuteSafely(() => capture.DataAvailable -= HandleDataAvailable, ref exception);
            ExecuteSafely(() => capture.RecordingStopped -= HandleRecordingStopped, ref exception);
            DisposeSafely(capture, ref exception);
            DisposeSafely(wavStream, ref exception);
            ExecuteSafely(() => release(this), ref exception);
        }

        if (Volatile.Read(ref cancellationRequested) != 0)
        {
            completion.TrySetCanceled(cancellationToken);
            return;
        }

        if (exception is not null)
        {
            completion.TrySetException(WindowsAudioCaptureService.MapException(exception));
            return;
        }

        var reason = (AudioCaptureStopReason)Volatile.Read(ref requestedStopReason);
        completion.TrySetResult(new AudioCaptureResult(
            bytes,
            duration,
            reason < 0 ? AudioCaptureStopReason.Manual : reason,
            hasSpeech));
    }

    /// <summary>
    /// The timer fires once, since its period is infinite. Checking isCompleted under the lock
    /// stops a session that has already finished from arming it.
    /// </summary>
    private void ArmMaximumDurationTimer()
    {
        lock (syncRoot)
        {
            if (Volatile.Read(ref isCompleted) != 0)
            {
                return;
            }

            maximumDurationTimer = new Timer(
                static state => ((WindowsAudioCaptureSession)state!).RequestStop(
                    AudioCaptureStopReason.MaximumDuration),
                this,
                maximumDuration,
                Timeout.InfiniteTimeSpan);
        }
    }

    private void ArmStopCompletionTimer()
    {
        lock (syncRoot)
        {
            if (Volatile.Read(ref isCompleted) != 0)
            {
                return;
            }

            // Calling Complete(null) reports the bytes written so far with the requested reason,
            // as a normal stop would.
            stopCompletionTimer = new Timer(
                static state => ((WindowsAudioCaptureSession)state!).Complete(null),
                this,
                stopCompletionTimeout,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Example: 2 minutes gives 120 s × 32,000 = 3,840,000, already a multiple of 2. A 10 µs cap
    /// gives ceil(0.32) = 1, trimmed to 0, then raised to one 2-byte block. checked makes huge
    /// durations throw OverflowException.
    /// </summary>
    private static long CalculateMaximumPcmBytes(TimeSpan duration, int blockAlign)
    {
        const long bytesPerSecond =
            WindowsAudioCaptureService.SampleRate *
            WindowsAudioCaptureService.Channels *
            (WindowsAudioCaptureService.BitsPerSample / 8);
        var bytes = checked((long)Math.Ceiling(duration.TotalSeconds * bytesPerSecond));
        return Math.Max(bytes - (bytes % blockAlign), blockAlign);
    }

    private static void DisposeSafely(IDisposable? resource, Exception startException) =>
        ExecuteSafely(() => resource?.Dispose(), startException);

    private static void ExecuteSafely(Action action, Exception startException)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            startException.Data["AudioCaptureCleanupException"] = exception;
        }
    }

    /// <summary>
    /// This overload pair keeps the first error in a ref variable for Complete; the pair above
    /// records errors in the start exception's Data for AbortStart.
    /// </summary>
    private static void DisposeSafely(IDisposable? resource, ref Exception? exception) =>
        ExecuteSafely(() => resource?.Dispose(), ref exception);

    private static void ExecuteSafely(Action action, ref Exception? exception)
    {
        try
        {
            action();
        }
        catch (Exception cleanupException)
        {
            exception ??= cleanupException;
        }
    }
}
