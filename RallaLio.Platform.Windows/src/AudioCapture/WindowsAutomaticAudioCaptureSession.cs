using System.Runtime.CompilerServices;
using System.Threading.Channels;
using NAudio.Wave;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.AudioCapture;

/// <summary>
/// Turns loopback buffers into a continuous 16 kHz stream and scores each 512-sample frame for
/// speech. Loopback delivers nothing while nothing plays, so silence is padded up to shortly
/// behind the wall clock. Every failure path ends in Stop, and cleanup runs exactly once.
/// </summary>
internal sealed class WindowsAutomaticAudioCaptureSession : IAutomaticAudioCaptureSession
{
    internal const int PacketCapacity = 64;
    internal const int SegmentCapacity = 8;
    private const int SampleRate = 16000;
    private static readonly TimeSpan PaddingDelay = TimeSpan.FromMilliseconds(250);
    private readonly IWaveIn capture;
    private readonly ISpeechProbabilityDetector detector;
    private readonly TimeProvider clock;
    private readonly SpeechSegmenter segmenter;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Only the processing loop reads; a full queue fails the session instead of blocking the
    /// capture thread.
    /// </summary>
    private readonly Channel<(short[] Samples, TimeSpan ReceivedAt)> packets =
        Channel.CreateBounded<(short[] Samples, TimeSpan ReceivedAt)>(new BoundedChannelOptions(PacketCapacity) { SingleReader = true });
    private readonly Channel<AudioSpeechSegment> segments =
        Channel.CreateBounded<AudioSpeechSegment>(new BoundedChannelOptions(SegmentCapacity) { SingleReader = true, SingleWriter = true });
    private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly short[] frame = new short[SpeechSegmenter.FrameSamples];
    private CancellationTokenRegistration registration;
    private Exception? failure;
    private long started;
    private long consumedSamples;
    private int frameCount;
    private int stopping;
    private int reading;
    private int cleanedUp;

    internal WindowsAutomaticAudioCaptureSession(IWaveIn capture, ISpeechProbabilityDetector detector, TimeProvider clock)
    {
        this.capture = capture;
        this.detector = detector;
        this.clock = clock;
        // A full segment queue means the reader has fallen 8 segments behind, which fails the
        // session rather than waiting.
        segmenter = new SpeechSegmenter(segment =>
        {
            if (IsStopping || segments.Writer.TryWrite(segment)) return;
            Fail(new AudioCaptureException(AudioCaptureFailureReason.CaptureFailed, "Audio processing could not keep up. Restart automatic listening."));
        });
    }

    internal bool IsStopping => Volatile.Read(ref stopping) != 0;

    internal Task Completion => completed.Task;

    internal void Start(CancellationToken cancellationToken)
    {
        // Registered first, so cancellation during startup still reaches Stop; the registration
        // ends once recording has started.
        registration = cancellationToken.Register(Stop);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            capture.WaveFormat = new WaveFormat(SampleRate, WindowsAudioCaptureService.BitsPerSample, WindowsAudioCaptureService.Channels);
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;
            started = clock.GetTimestamp();
            capture.StartRecording();
            registration.Unregister();
            _ = Task.Run(ProcessAsync, CancellationToken.None);
        }
        catch (Exception exception)
        {
            Stop();
            Cleanup();
            if (exception is OperationCanceledException)
                throw;
            throw WindowsAudioCaptureService.MapException(exception);
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs eventArgs)
    {
        if (IsStopping) return;
        var samples = new short[Math.Clamp(eventArgs.BytesRecorded, 0, eventArgs.Buffer.Length) / 2];
        Buffer.BlockCopy(eventArgs.Buffer, 0, samples, 0, samples.Length * 2);
        if (!packets.Writer.TryWrite((samples, clock.GetElapsedTime(started))))
            Fail(new AudioCaptureException(AudioCaptureFailureReason.CaptureFailed, "Audio processing could not keep up. Restart automatic listening."));
    }

    /// <summary>A capture that stops before Stop was asked for has failed, with or without an error.</summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs eventArgs)
    {
        if (IsStopping) return;
        Fail(WindowsAudioCaptureService.MapException(eventArgs.Exception ?? new IOException("System audio capture stopped.")));
    }

    private async Task ProcessAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20), clock);
            while (!IsStopping)
            {
                while (!IsStopping && packets.Reader.TryRead(out var packet))
                {
                    // A buffer arrives once captured, so it started its own length before arrival.
                    // Within 20 ms (or half a buffer) of the stream position it is appended as is,
                    // so arrival jitter adds no gaps; a later one is placed after silence.
                    var ideal = Math.Max(0, ToSamples(packet.ReceivedAt) - packet.Samples.Length);
                    if (ideal - consumedSamples > Math.Max(320, packet.Samples.Length / 2))
                        FeedSilenceUntil(ideal);
                    foreach (var sample in packet.Samples)
                        Feed(sample);
                }

                FeedSilenceUntil(ToSamples(clock.GetElapsedTime(started) - PaddingDelay));
                await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (IsStopping)
        {
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
        finally
        {
            Cleanup();
        }
    }

    private void FeedSilenceUntil(long target)
    {
        while (consumedSamples < target && !IsStopping) Feed(0);
    }

    private void Feed(short sample)
    {
        frame[frameCount++] = sample;
        consumedSamples++;
        if (frameCount != frame.Length) return;
        frameCount = 0;
        segmenter.Observe(frame, detector.Predict(frame));
    }

    private static long ToSamples(TimeSpan time) => (long)Math.Max(0, time.TotalSeconds * SampleRate);

    private void Cleanup()
    {
        if (Interlocked.Exchange(ref cleanedUp, 1) != 0) return;
        Stop();
        capture.DataAvailable -= OnDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        try
        {
            capture.Dispose();
        }
        catch (Exception exception)
        {
            Interlocked.CompareExchange(ref failure, exception, null);
        }
        finally
        {
            registration.Dispose();
            detector.Dispose();
            while (packets.Reader.TryRead(out _))
            {
            }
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
        // Only the first call does any work, so Stop is safe from any thread.
        if (Interlocked.Exchange(ref stopping, 1) != 0) return;
        packets.Writer.TryComplete();
        // The processing loop may see the flag and finish cleanup, disposing the token source,
        // before Cancel runs here; there is nothing left to cancel then.
        try { stop.Cancel(); }
        catch (ObjectDisposedException) { }
        try
        {
            capture.StopRecording();
        }
        catch (Exception exception)
        {
            Interlocked.CompareExchange(ref failure, exception, null);
        }
    }

    public async IAsyncEnumerable<AudioSpeechSegment> ReadSegmentsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref reading, 1) != 0)
            throw new InvalidOperationException("Automatic audio has only one segment reader.");
        var readerRegistration = cancellationToken.Register(Stop);
        try
        {
            await foreach (var segment in segments.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Once stopping, buffered segments are dropped and a recorded failure surfaces.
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
            // Abandoning enumeration stops the whole session.
            Stop();
            readerRegistration.Dispose();
        }
    }

    public void Dispose() => Stop();

    public async ValueTask DisposeAsync()
    {
        Stop();
        await Completion.ConfigureAwait(false);
    }
}
