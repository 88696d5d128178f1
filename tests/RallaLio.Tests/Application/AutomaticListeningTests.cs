using System.Runtime.CompilerServices;
using RallaLio.Application.Audio;
using RallaLio.Application.Common;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Tests.Application;

public sealed class AutomaticListeningTests
{
    [Fact]
    public async Task Session_joins_an_utterance_answers_it_and_drops_acknowledgements()
    {
        var handler = new Handler();
        var session = new AutomaticListeningSession(new Capture(
            Segment("что такое", continues: true), Segment("dependency injection?"), Segment("ага.")), handler);

        await session.RunAsync(null, CancellationToken.None);

        Assert.Equal(["что такое dependency injection?"], handler.Answers);
    }

    [Fact]
    public async Task Session_fails_closed_when_the_audio_queue_overflows()
    {
        var handler = new Handler { TranscriptionGate = new TaskCompletionSource() };
        var session = new AutomaticListeningSession(new Capture(Segment("a"), Segment("b"), Segment("c")), handler,
            new AutomaticListeningOptions { MaximumAudioQueueLength = 1 });

        var error = await Assert.ThrowsAsync<AutomaticListeningLimitException>(
            () => session.RunAsync(null, CancellationToken.None));

        Assert.Equal(AutomaticListeningLimitReason.AudioQueueCapacity, error.Reason);
        Assert.Empty(handler.Answers);
    }

    [Fact]
    public async Task Server_retry_hint_defers_the_next_transcription()
    {
        var limiter = new AutomaticTranscriptionRateLimiter(10);
        var handler = new Handler { Failure = new ApiException("slow down", 429) { RetryAfter = TimeSpan.FromMinutes(5) } };
        var session = new AutomaticListeningSession(new Capture(Segment("вопрос")), handler, rateLimiter: limiter);

        await Assert.ThrowsAsync<ApiException>(() => session.RunAsync(null, CancellationToken.None));

        using var cancel = new CancellationTokenSource();
        var wait = limiter.WaitForSlotAsync(cancel.Token);
        Assert.False(wait.IsCompleted);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
    }

    [Fact]
    public async Task Rate_limiter_waits_once_the_minute_window_is_full_and_a_shorter_hint_does_not_shorten_a_deferral()
    {
        var limiter = new AutomaticTranscriptionRateLimiter(2);
        await limiter.WaitForSlotAsync(CancellationToken.None);
        await limiter.WaitForSlotAsync(CancellationToken.None);
        using var cancel = new CancellationTokenSource();
        var third = limiter.WaitForSlotAsync(cancel.Token);
        Assert.False(third.IsCompleted);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => third);

        var deferred = new AutomaticTranscriptionRateLimiter(10);
        deferred.DeferFor(TimeSpan.FromMinutes(1));
        deferred.DeferFor(TimeSpan.FromMilliseconds(1));
        using var later = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => deferred.WaitForSlotAsync(later.Token));
    }

    [Fact]
    public void Transcript_filter_drops_only_bare_acknowledgements()
    {
        Assert.False(AutomaticListeningTranscriptFilter.ShouldAnswer("  okay!! "));
        Assert.False(AutomaticListeningTranscriptFilter.ShouldAnswer("Спасибо…"));
        Assert.True(AutomaticListeningTranscriptFilter.ShouldAnswer("Спасибо, а что такое CAP?"));
    }

    private static AudioSpeechSegment Segment(string text, bool continues = false) =>
        new(System.Text.Encoding.UTF8.GetBytes(text), TimeSpan.FromSeconds(1), continues);

    private sealed class Handler : IAutomaticListeningHandler
    {
        public List<string> Answers { get; } = [];
        public TaskCompletionSource? TranscriptionGate { get; init; }
        public Exception? Failure { get; init; }

        public async Task<string> TranscribeAsync(AudioSpeechSegment segment, CancellationToken cancellationToken)
        {
            if (TranscriptionGate is not null) await TranscriptionGate.Task.WaitAsync(cancellationToken);
            if (Failure is not null) throw Failure;
            return System.Text.Encoding.UTF8.GetString(segment.WavBytes);
        }

        public Task AnswerAsync(string transcript, CancellationToken cancellationToken)
        {
            Answers.Add(transcript);
            return Task.CompletedTask;
        }
    }

    /// <summary>Capture that emits the given segments and then ends.</summary>
    private sealed class Capture(params AudioSpeechSegment[] segments)
        : IAutomaticAudioCaptureService, IAutomaticAudioCaptureSession
    {
        public Task<IAutomaticAudioCaptureSession> StartAsync(string? outputDeviceId, CancellationToken cancellationToken) =>
            Task.FromResult<IAutomaticAudioCaptureSession>(this);

        public async IAsyncEnumerable<AudioSpeechSegment> ReadSegmentsAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var segment in segments)
            {
                await Task.Yield();
                yield return segment;
            }
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }
}
