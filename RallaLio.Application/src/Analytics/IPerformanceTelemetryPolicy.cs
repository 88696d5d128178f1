/*
 * Contract for gating performance telemetry on user consent, the active account and its token, and
 * server support, with an epoch counter and a change event.
 */
namespace RallaLio.Application.Analytics;

public interface IPerformanceTelemetryPolicy
{
    bool IsGranted { get; }

    bool IsEnabled { get; }

    long Epoch { get; }

    event EventHandler? Changed;

    bool IsEnabledFor(string bearer);

    void SetConsent(bool granted);

    void SetActiveAccount(string accountId, string token);

    void Logout();

    void DisableForServer();
}
