/*
 * Times one request attempt from its creation to the point its result is done on screen, with all
 * timings taken relative to the moment the request was sent and every field guarded by one lock.
 * Callers report the send, acceptance, received text, terminal outcome, rendering and visibility
 * in any order, and each mark checks what has already happened. The first terminal mark records
 * the request finish. A visible completed attempt then waits up to two seconds for the UI to
 * finish before finalizing. FinalizeObservation builds one PerformanceMeasurement and raises
 * Finalized outside the lock. Attempts that were never sent or accepted, and suppressed attempts,
 * become finalized without raising the event.
 */
using System;
using System.Threading;
using RallaLio.Application.Contracts;

namespace RallaLio.Application.Analytics;

/// <summary>
/// Owns one user-outcome observation. Prepare, recording and visible-state input are
/// captured before the request leaves the device; final UI timing is recorded once.
/// </summary>
public sealed class PerformanceAttempt
{
    private readonly TimeProvider clock;
    private readonly object sync = new();
    private readonly long preparationStarted;
    private readonly long? recordingMilliseconds;
    private readonly long? recordingStoppedTimestamp;
    private long? sent;
    private long? prepare;
    private long? firstReceived;
    private long? firstRendered;
    private long? requestFinished;
    private long? uiFinished;
    private long? stopToText;
    private bool visible;
    private bool visibilityEnded;
    private bool accepted;
    private bool finalized;
    private bool replayed;
    private string? outcome;
    private string? errorCode;
    private ITimer? renderDeadline;

    public Guid AttemptId { get; } = Guid.NewGuid();

    /// <summary>
    /// The preparation clock starts here, so the prepare time covers everything from construction
    /// until MarkRequestSent.
    /// </summary>
    public PerformanceAttempt(PerformanceAttemptKind kind, long consentEpoch, string inputKind = "unknown",
        TimeProvider? timeProvider = null, long? recordingMilliseconds = null, long? recordingStoppedTimestamp = null)
    {
        Kind = kind;
        ConsentEpoch = consentEpoch;
        InputKind = inputKind;
        clock = timeProvider ?? TimeProvider.System;
        preparationStarted = clock.GetTimestamp();
        this.recordingMilliseconds = recordingMilliseconds;
        this.recordingStoppedTimestamp = recordingStoppedTimestamp;
    }

    public long ConsentEpoch { get; }
    public PerformanceAttemptKind Kind { get; }
    public string InputKind { get; }
    public bool IsFinalized { get { lock (sync) return finalized; } }
    public event Action<PerformanceAttempt, PerformanceMeasurement>? Finalized;

    public void MarkRequestSent()
    {
        lock (sync)
        {
            // Only the first send counts. Every later elapsed value is measured from this
            // timestamp.
            if (sent != null || finalized) return;
            sent = clock.GetTimestamp();
            prepare = Milliseconds(preparationStarted, sent.Value);
        }
    }

    public void MarkAccepted()
    {
        lock (sync) if (!finalized) accepted = true;
    }

    public void ObserveAiText(bool hasContent)
    {
        lock (sync)
        {
            // Text counts only after the send and before a terminal outcome. The ??= keeps the
            // earliest arrival.
            if (hasContent && sent != null && !finalized && outcome == null)
                firstReceived ??= Elapsed();
        }
    }

    public void ObserveReplay(bool value)
    {
        // The flag is sticky: once any call passes true, it stays true.
        lock (sync) if (!finalized) replayed |= value;
    }

    public void MarkFirstTextRendered()
    {
        lock (sync)
        {
            // An AI render counts only after text has been received. A voice render counts only
            // after the voice response has been marked terminal.
            if (!visible || finalized || sent is null) return;
            if (Kind == PerformanceAttemptKind.AiResponse && firstReceived is not null) firstRendered ??= Elapsed();
            if (Kind == PerformanceAttemptKind.Voice && requestFinished is not null)
            {
                firstRendered ??= Elapsed();
                // Stop-to-text is measured from the recording-stop timestamp supplied by the
                // caller, not from the send.
                if (recordingStoppedTimestamp is long stopped) stopToText ??= Milliseconds(stopped, clock.GetTimestamp());
            }
        }
    }

    public void MarkUiFinished()
    {
        lock (sync)
        {
            // UI completion needs an outcome, a request finish and a first render; otherwise the
            // call is ignored and nothing is finalized.
            if (!visible || finalized || outcome is null || requestFinished is null || firstRendered is null) return;
            uiFinished = Elapsed();
        }
        FinalizeObservation();
    }

    public void MarkVisible(bool value)
    {
        lock (sync)
        {
            // Hiding is permanent. After MarkVisible(false), a later MarkVisible(true) still
            // leaves visible false.
            if (!value) visibilityEnded = true;
            visible = value && !visibilityEnded;
        }
        // Hiding finalizes at once if an outcome exists. If no outcome exists yet, the later
        // terminal mark finalizes immediately, because the attempt is no longer visible.
        if (!value) FinalizeObservation();
    }

    public void FinalizeWithoutUi() => MarkVisible(false);

    public void MarkAiTerminal(string terminalOutcome, string? machineError = null)
    {
        // A "completed" AI stream that never delivered text is reported as "failed" with
        // "stream_interrupted".
        lock (sync) if (terminalOutcome == "completed" && firstReceived is null) { terminalOutcome = "failed"; machineError = "stream_interrupted"; }
        MarkTerminal(terminalOutcome, machineError);
    }

    public void MarkVoiceResponse() => MarkTerminal("completed", null);
    public void MarkFailure(string terminalOutcome, string? machineError = null) => MarkTerminal(terminalOutcome, machineError);

    public void Suppress()
    {
        lock (sync)
        {
            finalized = true;
            renderDeadline?.Dispose();
            renderDeadline = null;
        }
    }

    private void MarkTerminal(string terminalOutcome, string? machineError)
    {
        bool waitForRender;
        lock (sync)
        {
            // The first terminal outcome wins; later ones are ignored.
            if (finalized || outcome != null) return;
            // An attempt that was never accepted or sent is closed silently and produces no
            // measurement.
            if (!accepted || sent is null) { finalized = true; return; }
            outcome = terminalOutcome;
            errorCode = terminalOutcome is "completed" or "cancelled" ? null : machineError;
            requestFinished = Elapsed();
            waitForRender = visible && terminalOutcome == "completed";
            // This is a one-shot two-second timer. If UI completion or hiding finalizes first,
            // FinalizeObservation disposes the timer, and the timer's own later call returns at
            // the finalized guard.
            if (waitForRender) renderDeadline = clock.CreateTimer(_ => FinalizeObservation(), null,
                TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
        }
        if (!waitForRender) FinalizeObservation();
    }

    private void FinalizeObservation()
    {
        PerformanceMeasurement measurement;
        lock (sync)
        {
            // The timer, UI finish, hiding and the terminal mark all reach this point. This guard
            // ensures only one of them emits.
            if (finalized || outcome == null || sent is null) return;
            finalized = true;
            renderDeadline?.Dispose();
            renderDeadline = null;
            // For example, with no UI finish, a request finish of 800 and a first render of 950,
            // the result is 950; with no render it is 800.
            var finished = uiFinished ?? Math.Max(requestFinished!.Value, firstRendered ?? 0);
            measurement = new(Kind, AttemptId, clock.GetUtcNow(), outcome, replayed, InputKind, finished,
                prepare, firstReceived, firstRendered, requestFinished, uiFinished,
                recordingMilliseconds, stopToText, errorCode);
        }
        // The event is raised outside the lock, and exceptions from subscribers are swallowed.
        try { Finalized?.Invoke(this, measurement); } catch { }
    }

    /// <summary>
    /// Callers reach this only after checking that sent is set.
    /// </summary>
    private long Elapsed() => Milliseconds(sent!.Value, clock.GetTimestamp());
    /// <summary>
    /// The fractional part of each millisecond value is truncated.
    /// </summary>
    private long Milliseconds(long start, long end) => (long)clock.GetElapsedTime(start, end).TotalMilliseconds;
}

public sealed record PerformanceMeasurement(PerformanceAttemptKind Kind, Guid AttemptId, DateTimeOffset OccurredAt,
    string Outcome, bool Replayed, string InputKind, long ElapsedMs, long? PrepareMs,
    long? FirstTextReceivedMs, long? FirstTextRenderedMs, long? RequestFinishedMs,
    long? UiFinishedMs, long? RecordingMs, long? StopToTextMs,
    string? ErrorCode)
{
    /// <summary>
    /// AiResponse maps to the AI timing event; every other kind maps to the voice timing event.
    /// </summary>
    public AnalyticsEvent ToEvent(RequestOperationContext operation, string? sessionId = null, string? chatId = null)
        => Kind == PerformanceAttemptKind.AiResponse
            ? AnalyticsEventFactory.AiResponseTiming(operation, AttemptId, OccurredAt, Outcome, Replayed,
                InputKind, ElapsedMs, PrepareMs, FirstTextReceivedMs, FirstTextRenderedMs,
                RequestFinishedMs, UiFinishedMs, ErrorCode, sessionId, chatId)
            : AnalyticsEventFactory.VoiceResponseTiming(operation, AttemptId, OccurredAt, Outcome, ElapsedMs,
                RecordingMs, RequestFinishedMs, FirstTextRenderedMs, StopToTextMs, ErrorCode, sessionId, chatId);
}
