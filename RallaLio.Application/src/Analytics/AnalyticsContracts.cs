using RallaLio.Application.Contracts;

namespace RallaLio.Application.Analytics;

/// <summary>
/// Product analytics for the signed-in account. Track and TrackPerformance never throw; delivery
/// happens in the background.
/// </summary>
public interface IAnalyticsService : IAsyncDisposable, IDisposable
{
    bool ActivationV2Enabled { get; }

    void Track(AnalyticsEvent analyticsEvent);

    void TrackPerformance(AnalyticsEvent analyticsEvent, long consentEpoch);

    void AuthenticateAccount(string accountId, string token, bool loginCompleted);

    void Logout();

    void RegisterCompletedAnswer(CompletedAnswerMetadata answer);

    void AnswerPresented(string chatId, string assistantMessageId);
}

/// <summary>
/// The durable per-owner queue of events waiting for delivery.
/// </summary>
public interface IAnalyticsEventQueue
{
    Task OpenAsync(string ownerKey, CancellationToken cancellationToken = default);

    Task EnqueueAsync(string ownerKey, AnalyticsEvent item, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AnalyticsEvent>> PeekAsync(string ownerKey, int count = 50,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AnalyticsEvent>> PeekDeliverableAsync(string ownerKey, int count, bool includeV2,
        bool includePerformance, IReadOnlySet<Guid>? excludedIds, CancellationToken cancellationToken = default);

    Task RemoveAsync(string ownerKey, IEnumerable<Guid> ids, CancellationToken cancellationToken = default);

    Task RemovePerformanceAsync(string ownerKey, CancellationToken cancellationToken = default);

    Task RegisterCompletedAnswerAsync(string ownerKey, CompletedAnswerMetadata answer,
        CancellationToken cancellationToken = default);

    Task MarkPresentedAsync(string ownerKey, string chatId, string assistantMessageId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Sends one batch under the account token that produced it.
/// </summary>
public interface IAnalyticsTransport
{
    Task SendBatchAsync(IReadOnlyList<AnalyticsEvent> events, string accessToken, long? consentEpoch,
        CancellationToken cancellationToken);
}

public sealed record PerformanceProbeResult(Guid ProbeId, string ProbeToken);

/// <summary>
/// The consent-gated connection check. requestStarting runs right before the request goes out.
/// </summary>
public interface IPerformanceProbeApi
{
    Task<PerformanceProbeResult> GetPerformanceProbeAsync(string expectedAccessToken, Action? requestStarting,
        CancellationToken cancellationToken);
}

public interface IActivationTelemetryPolicy
{
    bool Enabled { get; }
}

/// <summary>
/// Section ActivationTelemetry. Enabled switches product analytics on; ActivationV2Enabled adds
/// the operation-linked (schema 2) events and performance probes.
/// </summary>
public sealed class ActivationTelemetryOptions : IActivationTelemetryPolicy
{
    public bool Enabled { get; set; }

    public bool ActivationV2Enabled { get; set; }
}
