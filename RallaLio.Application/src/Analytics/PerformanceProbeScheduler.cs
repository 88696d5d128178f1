/*
 * Runs network latency probes in the background while the scheduler is active and both the
 * telemetry policy and analytics allow it. At most three probes may start within a rolling
 * fifteen-minute window, only one runs at a time, and a rate-limit cooldown is honoured. TickAsync
 * reserves the slot under the lock, gets a bearer token and calls the probe API. The API is given
 * a callback that records the start time only when the probe actually begins. Deactivation,
 * disposal or a policy change cancels the probe in flight. A policy epoch captured at the start
 * discards any result that finishes after the policy changed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;

namespace RallaLio.Application.Analytics;

/// <summary>At most three probes per rolling 15-minute window while active; older starts are discarded.</summary>
public sealed class PerformanceProbeScheduler : IDisposable
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly IPerformanceProbeApi api;
    private readonly IBackendApiClient account;
    private readonly IPerformanceTelemetryPolicy policy;
    private readonly IAnalyticsService analytics;
    private readonly object sync = new();
    private readonly Queue<long> starts = new();
    private readonly TimeProvider clock;
    private CancellationTokenSource? activeRequest;
    private bool active;
    private bool disposed;
    private TimeSpan cooldown;
    private long cooldownStarted;

    public PerformanceProbeScheduler(IPerformanceProbeApi api, IBackendApiClient account,
        IPerformanceTelemetryPolicy policy, IAnalyticsService analytics, TimeProvider? clock = null)
    {
        this.api = api;
        this.account = account;
        this.policy = policy;
        this.analytics = analytics;
        this.clock = clock ?? TimeProvider.System;
        policy.Changed += HandlePolicyChanged;
    }

    public void SetActive(bool value) { lock (sync) { active = value && !disposed; if (!active) activeRequest?.Cancel(); } }

    private void HandlePolicyChanged(object? sender, EventArgs args) { lock (sync) activeRequest?.Cancel(); }

    public async Task TickAsync()
    {
        CancellationTokenSource? lifetime;
        long epoch;
        lock (sync)
        {
            if (disposed || !active || !policy.IsEnabled || !analytics.ActivationV2Enabled || activeRequest != null) return;
            var now = clock.GetTimestamp();
            while (starts.TryPeek(out var oldest) && clock.GetElapsedTime(oldest, now) >= Window) starts.Dequeue();
            if (starts.Count >= 3 || clock.GetElapsedTime(cooldownStarted, now) < cooldown) return;
            // A non-null activeRequest is the one-at-a-time reservation; it is cleared in finally.
            activeRequest = lifetime = new CancellationTokenSource();
            epoch = policy.Epoch;
        }

        long? started = null;
        var occurredAt = default(DateTimeOffset);
        using var timeout = new CancellationTokenSource(Timeout, clock);
        // The linked token cancels on either the five-second timeout or lifetime cancellation.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, timeout.Token);
        void Finish(Guid id, string outcome, string? token)
        {
            // Nothing is reported unless the start callback ran and the policy still matches the
            // captured epoch.
            if (started is not long began || lifetime.IsCancellationRequested
                || policy.Epoch != epoch || !policy.IsEnabled) return;
            var elapsed = (long)clock.GetElapsedTime(began).TotalMilliseconds;
            // Elapsed times outside 0 to 60 seconds are discarded.
            if (elapsed is < 0 or > 60000) return;
            var analyticsEvent = AnalyticsEventFactory.NetworkProbeMeasured(id, occurredAt, outcome, elapsed,
                "unknown", token);
            analytics.TrackPerformance(analyticsEvent, epoch);
        }
        try
        {
            var bearer = await account.GetAuthenticatedTokenAsync(cancellation.Token).ConfigureAwait(false);
            if (string.IsNullOrEmpty(bearer) || policy.Epoch != epoch || !policy.IsEnabledFor(bearer)) return;
            var result = await api.GetPerformanceProbeAsync(bearer, () =>
            {
                // The callback rechecks state under the lock, so a probe counts toward the window
                // only once it really starts. Only its first invocation records the start.
                lock (sync)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (!active || disposed || policy.Epoch != epoch || !policy.IsEnabledFor(bearer))
                        throw new OperationCanceledException(lifetime.Token);
                    if (started.HasValue) return;
                    started = clock.GetTimestamp();
                    occurredAt = clock.GetUtcNow();
                    starts.Enqueue(started.Value);
                }
            }, cancellation.Token).ConfigureAwait(false);
            Finish(result.ProbeId, "completed", result.ProbeToken);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (OperationCanceledException) { Finish(Guid.NewGuid(), "timeout", null); }
        catch (HttpRequestException) { Finish(Guid.NewGuid(), "network_error", null); }
        catch (ApiException exception)
        {
            // Errors from an outdated epoch are ignored.
            if (policy.Epoch != epoch) return;
            if (exception.StatusCode == 404 || exception.Error?.Code == "performance_disabled") policy.DisableForServer();
            else if (exception.Error?.Code == "performance_consent_required") policy.SetConsent(false);
            else if (exception.StatusCode == 429) lock (sync)
            {
                cooldownStarted = clock.GetTimestamp();
                // The cooldown uses a positive Retry-After when one is given, otherwise one
                // minute.
                cooldown = exception.RetryAfter is { } retry && retry > TimeSpan.Zero ? retry : TimeSpan.FromMinutes(1);
            }
        }
        catch (Exception) { }
        finally { lock (sync) { if (ReferenceEquals(activeRequest, lifetime)) activeRequest = null; lifetime.Dispose(); } }
    }

    public void Dispose()
    {
        // Disposal happens only once. Unsubscribing from the policy happens outside the lock.
        lock (sync) { if (disposed) return; disposed = true; active = false; activeRequest?.Cancel(); }
        policy.Changed -= HandlePolicyChanged;
    }
}
