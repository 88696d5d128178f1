using RallaLio.Application.Analytics;
using RallaLio.Application.Contracts;

namespace RallaLio.Tests.Application;

public sealed class PerformanceTelemetryTests
{
    [Fact]
    public void Policy_is_enabled_only_for_the_active_token_and_each_real_change_bumps_the_epoch()
    {
        var activation = new ActivationTelemetryOptions { Enabled = true };
        var policy = new PerformanceTelemetryPolicy(activation);
        Assert.False(policy.IsEnabled);

        policy.SetActiveAccount("account-1", "token-1");
        var signedIn = policy.Epoch;
        Assert.True(policy.IsEnabledFor("token-1"));
        Assert.False(policy.IsEnabledFor("token-0"));

        policy.SetActiveAccount("account-1", "token-2");
        Assert.Equal(signedIn, policy.Epoch);
        Assert.True(policy.IsEnabledFor("token-2"));

        policy.SetConsent(false);
        Assert.False(policy.IsEnabled);
        Assert.True(policy.Epoch > signedIn);

        policy.Logout();
        policy.SetConsent(true);
        Assert.False(policy.IsGranted);

        activation.Enabled = false;
        policy.SetActiveAccount("account-2", "token-3");
        Assert.False(policy.IsEnabled);
    }

    [Fact]
    public void Server_disable_is_one_way()
    {
        var policy = new PerformanceTelemetryPolicy(new ActivationTelemetryOptions { Enabled = true });
        policy.SetActiveAccount("account-1", "token-1");
        policy.DisableForServer();
        policy.SetActiveAccount("account-2", "token-2");
        Assert.False(policy.IsEnabled);
    }

    [Fact]
    public void Visible_completed_ai_answer_is_measured_once_and_becomes_a_timing_event()
    {
        var attempt = new PerformanceAttempt(PerformanceAttemptKind.AiResponse, consentEpoch: 1, "text");
        var measurements = new List<PerformanceMeasurement>();
        attempt.Finalized += (_, measurement) => measurements.Add(measurement);
        attempt.MarkVisible(true);
        attempt.MarkRequestSent();
        attempt.MarkAccepted();
        attempt.ObserveAiText(true);
        attempt.MarkFirstTextRendered();
        attempt.MarkAiTerminal("completed");
        attempt.MarkUiFinished();
        attempt.MarkUiFinished();

        var measurement = Assert.Single(measurements);
        Assert.Equal("completed", measurement.Outcome);
        Assert.NotNull(measurement.FirstTextRenderedMs);
        var analyticsEvent = measurement.ToEvent(new RequestOperationContext(Guid.NewGuid(), InputOrigin.User), "s1", "c1");
        Assert.True(analyticsEvent.IsPerformance);
        Assert.Equal("ai_response_timing", analyticsEvent.Event);
        Assert.Equal("completed", analyticsEvent.Properties["outcome"]);
    }

    [Fact]
    public void Completed_stream_without_text_counts_as_interrupted()
    {
        var attempt = new PerformanceAttempt(PerformanceAttemptKind.AiResponse, 1);
        PerformanceMeasurement? result = null;
        attempt.Finalized += (_, measurement) => result = measurement;
        attempt.MarkRequestSent();
        attempt.MarkAccepted();
        attempt.MarkAiTerminal("completed");

        Assert.Equal("failed", result?.Outcome);
        Assert.Equal("stream_interrupted", result?.ErrorCode);
    }

    [Fact]
    public void Attempts_never_accepted_or_suppressed_report_nothing()
    {
        var rejected = new PerformanceAttempt(PerformanceAttemptKind.Voice, 1);
        var suppressed = new PerformanceAttempt(PerformanceAttemptKind.Voice, 1);
        var reported = 0;
        rejected.Finalized += (_, _) => reported++;
        suppressed.Finalized += (_, _) => reported++;
        rejected.MarkRequestSent();
        rejected.MarkFailure("failed", "network_error");
        suppressed.MarkRequestSent();
        suppressed.MarkAccepted();
        suppressed.Suppress();
        suppressed.MarkVoiceResponse();

        Assert.Equal(0, reported);
        Assert.True(rejected.IsFinalized);
    }
}
