/*
 * Sends analytics event batches to the backend API and, when a batch contains performance events,
 * ties the request to the optional performance telemetry policy. The short overload passes in the
 * policy's current epoch. The full overload subscribes to the policy's Changed event, checks
 * consent once before sending, and unsubscribes in finally.
 */
namespace RallaLio.Infrastructure.Analytics;

using RallaLio.Application.Analytics;
using RallaLio.Infrastructure.Http;

public sealed class BackendAnalyticsTransport : IAnalyticsTransport
{
    private readonly BackendApiClient _api;
    private readonly IPerformanceTelemetryPolicy? _performance;
    public BackendAnalyticsTransport(BackendApiClient api, IPerformanceTelemetryPolicy? performance = null)
    {
        _api = api;
        _performance = performance;
    }

    public Task SendBatchAsync(IReadOnlyList<AnalyticsEvent> events, string accessToken, CancellationToken cancellationToken)
    {
        return SendBatchAsync(events, accessToken, _performance?.Epoch, cancellationToken);
    }

    public async Task SendBatchAsync(
        IReadOnlyList<AnalyticsEvent> events,
        string accessToken,
        long? consentEpoch,
        CancellationToken cancellationToken)
    {
        var hasPerformance = events.Any(item => item.IsPerformance);
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancels if the epoch no longer matches the one the batch was sent with, or if the policy
        // is null or not enabled for this token.
        void OnPerformanceChanged(object? sender, EventArgs args)
        {
            var current = _performance;
            if ((current == null
                ? consentEpoch.HasValue
                : current.Epoch != consentEpoch) || _performance?.IsEnabledFor(accessToken) != true)
            {
                // A Changed event raised on another thread can arrive after the linked source is
                // disposed, so that exception is ignored.
                try { requestCancellation.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }
        if (hasPerformance && _performance != null) _performance.Changed += OnPerformanceChanged;
        try
        {
            if (hasPerformance)
            {
                // Runs the same check before sending, so a batch whose consent is already stale
                // throws OperationCanceledException without making a request.
                OnPerformanceChanged(this, EventArgs.Empty);
                requestCancellation.Token.ThrowIfCancellationRequested();
            }
            await _api.SendAnalyticsBatchAsync(new EventBatch<IReadOnlyList<AnalyticsEvent>>(events), accessToken, requestCancellation.Token, hasPerformance, consentEpoch)
                .ConfigureAwait(false);
        }
        finally
        {
            if (hasPerformance && _performance != null) _performance.Changed -= OnPerformanceChanged;
        }
    }
}
