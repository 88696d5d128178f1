/*
 * Tracking calls on any thread only check the options and consent policy, then post closures to an
 * unbounded single-reader channel; one background loop runs those closures against the durable
 * queue in posting order and then flushes. Each closure is bound to the account id read when it
 * was posted, while a flush uses the account current at flush time. Flushing peeks up to 50
 * deliverable events, sends them with the account token and removes them only after a send that
 * succeeded or was permanently refused. Disposal completes the channel, lets the loop drain it,
 * then allows one flush bounded by two seconds.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;

namespace RallaLio.Application.Analytics;

/// <summary>
/// Queues events for the signed-in account and delivers them in batches of 50 from one background
/// worker: after new work arrives and every 30 seconds. A batch leaves the queue only once the
/// server acknowledged it; network failures, 429 and 5xx keep it for the next round.
/// </summary>
public sealed partial class AnalyticsService : IAnalyticsService
{
    private const int BatchSize = 50;
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FinalFlushTimeout = TimeSpan.FromSeconds(2);

    private readonly IAnalyticsEventQueue queue;
    private readonly IAnalyticsTransport transport;
    private readonly ActivationTelemetryOptions options;
    private readonly IPerformanceTelemetryPolicy policy;
    private readonly TimeProvider clock;
    private readonly ILogger logger;
    /// <summary>
    /// Unbounded, so TryWrite only fails once the writer is completed during disposal; SingleReader
    /// matches the one RunAsync loop.
    /// </summary>
    private readonly Channel<Func<CancellationToken, Task>> work =
        Channel.CreateUnbounded<Func<CancellationToken, Task>>(new() { SingleReader = true });
    private readonly CancellationTokenSource lifetime = new();
    private readonly object sync = new();
    private readonly Task worker;
    /// <summary>
    /// Guarded by sync and replaced as a whole record, so FlushAsync can detect a change of account
    /// by reference.
    /// </summary>
    private Account? account;
    /// <summary>
    /// 0 until DisposeAsync swaps it to 1; Post reads it to stop accepting work.
    /// </summary>
    private int disposed;

    public AnalyticsService(IAnalyticsEventQueue queue, IAnalyticsTransport transport,
        ActivationTelemetryOptions options, IPerformanceTelemetryPolicy policy, TimeProvider? clock = null,
        ILogger<AnalyticsService>? logger = null)
    {
        this.queue = queue;
        this.transport = transport;
        this.options = options;
        this.policy = policy;
        this.clock = clock ?? TimeProvider.System;
        this.logger = logger ?? NullLogger<AnalyticsService>.Instance;
        policy.Changed += HandlePolicyChanged;
        worker = Task.Run(RunAsync);
    }

    public bool ActivationV2Enabled => options.Enabled && options.ActivationV2Enabled;

    public void Track(AnalyticsEvent analyticsEvent)
    {
        // Performance events are refused here whatever their content; they only enter through
        // TrackPerformance with a matching consent epoch.
        if (!options.Enabled || analyticsEvent.IsPerformance) return;
        // Operation-linked events are only collected while activation v2 is on.
        if (analyticsEvent.EventSchemaVersion == 2 && !ActivationV2Enabled) return;
        Enqueue((owner, token) => queue.EnqueueAsync(owner, analyticsEvent, token));
    }

    public void TrackPerformance(AnalyticsEvent analyticsEvent, long consentEpoch)
    {
        // A measurement taken under an older consent is dropped.
        if (!analyticsEvent.IsPerformance || !ActivationV2Enabled || policy.Epoch != consentEpoch ||
            !policy.IsEnabled) return;
        Enqueue((owner, token) => queue.EnqueueAsync(owner, analyticsEvent, token));
    }

    public void AuthenticateAccount(string accountId, string token, bool loginCompleted)
    {
        // Blank ids or tokens are ignored, leaving the previous account and policy in place.
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(token)) return;
        policy.SetActiveAccount(accountId, token);
        var current = new Account(accountId, token);
        lock (sync) account = current;
        // Opening the owner's queue runs on the worker ahead of any work posted later, since the
        // channel is processed in posting order.
        Post(async cancellation =>
        {
            await queue.OpenAsync(accountId, cancellation).ConfigureAwait(false);
            if (loginCompleted && options.Enabled)
                await queue.EnqueueAsync(accountId, AnalyticsEventFactory.Simple("login_completed"), cancellation)
                    .ConfigureAwait(false);
        });
    }

    public void Logout()
    {
        // Already-posted work keeps its captured owner; only later tracking calls are dropped, and
        // FlushAsync stops sending for the old account.
        lock (sync) account = null;
        policy.Logout();
    }

    public void RegisterCompletedAnswer(CompletedAnswerMetadata answer)
    {
        if (!ActivationV2Enabled) return;
        Enqueue((owner, token) => queue.RegisterCompletedAnswerAsync(owner, answer, token));
    }

    public void AnswerPresented(string chatId, string assistantMessageId)
    {
        if (!ActivationV2Enabled) return;
        Enqueue((owner, token) => queue.MarkPresentedAsync(owner, chatId, assistantMessageId, token));
    }

    /// <summary>
    /// Blocks the caller until the worker has stopped and the final flush has ended.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Idempotent: stops the worker, then gives the queue one short last delivery.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; later or concurrent calls return at once, even before
        // the first one has finished.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        policy.Changed -= HandlePolicyChanged;
        work.Writer.TryComplete();
        await lifetime.CancelAsync().ConfigureAwait(false);
        // The worker drains the remaining channel items without a token before it ends, so queued
        // writes reach the queue before the final flush reads it.
        await worker.ConfigureAwait(false);
        // Timed by the injected clock, so a fake TimeProvider controls the two-second limit.
        using var finalFlush = new CancellationTokenSource(FinalFlushTimeout, clock);
        await GuardAsync(FlushAsync, finalFlush.Token).ConfigureAwait(false);
        lifetime.Dispose();
    }

    /// <summary>
    /// Runs queue work for the account signed in when the event was tracked.
    /// </summary>
    private void Enqueue(Func<string, CancellationToken, Task> action)
    {
        string? owner;
        lock (sync) owner = account?.Id;
        // With nobody signed in the event is dropped, not held for a later account.
        if (owner is null) return;
        Post(token => action(owner, token));
    }

    private void Post(Func<CancellationToken, Task> action)
    {
        if (Volatile.Read(ref disposed) == 0) work.Writer.TryWrite(action);
    }

    private void HandlePolicyChanged(object? sender, EventArgs args)
    {
        // Withdrawn consent also withdraws the measurements still waiting in the queue.
        if (policy.IsEnabled) return;
        // Consent being granted needs no work; only a withdrawal triggers removal, and only for
        // the account signed in at that moment.
        Enqueue((owner, token) => queue.RemovePerformanceAsync(owner, token));
    }

    private async Task RunAsync()
    {
        var token = lifetime.Token;
        while (!token.IsCancellationRequested)
        {
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Wakes the loop after 30 seconds even without new work so pending events are
                // retried; that timeout surfaces as a cancellation, which is swallowed below.
                wait.CancelAfter(FlushInterval);
                try
                {
                    await work.Reader.WaitToReadAsync(wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }

            while (work.Reader.TryRead(out var item)) await GuardAsync(item, token).ConfigureAwait(false);
            // Each round drains all posted work before flushing, so events tracked in the same
            // round can ride in its batches.
            if (!token.IsCancellationRequested) await GuardAsync(FlushAsync, token).ConfigureAwait(false);
        }

        // Work posted before disposal still reaches the queue.
        while (work.Reader.TryRead(out var item)) await GuardAsync(item, CancellationToken.None).ConfigureAwait(false);
    }

    private async Task FlushAsync(CancellationToken cancellationToken)
    {
        Account? current;
        lock (sync) current = account;
        if (current is null || !options.Enabled) return;
        var epoch = policy.Epoch;
        // Decided once per flush: performance events are peeked only when consent holds for this
        // exact token, and every batch carries the epoch read before the first send.
        var includePerformance = ActivationV2Enabled && policy.IsEnabledFor(current.Token);
        while (!cancellationToken.IsCancellationRequested)
        {
            var batch = await queue.PeekDeliverableAsync(current.Id, BatchSize, ActivationV2Enabled,
                includePerformance, null, cancellationToken).ConfigureAwait(false);
            if (batch.Count == 0) return;
            try
            {
                // The consent epoch goes along only when the batch holds at least one performance
                // event.
                await transport.SendBatchAsync(batch, current.Token,
                    batch.Any(item => item.IsPerformance) ? epoch : null, cancellationToken).ConfigureAwait(false);
            }
            catch (ApiException exception) when (exception.StatusCode is 400 or 413 or 422 &&
                !AnalyticsDeliveryErrors.IsAuthenticationValidationFailure(exception))
            {
                // The server will never take this batch; keeping it would block every later event.
                LogBatchRejected(logger, batch.Count, exception.StatusCode.Value, exception.Error?.Code);
            }

            // Reached after success or a permanent rejection; any other exception leaves the batch
            // queued and ends the flush through GuardAsync.
            await queue.RemoveAsync(current.Id, batch.Select(item => item.ClientEventId), cancellationToken)
                .ConfigureAwait(false);
            // Stops when the signed-in account changed during the send, so the next flush uses the
            // new account's id and token.
            lock (sync) if (!ReferenceEquals(account, current)) return;
        }
    }

    private async Task GuardAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        try
        {
            await action(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or IOException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only the exception type name is logged, at debug level, and the worker loop keeps
            // running.
            LogDeliveryFailure(logger, exception.GetType().Name);
        }
    }

    private sealed record Account(string Id, string Token);

    [LoggerMessage(EventId = 4101, Level = LogLevel.Debug, Message = "Analytics delivery postponed: {ErrorType}")]
    private static partial void LogDeliveryFailure(ILogger logger, string errorType);

    [LoggerMessage(EventId = 4102, Level = LogLevel.Warning,
        Message = "Analytics batch of {Count} events rejected with {StatusCode} ({Code})")]
    private static partial void LogBatchRejected(ILogger logger, int count, int statusCode, string? code);
}
