using System.Runtime.InteropServices;
using NAudio.Wave;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.AudioCapture;

namespace RallaLio.Tests.Windows;

public sealed class WindowsAudioCaptureTests
{
    /// <summary>An IWaveIn the test drives: data is raised by hand, and stopping reports at once.</summary>
    internal sealed class FakeWaveIn : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = new(44_100, 16, 2);
        public bool Started { get; private set; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;
        public void StartRecording() => Started = true;
        public void StopRecording() => RecordingStopped?.Invoke(this, new StoppedEventArgs());
        public void Raise(byte[] pcm) => DataAvailable?.Invoke(this, new WaveInEventArgs(pcm, pcm.Length));
        public void Dispose() { }
    }

    internal static byte[] Tone(int samples, short amplitude)
    {
        var pcm = new byte[samples * 2];
        for (var index = 0; index < samples; index++)
            BitConverter.TryWriteBytes(pcm.AsSpan(index * 2), (short)(index % 2 == 0 ? amplitude : -amplitude));
        return pcm;
    }

    [Fact]
    public async Task Microphone_recording_stopped_by_the_user_yields_a_16k_wav_with_speech()
    {
        var capture = new FakeWaveIn();
        var service = new WindowsAudioCaptureService(() => capture, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(2));

        using var session = service.StartMicrophone(null, CancellationToken.None);
        capture.Raise(Tone(8_000, 3_000));
        session.Stop();
        var result = await session.Completion.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(capture.Started);
        Assert.Equal(new WaveFormat(16_000, 16, 1), capture.WaveFormat);
        Assert.Equal(AudioCaptureStopReason.Manual, result.StopReason);
        Assert.Equal(TimeSpan.FromMilliseconds(500), result.Duration);
        Assert.True(result.HasSpeech);
        var data = result.WavBytes.AsSpan().IndexOf("data"u8);
        Assert.Equal(16_000, BitConverter.ToInt32(result.WavBytes, data + 4));
        // The slot is released, so a second recording can start.
        using var next = service.StartMicrophone(null, CancellationToken.None);
    }

    [Fact]
    public async Task Microphone_and_system_audio_are_mixed_into_one_clip()
    {
        var captures = new List<FakeWaveIn>();
        var service = new WindowsAudioCaptureService(() => { var capture = new FakeWaveIn(); captures.Add(capture); return capture; },
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(2));

        using var session = service.Start(new AudioCaptureOptions(AudioCaptureSource.MicrophoneAndSystemAudio, null, null), CancellationToken.None);
        Assert.Equal(2, captures.Count);
        Assert.All(captures, capture => Assert.True(capture.Started));
        // Two seconds each, so the clip length is set by the audio, not by how soon Stop comes.
        captures[0].Raise(Tone(32_000, 3_000));
        captures[1].Raise(Tone(32_000, 3_000));
        session.Stop();
        var result = await session.Completion.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(AudioCaptureStopReason.Manual, result.StopReason);
        Assert.Equal(TimeSpan.FromSeconds(2), result.Duration);
        var data = result.WavBytes.AsSpan().IndexOf("data"u8);
        Assert.Equal(6_000, BitConverter.ToInt16(result.WavBytes, data + 8));
    }

    [Fact]
    public async Task Recording_stops_itself_at_the_maximum_and_quiet_audio_is_not_speech()
    {
        var capture = new FakeWaveIn();
        var service = new WindowsAudioCaptureService(() => capture, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));

        using var session = service.StartMicrophone(null, CancellationToken.None);
        capture.Raise(Tone(20_000, 100));
        var result = await session.Completion.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(AudioCaptureStopReason.MaximumDuration, result.StopReason);
        Assert.Equal(TimeSpan.FromSeconds(1), result.Duration);
        Assert.False(result.HasSpeech);
    }

    [Fact]
    public void A_second_recording_while_one_runs_is_refused()
    {
        var service = new WindowsAudioCaptureService(() => new FakeWaveIn(), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(2));
        using var session = service.StartMicrophone(null, CancellationToken.None);

        Assert.Throws<InvalidOperationException>(() => service.StartMicrophone(null, CancellationToken.None));
    }

    [Fact]
    public void Endpoint_errors_map_to_failure_reasons()
    {
        Assert.Equal(AudioCaptureFailureReason.PermissionDenied,
            WindowsAudioCaptureService.MapException(new COMException("denied", unchecked((int)0x80070005))).Reason);
        Assert.Equal(AudioCaptureFailureReason.NoInputDevice,
            WindowsAudioCaptureService.MapException(new COMException("missing", unchecked((int)0x80070490))).Reason);
        Assert.Equal(AudioCaptureFailureReason.DeviceUnavailable,
            WindowsAudioCaptureService.MapException(new NotSupportedException()).Reason);
    }

    [Fact]
    public void Timeline_mixes_sources_by_arrival_and_scales_only_on_overflow()
    {
        var timeline = new PcmAudioTimeline(2, TimeSpan.FromSeconds(1));
        var loud = new byte[3_200];
        for (var index = 0; index < loud.Length; index += 2)
            BitConverter.TryWriteBytes(loud.AsSpan(index), (short)30_000);

        // Both 100 ms buffers arrive at 100 ms, so both start at frame 0 and sum past 16 bits.
        timeline.Add(0, loud, TimeSpan.FromMilliseconds(100));
        timeline.Add(1, loud, TimeSpan.FromMilliseconds(100));
        var output = timeline.Finish(TimeSpan.FromMilliseconds(200));

        Assert.Equal(3_200 * 2, output.Length);
        Assert.Equal(short.MaxValue, BitConverter.ToInt16(output, 0));
        Assert.Equal(0, BitConverter.ToInt16(output, 3_200));
    }

    [Fact]
    public void Packaged_silero_model_loads_and_scores_silence_low()
    {
        using var detector = new SileroSpeechProbabilityDetector();

        Assert.InRange(detector.Predict(new short[512]), 0f, 0.5f);
        Assert.Throws<InvalidOperationException>(() => SileroSpeechProbabilityDetector.VerifyModel([1, 2, 3]));
    }

    private sealed class EnergyDetector : ISpeechProbabilityDetector
    {
        public bool Disposed { get; private set; }
        public float Predict(ReadOnlySpan<short> samples) => samples.ContainsAnyExcept((short)0) ? 0.9f : 0f;
        public void Reset() { }
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task Automatic_listening_cuts_system_audio_into_speech_segments()
    {
        var capture = new FakeWaveIn();
        var detector = new EnergyDetector();
        var service = new WindowsAutomaticAudioCaptureService(new DelegateWindowsAudioEndpointProvider(() => capture), () => detector);
        using var startup = new CancellationTokenSource();

        await using var session = await service.StartAsync(null, startup.Token);
        // The start's own token ends after the start; the running session goes on.
        startup.Cancel();
        // One second of speech, then two of silence, arriving together: they are laid end to end.
        capture.Raise(Tone(16_000, 3_000));
        capture.Raise(new byte[64_000]);
        await using var segments = session.ReadSegmentsAsync(CancellationToken.None).GetAsyncEnumerator();
        Assert.True(await segments.MoveNextAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.True(capture.Started);
        Assert.False(segments.Current.ContinuesUtterance);
        // 1 s of speech (rounded up to whole 512-sample frames) and the 160 ms tail, plus some
        // lead-in (under 300 ms and a frame) should the wall clock have padded silence first.
        Assert.InRange(segments.Current.Duration.TotalSeconds, (16_384 + 2_560) / 16_000.0, (16_384 + 512 + 2_560 + 4_800) / 16_000.0);
        await session.DisposeAsync();
        Assert.True(detector.Disposed);
    }
}
