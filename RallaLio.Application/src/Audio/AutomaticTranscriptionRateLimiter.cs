/*
 * Limits transcriptions to a sliding one-minute window of 1 to 10 starts, plus a server-requested
 * pause. Start timestamps are queued oldest first, and all state is kept under one lock.
 * WaitForSlotAsync sleeps until both the window and any deferral allow a start, then records it.
 */
namespace RallaLio.Application.Audio;

public sealed class AutomaticTranscriptionRateLimiter
{
    private readonly int _limit;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private readonly Queue<long> _starts = [];
    private long _deferredAt;
    private TimeSpan _deferredFor;

    public AutomaticTranscriptionRateLimiter(int transcriptionsPerMinute = 10, TimeProvider? timeProvider = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(transcriptionsPerMinute, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(transcriptionsPerMinute, 10);
        _limit = transcriptionsPerMinute;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task WaitForSlotAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TimeSpan delay;
            lock (_gate)
            {
                RemoveExpiredStarts();
                delay = RemainingDeferral();
                if (_starts.Count >= _limit)
                {
                    // With a limit of 2 and starts at 0 s and 20 s, a call at 30 s waits 60 − 30 =
                    // 30 s, or longer if the deferral is longer.
                    var window = TimeSpan.FromMinutes(1) - _timeProvider.GetElapsedTime(_starts.Peek());
                    if (window > delay) delay = window;
                }
                if (delay <= TimeSpan.Zero)
                {
                    _starts.Enqueue(_timeProvider.GetTimestamp());
                    return;
                }
            }
            // Each sleep is capped at one day. The loop re-checks afterwards because the deferral
            // or window may have changed.
            await Task.Delay(delay > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : delay,
                _timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records a start without waiting, keeping only the newest starts up to the limit.
    /// </summary>
    public void RecordAttempt()
    {
        lock (_gate)
        {
            RemoveExpiredStarts();
            _starts.Enqueue(_timeProvider.GetTimestamp());
            while (_starts.Count > _limit) _starts.Dequeue();
        }
    }

    public void DeferFor(TimeSpan retryAfter)
    {
        if (retryAfter <= TimeSpan.Zero) return;
        lock (_gate)
        {
            // A deferral can only be extended, never shortened.
            if (retryAfter > RemainingDeferral())
            {
                _deferredAt = _timeProvider.GetTimestamp();
                _deferredFor = retryAfter;
            }
        }
    }

    /// <summary>
    /// Goes negative once the deferral has passed.
    /// </summary>
    private TimeSpan RemainingDeferral() => _deferredFor - _timeProvider.GetElapsedTime(_deferredAt);

    private void RemoveExpiredStarts()
    {
        while (_starts.TryPeek(out var start) && _timeProvider.GetElapsedTime(start) >= TimeSpan.FromMinutes(1))
            _starts.Dequeue();
    }
}
