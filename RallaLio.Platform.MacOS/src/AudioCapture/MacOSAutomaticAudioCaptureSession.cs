/*
 * Captures system audio from a native stream, lays its timestamped packets onto a continuous 16
 * kHz sample timeline, and turns fixed-size frames into speech segments for one asynchronous
 * reader. Native callbacks push packets into a bounded channel through Observe. A background loop
 * started by StartAsync drains that channel every 20 ms, fills gaps with silence and scores each
 * full frame with the detector, and the segmenter writes finished segments into a second bounded
 * channel. Stop is guarded by an interlocked flag and can be reached from cancellation, failure,
 * the reader or disposal. The first recorded failure is passed on when cleanup completes the
 * segment channel.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.AudioCapture;

internal sealed class MacOSAutomaticAudioCaptureSession : IAutomaticAudioCaptureSession
{
    internal const int PacketCapacity = 64;
    internal const int SegmentCapacity = 8;
    private const int SampleRate = 16000;
    private readonly IMacOSAudioNative native;
    private readonly ISpeechProbabilityDetector detector;
    private readonly string? outputDeviceId;
    private readonly TimeProvider clock;
    private readonly SpeechSegmenter segmenter;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Native callbacks may write while only the processing loop reads. With 64 packets queued,
    /// TryWrite returns false instead of waiting, and Observe treats that as a failure rather than
    /// blocking the native thread.
    /// </summary>
    private readonly Channel<MacOSAudioPacket> packets = Channel.CreateBounded<MacOSAudioPacket>(new BoundedChannelOptions(PacketCapacity)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations = false
    });
    /// <summary>
    /// A full channel means the reader is 8 segments behind, which the segmenter callback below
    /// treats as a failure.
    /// </summary>
    private readonly Channel<AudioSpeechSegment> segments = Channel.CreateBounded<AudioSpeechSegment>(new BoundedChannelOptions(SegmentCapacity)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations = false
    });
    private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly short[] frame = new short[SpeechSegmenter.FrameSamples];
    private IMacOSAudioStream? stream;
    private CancellationTokenRegistration registration;
    private Exception? failure;
    /// <summary>
    /// Position on the sample timeline, counting both real samples and silence fed into frames;
    /// packet end times are compared against it to skip overlap and fill gaps.
    /// </summary>
    private long consumedSamples;
    private int frameCount;
    /// <summary>
    /// Used as interlocked 0/1 flags, as is reading.
    /// </summary>
    private int stopping;
    private int reading;
    /// <summary>
    /// Once this is true, the processing loop's finally block runs cleanup, so the StartAsync
    /// failure path must not run it a second time.
    /// </summary>
    private bool ownsProcessing;
    internal MacOSAutomaticAudioCaptureSession(
        IMacOSAudioNative native,
        ISpeechProbabilityDetector detector,
        string? outputDeviceId,
        TimeProvider clock)
    {
        this.native = native;
        this.detector = detector;
        this.outputDeviceId = outputDeviceId;
        this.clock = clock;
        segmenter = new SpeechSegmenter(segment =>
        {
            // Segments produced after stopping are dropped silently. A rejected write while
            // running means the reader has fallen behind.
            if (IsStopping || segments.Writer.TryWrite(segment)) return;
            Fail(new AudioCaptureException(AudioCaptureFailureReason.CaptureFailed, "Audio processing could not keep up. Restart automatic listening.", null));
        });
    }
    internal bool IsStopping => Volatile.Read(ref stopping) != 0;
    internal Task Completion => completed.Task;
    internal async Task StartAsync(CancellationToken cancellationToken)
    {
        // Registering before the try block lets cancellation that arrives during startup still
        // reach Stop; the registration ends once startup has succeeded.
        registration = cancellationToken.Register(Stop);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            stop.Token.ThrowIfCancellationRequested();
            // The native start receives stop.Token, so a Stop during startup can abort it before
            // Ready completes.
            stream = native.Start(new AudioCaptureOptions(AudioCaptureSource.SystemAudio, SystemAudioDeviceId: outputDeviceId), Observe, stop.Token);
            await stream.Ready.WaitAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            stop.Token.ThrowIfCancellationRequested();
            // From here on, the caller's token no longer stops the session; only Stop, the
            // reader's token or disposal do.
            registration.Unregister();
            // This timestamp anchors captureDuration, and packet end times are checked against the
            // wall time elapsed since it.
            long started = clock.GetTimestamp();
            ownsProcessing = true;
            _ = Task.Run(() => ProcessAsync(started), CancellationToken.None);
        }
        catch
        {
            Stop();
            if (!ownsProcessing) _ = CleanupAsync();
            throw;
        }
    }
    private void Observe(MacOSAudioPacket packet)
    {
        if (IsStopping) return;
        // Rejects packets from another source, packets holding more than one second (16000
        // samples), and end times that are NaN, infinite or negative.
        if (packet.Source != AudioCaptureSource.SystemAudio || packet.Samples.Length > SampleRate || !double.IsFinite(packet.EndSeconds) || packet.EndSeconds < 0)
        {
            Fail(MacOSAudioNative.Failure(MacOSAudioResult.SystemFailed));
            return;
        }
        if (!packets.Writer.TryWrite(packet)) Fail(MacOSAudioNative.Failure(MacOSAudioResult.SystemFailed));
    }
    private async Task ProcessAsync(long started)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20), clock);
            while (!IsStopping)
            {
                // A stream that ends while the session is not stopping is a failure. Awaiting it
                // first lets the stream's own exception propagate instead.
                if (stream!.Completion.IsCompleted)
                {
                    await stream.Completion.ConfigureAwait(false);
                    if (IsStopping) break;
                    throw MacOSAudioNative.Failure(MacOSAudioResult.SystemFailed);
                }
                double captureDuration = clock.GetElapsedTime(started).TotalSeconds;
                // At most 64 packets are handled per tick, which matches the channel capacity.
                for (int batch = 0; batch < PacketCapacity && packets.Reader.TryRead(out var packet) && !IsStopping; batch++)
                {
                    if (packet.EndSeconds > captureDuration + 2) throw MacOSAudioNative.Failure(MacOSAudioResult.SystemFailed);
                    // For example, EndSeconds 1.5 with 800 samples gives end 24000 and start
                    // 23200; start is clamped at 0.
                    long end = (long)Math.Round(packet.EndSeconds * SampleRate);
                    long start = Math.Max(0, end - packet.Samples.Length);
                    FeedSilenceUntil(start);
                    // This skips samples already consumed. If consumedSamples is 23500, offset is
                    // 300 and only the last 500 samples are fed. A later start was already padded
                    // by FeedSilenceUntil, so offset is 0.
                    int offset = (int)Math.Clamp(consumedSamples - start, 0, packet.Samples.Length);
                    foreach (short sample in packet.Samples.AsSpan(offset))
                    {
                        if (IsStopping) break;
                        Feed(sample);
                    }
                }
                // This keeps the timeline 0.25 s behind wall time when no packets arrive, so that
                // silence can close segments. At 10 s elapsed it fills up to sample 156000.
                FeedSilenceUntil((long)(Math.Max(0, captureDuration - 0.25) * SampleRate));
                // Stopping cancels this wait, and the resulting OperationCanceledException is
                // swallowed below.
                await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (IsStopping)
        {
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        finally
        {
            await CleanupAsync().ConfigureAwait(false);
        }
    }
    private void FeedSilenceUntil(long target)
    {
        // A gap of more than 3 s (48000 samples) fails the session instead of being filled with
        // silence.
        if (target - consumedSamples > SampleRate * 3L)
            throw new AudioCaptureException(AudioCaptureFailureReason.CaptureFailed, "Audio capture was interrupted. Restart automatic listening.", null);
        while (consumedSamples < target && !IsStopping) Feed(0);
    }
    /// <summary>
    /// Buffers samples into frame. Each time FrameSamples have arrived, the detector scores the
    /// frame and the segmenter observes it. The same buffer is passed every time and is then
    /// overwritten by the next samples.
    /// </summary>
    private void Feed(short sample)
    {
        frame[frameCount++] = sample;
        consumedSamples++;
        if (frameCount != frame.Length) return;
        frameCount = 0;
        segmenter.Observe(frame, detector.Predict(frame));
    }
    /// <summary>
    /// Runs from the loop's finally block, or from StartAsync when processing never started. It
    /// stops, disposes the stream and the detector, drains queued packets, completes the segments,
    /// signals Completion and disposes the token source. Disposal errors are recorded only when no
    /// earlier failure exists.
    /// </summary>
    private async Task CleanupAsync()
    {
        Stop();
        try
        {
            if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception caught)
        {
            Interlocked.CompareExchange(ref failure, caught, null);
        }
        finally
        {
            registration.Unregister();
            try
            {
                detector.Dispose();
            }
            catch (Exception caught)
            {
                Interlocked.CompareExchange(ref failure, caught, null);
            }
            while (packets.Reader.TryRead(out _))
            {
            }
            // A null failure completes the reader normally; otherwise the reader's enumeration
            // ends with that exception.
            segments.Writer.TryComplete(failure);
            completed.TrySetResult();
            stop.Dispose();
        }
    }
    private void Fail(Exception exception)
    {
        Interlocked.CompareExchange(ref failure, exception, null);
        Stop();
    }
    public void Stop()
    {
        // Only the first caller proceeds; later calls return at once.
        if (Interlocked.Exchange(ref stopping, 1) != 0) return;
        packets.Writer.TryComplete();
        // The processing loop may see the flag and finish cleanup, disposing the token source,
        // before Cancel runs here; there is nothing left to cancel then.
        try { stop.Cancel(); }
        catch (ObjectDisposedException) { }
        stream?.Stop();
    }
    public async IAsyncEnumerable<AudioSpeechSegment> ReadSegmentsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A second enumeration throws, even after the first one has finished.
        if (Interlocked.Exchange(ref reading, 1) != 0)
            throw new InvalidOperationException("Automatic audio has only one segment reader.");
        var registration = cancellationToken.Register(Stop);
        try
        {
            await foreach (var segment in segments.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Once stopping, any segments still buffered are discarded and a recorded failure
                // is rethrown.
                if (IsStopping)
                {
                    if (failure is not null) throw failure;
                    yield break;
                }
                yield return segment;
            }
        }
        finally
        {
            Stop();
            registration.Dispose();
        }
    }
    public void Dispose() => Stop();
    public async ValueTask DisposeAsync()
    {
        Stop();
        // Waits until cleanup has signalled Completion.
        await Completion.ConfigureAwait(false);
    }
}
