/*
 * Runs one automatic listening session as a pipeline of concurrent stages. Capture pushes speech
 * segments into a bounded audio channel. The transcription stage rate-limits and transcribes them,
 * joining text until a segment ends the utterance, then filters it and queues an answer for the
 * answering stage. SessionState holds the shared byte, character and age budgets under one lock
 * and publishes status changes. The first failure in any stage cancels a linked token that stops
 * every stage, and the finally block stops capture, awaits the watchdog and resets the status.
 */
using System.Text;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using RallaLio.Application.Common;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Application.Audio;

public sealed class AutomaticListeningSession
{
    private readonly IAutomaticAudioCaptureService _captureService;
    private readonly IAutomaticListeningHandler _handler;
    private readonly AutomaticListeningOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly AutomaticTranscriptionRateLimiter _rateLimiter;
    /// <summary>
    /// Stays 0 until the first RunAsync call swaps it to 1, so a session can run only once.
    /// </summary>
    private int _started;

    public AutomaticListeningSession(
        IAutomaticAudioCaptureService captureService,
        IAutomaticListeningHandler handler,
        AutomaticListeningOptions? options = null,
        TimeProvider? timeProvider = null,
        AutomaticTranscriptionRateLimiter? rateLimiter = null)
    {
        ArgumentNullException.ThrowIfNull(captureService);
        ArgumentNullException.ThrowIfNull(handler);
        _captureService = captureService;
        _handler = handler;
        _options = options ?? new();
        _options.Validate();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // When no limiter is given, one is built from the options on the same clock, so rate-limit
        // delays and backlog ages are measured by one TimeProvider.
        _rateLimiter = rateLimiter ?? new AutomaticTranscriptionRateLimiter(_options.TranscriptionsPerMinute, _timeProvider);
    }

    public event Action<AutomaticListeningStatus>? StatusChanged;

    public async Task RunAsync(string? outputDeviceId, CancellationToken cancellationToken)
    {
        // The atomic swap means that when two calls race, only the first continues and the other
        // throws.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("An automatic listening session can only run once.");
        // The linked source lets any stage cancel the others without touching the caller's token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The callback reads the event each time it fires, so subscribers added after this point
        // still receive updates.
        var state = new SessionState(_options, _timeProvider, status => StatusChanged?.Invoke(status));
        IAutomaticAudioCaptureSession? capture = null;
        ExceptionDispatchInfo? failure = null;
        Task? watchdog = null;
        try
        {
            // A call that was cancelled before it started never opens a capture device.
            cancellationToken.ThrowIfCancellationRequested();
            capture = await _captureService.StartAsync(outputDeviceId, lifetime.Token).ConfigureAwait(false);
            // If the token is already cancelled, Register runs Stop right away, and the check on
            // the next line then skips to the finally block.
            using var stopCapture = lifetime.Token.Register(capture.Stop);
            lifetime.Token.ThrowIfCancellationRequested();
            state.SetListening(true);
            // The watchdog only ends through cancellation, so it stays out of WhenAll and is
            // awaited in the finally block once the token is cancelled.
            watchdog = Run(() => state.WatchBacklogAsync(lifetime.Token));
            var work = new[]
            {
                Run(() => AnswerAsync(state, lifetime.Token)),
                Run(() => TranscribeAsync(state, lifetime.Token)),
                Run(() => CaptureAsync(capture, state, lifetime.Token))
            };
            // Run swallows every exception, so this await only completes; failures surface through
            // the captured dispatch info.
            await Task.WhenAll(work).ConfigureAwait(false);
            // Rethrows the first recorded failure with its original stack. If there was none, the
            // next line reports a caller cancellation instead.
            failure?.Throw();
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            // Cancelling first ends the watchdog and any stage still waiting before capture is
            // stopped and disposed.
            await lifetime.CancelAsync().ConfigureAwait(false);
            capture?.Stop();
            if (capture is not null)
                await capture.DisposeAsync().ConfigureAwait(false);
            if (watchdog is not null)
                await watchdog.ConfigureAwait(false);
            // Runs last, so the published reset to an idle status comes after every stage has
            // finished.
            state.Stop();
        }
        return;
        // Cancellation is treated as normal only when the session token is cancelled. Any other
        // exception is kept, and CompareExchange stores only the first one, because later ones
        // usually come from the cancellation that this first failure triggers.
        async Task Run(Func<Task> action)
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Interlocked.CompareExchange(ref failure, ExceptionDispatchInfo.Capture(exception), null);
                await lifetime.CancelAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Queues each captured segment. A limit exception from EnqueueAudio fails the session. When
    /// the stream ends normally, it clears the listening flag and completes the audio channel so
    /// transcription can drain it and finish.
    /// </summary>
    private static async Task CaptureAsync(IAutomaticAudioCaptureSession capture, SessionState state, CancellationToken cancellationToken)
    {
        await foreach (var segment in capture.ReadSegmentsAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            state.EnqueueAudio(segment);
        }
        state.SetListening(false);
        state.Audio.Writer.TryComplete();
    }

    /// <summary>
    /// Groups segments into utterances. Text and work ids build up until a segment with
    /// ContinuesUtterance false arrives. For example, segments 1 ("hello", continues) and 2
    /// ("world", ends) give "hello world" with ids [1, 2]. Segments with no audio skip
    /// transcription but still join, and can close, the utterance.
    /// </summary>
    private async Task TranscribeAsync(SessionState state, CancellationToken cancellationToken)
    {
        var transcript = new StringBuilder();
        var workIds = new List<long>();
        await foreach (var item in state.Audio.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The queued-segment count drops as soon as a segment is read, but its bytes are
            // released only in the finally block, so the byte budget also covers the segment being
            // transcribed.
            state.DequeueAudio();
            workIds.Add(item.Id);
            try
            {
                if (item.Segment.WavBytes.Length != 0)
                {
                    await WaitForTranscriptionSlotAsync(state, cancellationToken).ConfigureAwait(false);
                    // Checked after the rate-limit wait, which can be long. Any tracked work older
                    // than MaximumBacklogAge fails the session.
                    state.CheckAge();
                    cancellationToken.ThrowIfCancellationRequested();
                    state.SetTranscribing(true);
                    string? text;
                    try
                    {
                        // WaitAsync ends the await on cancellation even if the handler ignores the
                        // token.
                        text = await _handler.TranscribeAsync(item.Segment, cancellationToken)
                            .WaitAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (ApiException exception) when (exception.RetryAfter is { } retryAfter)
                    {
                        // A server Retry-After pushes back every later slot, and the rethrow still
                        // ends the session.
                        _rateLimiter.DeferFor(retryAfter);
                        throw;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    text = text?.Trim();
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Counts the joining space. If the transcript is "hi", adding "there"
                        // reserves 6. Reserving before appending leaves the transcript unchanged
                        // when the limit throws.
                        var added = text.Length + (transcript.Length > 0 ? 1 : 0);
                        state.ReserveTranscript(added, transcript.Length);
                        if (transcript.Length > 0) transcript.Append(' ');
                        transcript.Append(text);
                    }
                }
            }
            finally
            {
                // Runs on failure too, so the byte budget and the transcribing flag are always
                // restored.
                state.ReleaseAudio(item.Segment.WavBytes.Length);
                state.SetTranscribing(false);
            }
            if (!item.Segment.ContinuesUtterance)
            {
                // An answered utterance keeps its reserved characters until EndAnswer. A rejected
                // or empty one releases them at once and stops tracking the age of its segments.
                if (transcript.Length > 0 && AutomaticListeningTranscriptFilter.ShouldAnswer(transcript.ToString()))
                    state.EnqueueAnswer(new PendingAnswer(transcript.ToString(), workIds.ToArray()));
                else state.CompleteWithoutAnswer(workIds, transcript.Length);
                transcript.Clear();
                workIds.Clear();
            }
        }
        // If audio ends while an utterance is still open, the session fails rather than dropping
        // the partial text.
        if (workIds.Count > 0)
            throw new InvalidOperationException("Audio capture ended before the utterance was complete.");
        // Completing the answer channel lets AnswerAsync drain what remains and return.
        state.Answers.Writer.TryComplete();
    }

    /// <summary>
    /// The rate-limited flag is raised only when a slot is not free right away, so an immediate
    /// slot publishes no status change. The finally block always clears it.
    /// </summary>
    private async Task WaitForTranscriptionSlotAsync(SessionState state, CancellationToken cancellationToken)
    {
        var wait = _rateLimiter.WaitForSlotAsync(cancellationToken);
        if (!wait.IsCompleted) state.SetRateLimited(true);
        try
        {
            await wait.ConfigureAwait(false);
        }
        finally
        {
            state.SetRateLimited(false);
        }
    }

    /// <summary>
    /// Handles answers one at a time. CheckAge runs before BeginAnswer, so an answer whose own
    /// segments are already too old fails the session. After BeginAnswer those segments are no
    /// longer tracked.
    /// </summary>
    private async Task AnswerAsync(SessionState state, CancellationToken cancellationToken)
    {
        await foreach (var answer in state.Answers.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            state.CheckAge();
            state.BeginAnswer(answer);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _handler.AnswerAsync(answer.Text, cancellationToken)
                    .WaitAsync(cancellationToken)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
            finally
            {
                // The answer text is the joined transcript, so its length equals the total
                // characters reserved for it, including the spaces.
                state.EndAnswer(answer.Text.Length);
            }
        }
    }

    /// <summary>
    /// The Id is assigned in EnqueueAudio and is the key in _pendingSince.
    /// </summary>
    private sealed record CapturedSegment(long Id, AudioSpeechSegment Segment);
    private sealed record PendingAnswer(string Text, long[] WorkIds);

    /// <summary>
    /// Guards every counter and the status record with _gate. Status changes are published inside
    /// the lock, so StatusChanged subscribers run while it is held.
    /// </summary>
    private sealed class SessionState(
        AutomaticListeningOptions options, TimeProvider timeProvider,
        Action<AutomaticListeningStatus> publish)
    {
        private readonly AutomaticListeningOptions _options = options;
        private readonly TimeProvider _timeProvider = timeProvider;
        private readonly Action<AutomaticListeningStatus> _publish = publish;
        private readonly object _gate = new();
        /// <summary>
        /// Maps each work id to its enqueue timestamp until the utterance begins answering or is
        /// completed without an answer.
        /// </summary>
        private readonly Dictionary<long, long> _pendingSince = [];
        private long _nextWorkId;
        private long _audioBytes;
        private int _transcriptCharacters;
        private AutomaticListeningStatus _status = new(false, false, false, false, 0, 0);
        private bool _stopped;

        public Channel<CapturedSegment> Audio { get; } = CreateChannel<CapturedSegment>(options.MaximumAudioQueueLength);
        public Channel<PendingAnswer> Answers { get; } = CreateChannel<PendingAnswer>(options.MaximumAnswerQueueLength);

        public void EnqueueAudio(AudioSpeechSegment segment)
        {
            lock (_gate)
            {
                // Compares against the remaining budget. With a 1000-byte maximum and 900 bytes
                // buffered, a 200-byte segment throws because 200 > 100.
                if (segment.WavBytes.Length > _options.MaximumBufferedAudioBytes - _audioBytes)
                    throw new AutomaticListeningLimitException(AutomaticListeningLimitReason.AudioMemoryCapacity);
                var work = new CapturedSegment(++_nextWorkId, segment);
                // TryWrite returns false instead of waiting when the bounded channel is full, so a
                // full queue fails the session instead of stalling capture.
                if (!Audio.Writer.TryWrite(work))
                    throw new AutomaticListeningLimitException(AutomaticListeningLimitReason.AudioQueueCapacity);
                // The counters and age tracking change only after the write succeeds.
                _audioBytes += segment.WavBytes.Length;
                _pendingSince.Add(work.Id, _timeProvider.GetTimestamp());
                UpdateLocked(_status with { QueuedAudioSegments = _status.QueuedAudioSegments + 1 });
            }
        }

        public void EnqueueAnswer(PendingAnswer answer)
        {
            lock (_gate)
            {
                if (!Answers.Writer.TryWrite(answer))
                    throw new AutomaticListeningLimitException(AutomaticListeningLimitReason.AnswerQueueCapacity);
                UpdateLocked(_status with { QueuedAnswers = _status.QueuedAnswers + 1 });
            }
        }

        public void DequeueAudio() { lock (_gate) UpdateLocked(_status with { QueuedAudioSegments = _status.QueuedAudioSegments - 1 }); }
        public void ReleaseAudio(int length) { lock (_gate) _audioBytes -= length; }

        public void ReserveTranscript(int addedCharacters, int utteranceCharacters)
        {
            lock (_gate)
            {
                // Applies two limits: the current utterance's length and the total across all
                // buffered utterances.
                if (addedCharacters > _options.MaximumUtteranceCharacters - utteranceCharacters ||
                    addedCharacters > _options.MaximumBufferedTranscriptCharacters - _transcriptCharacters)
                    throw new AutomaticListeningLimitException(AutomaticListeningLimitReason.TranscriptCapacity);
                _transcriptCharacters += addedCharacters;
            }
        }

        public void CompleteWork(IEnumerable<long> workIds)
        {
            // Monitor locks are re-entrant, so callers that already hold _gate can call this.
            lock (_gate) foreach (var id in workIds) _pendingSince.Remove(id);
        }

        public void CompleteWithoutAnswer(IEnumerable<long> workIds, int characters)
        {
            lock (_gate) { CompleteWork(workIds); _transcriptCharacters -= characters; }
        }

        public void BeginAnswer(PendingAnswer answer)
        {
            lock (_gate)
            {
                CompleteWork(answer.WorkIds);
                UpdateLocked(_status with { IsAnswering = true, QueuedAnswers = _status.QueuedAnswers - 1 });
            }
        }

        public void EndAnswer(int characters)
        {
            lock (_gate) { _transcriptCharacters -= characters; UpdateLocked(_status with { IsAnswering = false }); }
        }

        public void SetListening(bool value) { lock (_gate) UpdateLocked(_status with { IsListening = value }); }
        public void SetTranscribing(bool value) { lock (_gate) UpdateLocked(_status with { IsTranscribing = value }); }
        public void SetRateLimited(bool value) { lock (_gate) UpdateLocked(_status with { IsRateLimited = value }); }

        public void CheckAge()
        {
            lock (_gate)
            {
                if (_pendingSince.Values.Any(start => _timeProvider.GetElapsedTime(start) >= _options.MaximumBacklogAge))
                    throw new AutomaticListeningLimitException(AutomaticListeningLimitReason.BacklogExpired);
            }
        }

        public async Task WatchBacklogAsync(CancellationToken cancellationToken)
        {
            // Checks at the smaller of MaximumBacklogAge and one second. A 300 ms age is checked
            // every 300 ms, and a five-minute age every second.
            var interval = _options.MaximumBacklogAge < TimeSpan.FromSeconds(1)
                ? _options.MaximumBacklogAge : TimeSpan.FromSeconds(1);
            while (true)
            {
                await Task.Delay(interval, _timeProvider, cancellationToken).ConfigureAwait(false);
                // An expired backlog throws here, and Run in RunAsync turns that into a session
                // failure.
                CheckAge();
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                // Publishes the idle status before _stopped is set, because UpdateLocked ignores
                // every change once stopped.
                UpdateLocked(new(false, false, false, false, 0, 0));
                _stopped = true;
                _pendingSince.Clear();
                // Drains both channels so queued segments and answers are no longer referenced.
                while (Audio.Reader.TryRead(out _)) { }
                while (Answers.Reader.TryRead(out _)) { }
            }
        }

        private void UpdateLocked(AutomaticListeningStatus status)
        {
            // Record equality compares every field, so an unchanged status is not published again.
            if (_stopped || status == _status) return;
            _status = status;
            _publish(status);
        }

        /// <summary>
        /// Each channel has one writing stage and one reading stage. Turning off synchronous
        /// continuations keeps the reader from running on the writer's thread while the writer
        /// holds _gate.
        /// </summary>
        private static Channel<T> CreateChannel<T>(int capacity) => Channel.CreateBounded<T>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait
        });
    }
}
