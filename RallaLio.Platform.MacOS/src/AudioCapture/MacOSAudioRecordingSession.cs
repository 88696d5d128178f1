using System.Buffers.Binary;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.AudioCapture;

/// <summary>
/// One recording into an in-memory 16 kHz mono WAV. Packets are placed on one timeline by their end
/// time, so microphone and system audio are mixed; the session completes exactly once, by stop,
/// maximum length, cancellation or failure, and then calls finished.
/// </summary>
internal sealed class MacOSAudioRecordingSession : IAudioCaptureSession
{
    private const int SampleRate = 16_000;
    private const double SpeechThreshold = 0.015;
    private readonly IMacOSAudioNative native;
    private readonly AudioCaptureOptions options;
    private readonly TimeSpan maximumDuration;
    private readonly TimeProvider clock;
    private readonly Action<MacOSAudioRecordingSession> finished;
    private readonly CancellationToken cancellationToken;
    private readonly TaskCompletionSource<AudioCaptureResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object gate = new();
    private readonly int[] sums;
    private IMacOSAudioStream? stream;
    private ITimer? timer;
    private int lastSample;
    private bool hasSpeech;
    private int stopReason = -1;

    internal MacOSAudioRecordingSession(
        IMacOSAudioNative native,
        AudioCaptureOptions options,
        TimeSpan maximumDuration,
        TimeProvider clock,
        Action<MacOSAudioRecordingSession> finished,
        CancellationToken cancellationToken)
    {
        this.native = native;
        this.options = options;
        this.maximumDuration = maximumDuration;
        this.clock = clock;
        this.finished = finished;
        this.cancellationToken = cancellationToken;
        sums = new int[checked((int)Math.Ceiling(maximumDuration.TotalSeconds * SampleRate))];
    }

    internal Task Ready => stream!.Ready;

    public Task<AudioCaptureResult> Completion => completion.Task;

    internal void Begin()
    {
        try
        {
            stream = native.Start(options, Observe, cancellationToken);
        }
        catch (Exception exception)
        {
            // A start that fails still finishes the session, so the service clears it.
            finished(this);
            completion.TrySetException(exception);
            throw;
        }
        timer = clock.CreateTimer(_ => RequestStop(AudioCaptureStopReason.MaximumDuration), null, maximumDuration, Timeout.InfiniteTimeSpan);
        _ = CompleteAsync(stream);
    }

    public void Stop() => RequestStop(AudioCaptureStopReason.Manual);

    public void Dispose() => Stop();

    private void RequestStop(AudioCaptureStopReason reason)
    {
        // The first reason wins and is the one reported.
        if (Interlocked.CompareExchange(ref stopReason, (int)reason, -1) == -1) stream?.Stop();
    }

    private void Observe(MacOSAudioPacket packet)
    {
        bool full;
        lock (gate)
        {
            // Packets may come from several native threads; each is summed in at its own position
            // and samples past the maximum duration are dropped.
            long packetEnd = (long)Math.Round(packet.EndSeconds * SampleRate);
            long packetStart = packetEnd - packet.Samples.Length;
            int start = (int)Math.Clamp(packetStart, 0, sums.Length);
            int end = (int)Math.Clamp(packetEnd, start, sums.Length);
            double energy = 0;
            for (int index = start; index < end; index++)
            {
                short sample = packet.Samples[index - packetStart];
                sums[index] += sample;
                energy += (double)sample * sample;
            }
            if (end > start && Math.Sqrt(energy / (end - start)) / 32768 >= SpeechThreshold) hasSpeech = true;
            lastSample = Math.Max(lastSample, end);
            full = lastSample >= sums.Length;
        }
        if (full) RequestStop(AudioCaptureStopReason.MaximumDuration);
    }

    private async Task CompleteAsync(IMacOSAudioStream current)
    {
        Exception? failure = null;
        try
        {
            await current.Completion.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        timer?.Dispose();
        // The service is freed before Completion is set, so a caller awaiting it can start the
        // next recording at once.
        finished(this);
        if (cancellationToken.IsCancellationRequested) completion.TrySetCanceled(cancellationToken);
        else if (failure is not null)
            completion.TrySetException(failure as AudioCaptureException ?? new AudioCaptureException(
                AudioCaptureFailureReason.CaptureFailed, "Audio capture stopped unexpectedly.", failure));
        else
        {
            byte[] wav;
            lock (gate) wav = CreateWav();
            int reason = Volatile.Read(ref stopReason);
            completion.TrySetResult(new AudioCaptureResult(
                wav,
                TimeSpan.FromSeconds((double)lastSample / SampleRate),
                reason < 0 ? AudioCaptureStopReason.Manual : (AudioCaptureStopReason)reason,
                hasSpeech));
        }
    }

    private byte[] CreateWav()
    {
        // 44-byte header, then the mixed samples clamped to 16 bits.
        var wav = new byte[44 + lastSample * 2];
        SpeechSegmenter.WriteWavHeader(wav, lastSample);
        for (int index = 0; index < lastSample; index++)
            BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + index * 2), (short)Math.Clamp(sums[index], short.MinValue, short.MaxValue));
        return wav;
    }
}
