/*
 * Mixes several capture devices into one mono stream and forwards nothing live. Each source's
 * chunks go into a shared PcmAudioTimeline, stamped with the time elapsed since StartRecording.
 * Finish then runs once on the thread pool. This happens when every source reports stopped, when
 * the stop timer fires, or when a capture fails. Finish raises a single DataAvailable holding the
 * whole mix, then RecordingStopped carrying the first failure. syncRoot guards the shared state.
 */
using NAudio.Wave;

namespace RallaLio.Platform.Windows.AudioCapture;

/// <summary>Presents synchronized captures as one 16-kHz mono source with a bounded stop tail.</summary>
internal sealed class TimelineWaveIn : IWaveIn
{
    private readonly IReadOnlyList<IWaveIn> captures;
    private readonly PcmAudioTimeline timeline;
    private readonly TimeSpan stopTimeout;
    private readonly TimeProvider clock;
    private readonly bool[] stopped;
    private readonly EventHandler<WaveInEventArgs>?[] dataHandlers;
    private readonly EventHandler<StoppedEventArgs>?[] stopHandlers;
    private readonly object syncRoot = new();
    private System.Threading.Timer? stopTimer;
    private Exception? failure;
    private long startedAt;
    private TimeSpan? stoppedAt;
    private volatile bool starting;
    private int finishQueued;
    private int disposed;

    public TimelineWaveIn(
        IReadOnlyList<IWaveIn> captures,
        TimeSpan maximumDuration,
        TimeSpan stopTimeout,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(captures);
        ArgumentOutOfRangeException.ThrowIfLessThan(captures.Count, 1);
        this.captures = captures;
        this.stopTimeout = stopTimeout;
        this.clock = clock ?? TimeProvider.System;
        timeline = new(captures.Count, maximumDuration);
        stopped = new bool[captures.Count];
        dataHandlers = new EventHandler<WaveInEventArgs>?[captures.Count];
        stopHandlers = new EventHandler<StoppedEventArgs>?[captures.Count];
        for (var index = 0; index < captures.Count; index++)
        {
            // Copies the loop index so each handler reports its own source.
            var source = index;
            dataHandlers[index] = (_, args) => OnData(source, args);
            stopHandlers[index] = (_, args) => OnStopped(source, args);
        }
    }

    /// <inheritdoc />
    public WaveFormat WaveFormat { get; set; } = new(WindowsAudioCaptureService.SampleRate, WindowsAudioCaptureService.BitsPerSample, WindowsAudioCaptureService.Channels);

    /// <inheritdoc />
    public event EventHandler<WaveInEventArgs>? DataAvailable;

    /// <inheritdoc />
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    /// <inheritdoc />
    public void StartRecording()
    {
        // All timestamps are measured from this single origin. The starting flag defers the finish
        // decision in OnStopped until every capture has been started.
        lock (syncRoot) { startedAt = clock.GetTimestamp(); starting = true; }
        try
        {
            for (var index = 0; index < captures.Count; index++)
            {
                captures[index].DataAvailable += dataHandlers[index];
                captures[index].RecordingStopped += stopHandlers[index];
                captures[index].StartRecording();
                // A capture that stopped with an error during startup aborts starting the
                // remaining captures.
                lock (syncRoot) if (failure is not null) throw failure;
            }
        }
        finally
        {
            lock (syncRoot) starting = false;
        }
        lock (syncRoot) if (failure is not null) throw failure;
    }

    /// <inheritdoc />
    public void StopRecording()
    {
        lock (syncRoot)
        {
            if (stoppedAt is not null || Volatile.Read(ref disposed) != 0)
                return;
            // Fixes the end of the timeline; tail chunks that arrive later are stamped with this
            // time too.
            stoppedAt = clock.GetElapsedTime(startedAt);
            // One-shot timer that finishes anyway if some capture never reports stopped within
            // stopTimeout.
            stopTimer = new(static state => ((TimelineWaveIn)state!).QueueFinish(),
                this, stopTimeout, System.Threading.Timeout.InfiniteTimeSpan);
        }
        foreach (var capture in captures)
        {
            try
            {
                capture.StopRecording();
            }
            catch (Exception exception)
            {
                // A capture that throws on stop records the first failure and finishes without
                // waiting for the timer. The remaining captures are still asked to stop.
                lock (syncRoot) failure ??= exception;
                QueueFinish();
            }
        }
    }

    private void OnData(int source, WaveInEventArgs args)
    {
        lock (syncRoot)
        {
            // Chunks that arrive after finish is queued, or after disposal, are dropped so the
            // timeline does not change while it is being flushed.
            if (Volatile.Read(ref disposed) != 0 || Volatile.Read(ref finishQueued) != 0)
                return;
            timeline.Add(source, args.Buffer.AsSpan(0, Math.Clamp(args.BytesRecorded, 0, args.Buffer.Length)),
                stoppedAt ?? clock.GetElapsedTime(startedAt));
        }
    }

    private void OnStopped(int source, StoppedEventArgs args)
    {
        bool stoppedUnexpectedly, finish;
        lock (syncRoot)
        {
            stopped[source] = true;
            failure ??= args.Exception;
            // A stop before StopRecording counts as a failure even when the source reports no
            // exception.
            stoppedUnexpectedly = stoppedAt is null;
            if (stoppedUnexpectedly && failure is null)
                failure = new InvalidOperationException("An audio source stopped unexpectedly.");
            // While StartRecording is still running, the stop is only recorded; it triggers
            // neither stopping the other captures nor finishing.
            if (starting)
                return;
            finish = stopped.All(value => value);
        }
        // Stops the other captures and starts the stop timer. StopRecording returns at once if
        // stopping has already begun.
        if (stoppedUnexpectedly)
            StopRecording();
        if (finish)
            QueueFinish();
    }

    private void QueueFinish()
    {
        // The exchange lets only the first caller schedule Finish, whether that caller is the
        // timer, a stop error or the last stop event.
        if (Interlocked.Exchange(ref finishQueued, 1) == 0 && Volatile.Read(ref disposed) == 0)
            Task.Run(Finish);
    }

    private void Finish()
    {
        Exception? exception;
        lock (syncRoot)
        {
            if (Volatile.Read(ref disposed) != 0)
                return;
            exception = failure;
            try
            {
                // On failure no audio is delivered. An exception thrown while flushing becomes the
                // reported failure.
                if (exception is null)
                {
                    var pcm = timeline.Finish(stoppedAt ?? clock.GetElapsedTime(startedAt));
                    DataAvailable?.Invoke(this, new WaveInEventArgs(pcm, pcm.Length));
                }
            }
            catch (Exception finishException) { exception ??= finishException; }
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(exception));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the first call proceeds. Once the disposed flag is set, later Finish calls return
        // without raising events.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        stopTimer?.Dispose();
        lock (syncRoot) timeline.Clear();
        Exception? firstFailure = null;
        for (var index = 0; index < captures.Count; index++)
        {
            // Handlers are removed before stopping, so the captures' stop events no longer reach
            // OnStopped. Every capture is stopped and disposed, and the first error is thrown at
            // the end.
            captures[index].DataAvailable -= dataHandlers[index];
            captures[index].RecordingStopped -= stopHandlers[index];
            try { captures[index].StopRecording(); } catch (Exception exception) { firstFailure ??= exception; }
            try { captures[index].Dispose(); } catch (Exception exception) { firstFailure ??= exception; }
        }
        if (firstFailure is not null)
            throw firstFailure;
    }
}
