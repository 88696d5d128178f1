/*
 * Tests of the macOS audio capture services over two native layers: StandInAudioNative, which
 * plays the WAV files named in its environment variables, and PacketNative, which hands over fixed
 * packets or a failure. They cover manual recording, the stop at maximum duration, cancellation,
 * mixing two sources, failures, level monitoring, automatic speech segmentation and the detector's
 * model check. The spoken file is made once on first use and shared, and Dispose clears both
 * variables after each test. Several tests start a second recording at the end to show that the
 * first one released the service.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.MacOS.AudioCapture;
using RallaLio.Platform.StandIn;

namespace RallaLio.Tests.MacOS;

/// <summary>
/// The macOS audio services on the stand-in audio devices. The stand-in reads its WAV files from
/// process environment variables, so every test that sets them lives in this one class.
/// </summary>
public sealed class MacOSAudioTests : IDisposable
{
    /// <summary>
    /// Lazy makes the spoken file once for the whole class, and only when a test first reads Value.
    /// </summary>
    private static readonly Lazy<string> Speech = new(() => MakeSpeech("Hello, this is a short test of the automatic listening."));

    public void Dispose()
    {
        // xUnit creates and disposes an instance for each test, so every test starts with both
        // variables cleared.
        Environment.SetEnvironmentVariable(StandInAudioNative.MicrophoneVariable, null);
        Environment.SetEnvironmentVariable(StandInAudioNative.SystemAudioVariable, null);
    }

    [Fact]
    public async Task Recording_the_microphone_gives_a_clip_of_what_was_heard()
    {
        Environment.SetEnvironmentVariable(StandInAudioNative.MicrophoneVariable, Speech.Value);
        using var service = new MacOSAudioCaptureService(new StandInAudioNative());

        var session = await service.StartAsync(new AudioCaptureOptions(AudioCaptureSource.Microphone), CancellationToken.None);
        // The clip records for 1.5 s, and the duration check below allows 1.2 to 3 s.
        await Task.Delay(1500);
        session.Stop();
        var result = await session.Completion.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(AudioCaptureStopReason.Manual, result.StopReason);
        Assert.True(result.HasSpeech);
        Assert.InRange(result.Duration.TotalSeconds, 1.2, 3);
        Assert.Equal("RIFF"u8.ToArray(), result.WavBytes[..4]);
        // Both arrays skip the 44-byte header, and the next 16,000 bytes are the first 8,000
        // samples, half a second at 16 kHz.
        var expected = File.ReadAllBytes(Speech.Value);
        // The clip holds the file's own samples, from its first one on.
        Assert.Equal(expected.AsSpan(44, 16000).ToArray(), result.WavBytes.AsSpan(44, 16000).ToArray());
        // The finished session no longer blocks a new one.
        service.Start(new AudioCaptureOptions(), CancellationToken.None).Dispose();
    }

    [Fact]
    public async Task A_recording_stops_itself_at_the_maximum_duration()
    {
        // With a 500 ms limit and default options, the recording must end by itself with no call
        // to Stop.
        using var service = new MacOSAudioCaptureService(new StandInAudioNative(), maximumDuration: TimeSpan.FromMilliseconds(500));

        var session = service.Start(new AudioCaptureOptions(), CancellationToken.None);
        var result = await session.Completion.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(AudioCaptureStopReason.MaximumDuration, result.StopReason);
        // No microphone file is set, so no speech is heard and the duration stays within the
        // limit.
        Assert.False(result.HasSpeech);
        Assert.InRange(result.Duration.TotalSeconds, 0, 0.5);
    }

    [Fact]
    public async Task A_cancelled_recording_is_cancelled_and_frees_the_service()
    {
        using var service = new MacOSAudioCaptureService(new StandInAudioNative());
        using var cancellation = new CancellationTokenSource();

        var session = service.Start(new AudioCaptureOptions(), cancellation.Token);
        await Task.Delay(200);
        cancellation.Cancel();

        // Cancelling the token passed to Start ends the recording as cancelled through Completion,
        // and a new Start must then succeed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => session.Completion.WaitAsync(TimeSpan.FromSeconds(5)));
        service.Start(new AudioCaptureOptions(), CancellationToken.None).Dispose();
    }

    [Fact]
    public async Task Microphone_and_system_audio_are_mixed_on_one_timeline()
    {
        // One packet of 1,600 samples at 1000 and another of 800 samples at 500, each with its own
        // source value.
        var native = new PacketNative(null,
            new MacOSAudioPacket(Enumerable.Repeat((short)1000, 1600).ToArray(), 0, 0.1),
            new MacOSAudioPacket(Enumerable.Repeat((short)500, 800).ToArray(), 1, 0.1));
        using var service = new MacOSAudioCaptureService(native);

        var session = service.Start(new AudioCaptureOptions(AudioCaptureSource.MicrophoneAndSystemAudio), CancellationToken.None);
        await Task.Delay(300);
        session.Stop();
        var wav = (await session.Completion).WavBytes;

        // The first sample holds only the microphone's 1000 and the last holds 1000 + 500, while
        // the output stays at 1,600 samples, so the shorter packet is summed into the end of the
        // longer one instead of being appended.
        Assert.Equal(1000, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44)));
        Assert.Equal(1500, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + 1599 * 2)));
        Assert.Equal(44 + 1600 * 2, wav.Length);
    }

    [Fact]
    public async Task A_failing_stream_faults_the_recording_and_frees_the_service()
    {
        // PacketNative fails its stream with this exception after becoming ready; Completion must
        // fault with the AudioCaptureException reason checked below.
        var native = new PacketNative(MacOSAudioNative.Failure(1));
        using var service = new MacOSAudioCaptureService(native);

        var session = service.Start(new AudioCaptureOptions(), CancellationToken.None);
        var error = await Assert.ThrowsAsync<AudioCaptureException>(() => session.Completion);

        Assert.Equal(AudioCaptureFailureReason.PermissionDenied, error.Reason);
        service.Start(new AudioCaptureOptions(), CancellationToken.None).Dispose();
    }

    [Fact]
    public async Task Level_monitoring_reports_the_microphone_level()
    {
        Environment.SetEnvironmentVariable(StandInAudioNative.MicrophoneVariable, Speech.Value);
        using var service = new MacOSAudioCaptureService(new StandInAudioNative());
        var loud = new TaskCompletionSource<double>();

        using var monitor = service.StartLevelMonitoring(StandInAudioNative.MicrophoneId, CancellationToken.None);
        // The handler is attached after monitoring starts, so only later reports count; the spoken
        // file keeps producing them.
        monitor.LevelChanged += (_, e) => { if (e.Level > 0.5) loud.TrySetResult(e.Level); };

        Assert.InRange(await loud.Task.WaitAsync(TimeSpan.FromSeconds(5)), 0.5, 1);
    }

    [Fact]
    public async Task Level_monitoring_reports_a_stream_failure()
    {
        var native = new PacketNative(MacOSAudioNative.Failure(2));
        using var service = new MacOSAudioCaptureService(native);
        var failed = new TaskCompletionSource<AudioCaptureException>();

        using var monitor = service.StartOutputLevelMonitoring(MacOSAudioNative.SystemAudioId, CancellationToken.None);
        // For output monitoring a stream failure arrives through the Failed event, not as a thrown
        // exception.
        monitor.Failed += (_, e) => failed.TrySetResult(e.Exception);

        Assert.Equal(AudioCaptureFailureReason.NoInputDevice, (await failed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Reason);
    }

    [Fact]
    public async Task Automatic_capture_cuts_speech_segments_from_system_audio()
    {
        Environment.SetEnvironmentVariable(StandInAudioNative.SystemAudioVariable, Speech.Value);
        // The detector comes from a factory that the service calls itself.
        using var service = new MacOSAutomaticAudioCaptureService(new StandInAudioNative(), () => new SileroSpeechProbabilityDetector());
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var startup = new CancellationTokenSource();

        await using var session = await service.StartAsync(null, startup.Token);
        // The start's own token ends after the start; the running session goes on.
        startup.Cancel();
        AudioSpeechSegment? segment = null;
        await foreach (var item in session.ReadSegmentsAsync(timeout.Token))
        {
            segment = item;
            break;
        }

        // The file holds 3.2 s of speech; the segment keeps it with its pre-roll and tail.
        Assert.NotNull(segment);
        Assert.False(segment.ContinuesUtterance);
        Assert.InRange(segment.Duration.TotalSeconds, 2, 4);
        // The byte length must match the reported duration exactly: 16,000 samples per second at
        // two bytes each, after the 44-byte header.
        Assert.Equal(44 + (int)(segment.Duration.TotalSeconds * 16000) * 2, segment.WavBytes.Length);
    }

    [Fact]
    public async Task Automatic_capture_fails_on_a_packet_from_another_source()
    {
        // The detector always gives zero, so no speech can form; reading segments must still fail
        // with DeviceUnavailable once this packet arrives.
        var native = new PacketNative(null, new MacOSAudioPacket(new short[512], 0, 0.032));
        using var service = new MacOSAutomaticAudioCaptureService(native, () => new ConstantDetector());

        var session = await service.StartAsync(null, CancellationToken.None);
        var error = await Assert.ThrowsAsync<AudioCaptureException>(async () =>
        {
            await foreach (var _ in session.ReadSegmentsAsync(CancellationToken.None)) { }
        });

        Assert.Equal(AudioCaptureFailureReason.DeviceUnavailable, error.Reason);
    }

    [Fact]
    public void The_segmenter_keeps_pre_roll_and_tail_and_drops_too_short_speech()
    {
        var segments = new List<AudioSpeechSegment>();
        var segmenter = new SpeechSegmenter(segments.Add);
        // Each frame is 32 ms, as 7 frames making 224 ms shows, which is 512 samples at 16 kHz.
        var frame = new short[SpeechSegmenter.FrameSamples];

        void Feed(int frames, float probability) { for (var i = 0; i < frames; i++) segmenter.Observe(frame, probability); }
        // Twenty quiet frames, 640 ms, are more than the 300 ms that the pre-roll needs.
        Feed(20, 0.1f);
        Feed(7, 0.9f); // 224 ms: below the 250 ms minimum
        // Forty-seven quiet frames end the short burst, and that burst must not produce a segment.
        Feed(47, 0.1f);
        // Ten frames at 0.9 and thirty at 0.4 give 40 speech frames, 1,280 ms.
        Feed(10, 0.9f);
        Feed(30, 0.4f); // above the 0.35 stay threshold: still speech
        // The closing quiet frames end the utterance, and only 160 ms of them, 2,560 samples, are
        // kept as tail.
        Feed(47, 0.1f);

        var segment = Assert.Single(segments);
        // 300 ms pre-roll + 40 speech frames + 160 ms tail.
        Assert.Equal(4800 + 40 * 512 + 2560, (segment.WavBytes.Length - 44) / 2);
    }

    [Fact]
    public void The_detector_refuses_a_model_other_than_the_pinned_one()
    {
        // Three arbitrary bytes cannot match the pinned model, so VerifyModel throws.
        Assert.Throws<InvalidOperationException>(() => SileroSpeechProbabilityDetector.VerifyModel([1, 2, 3]));
    }

    /// <summary>A spoken text as 16 kHz mono 16-bit PCM, made with espeak-ng and sox.</summary>
    internal static string MakeSpeech(string text)
    {
        // Each call writes into a new temporary directory.
        var directory = Directory.CreateTempSubdirectory("rallalio-macos-").FullName;
        var raw = Path.Combine(directory, "raw.wav");
        var speech = Path.Combine(directory, "speech.wav");
        Run("espeak-ng", "-w", raw, text);
        // sox converts the raw output to 16 kHz, one channel and 16 bits, which the header-size
        // and sample comparisons in these tests rely on.
        Run("sox", raw, "-r", "16000", "-c", "1", "-b", "16", speech);
        return speech;
    }

    private static void Run(string tool, params string[] arguments)
    {
        using var process = Process.Start(tool, arguments);
        process.WaitForExit();
        // A tool that is missing makes Process.Start throw, and a tool that runs but fails fails
        // the test here.
        Assert.Equal(0, process.ExitCode);
    }

    private sealed class ConstantDetector : ISpeechProbabilityDetector
    {
        /// <summary>
        /// The probability is always zero, so no speech is ever detected.
        /// </summary>
        public float Predict(ReadOnlySpan<short> samples) => 0;
        public void Reset() { }
        public void Dispose() { }
    }

    /// <summary>
    /// A native that becomes ready, then hands over the given packets (and the failure, if any)
    /// from another thread, and ends when stopped.
    /// </summary>
    private sealed class PacketNative(Exception? failure, params MacOSAudioPacket[] packets) : IMacOSAudioNative, IMacOSAudioStream
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline on the
        /// thread that calls Stop or sets the failure.
        /// </summary>
        private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Ready => Task.CompletedTask;
        public Task Completion => completed.Task;
        public IReadOnlyList<AudioInputDevice> GetInputs() => [];

        public IMacOSAudioStream Start(AudioCaptureOptions options, Action<MacOSAudioPacket> packet, CancellationToken cancellationToken)
        {
            // The packets arrive 50 ms later on a pool thread, after Start has returned the
            // stream.
            _ = Task.Run(async () =>
            {
                await Task.Delay(50);
                foreach (var item in packets) packet(item);
                // The failure is set only after every packet, and TrySetException has no effect if
                // Stop already completed the task.
                if (failure is not null) completed.TrySetException(failure);
            });
            return this;
        }

        /// <summary>
        /// Stop and DisposeAsync both complete normally, and TrySetResult ignores any call after
        /// the first.
        /// </summary>
        public void Stop() => completed.TrySetResult();
        public ValueTask DisposeAsync() { Stop(); return ValueTask.CompletedTask; }
    }
}
