/*
 * Decides whether performance telemetry may be sent: consent, server support, the activation
 * policy and a signed-in account with its bearer token must all hold. All fields are read and
 * written under one lock, and most changes bump an epoch so callers can compare Epoch values to
 * spot a change. Changed is raised after the lock is released.
 */
namespace RallaLio.Application.Analytics;

public sealed class PerformanceTelemetryPolicy : IPerformanceTelemetryPolicy
{
    private readonly IActivationTelemetryPolicy activationPolicy;
    private readonly object sync;
    private string? account;
    private string? bearer;
    private bool granted;
    private bool supported;
    private long epoch;

    public PerformanceTelemetryPolicy(
        IActivationTelemetryPolicy activation)
    {
        activationPolicy = activation;
        sync = new object();
        supported = true;
    }

    public event EventHandler? Changed;

    public bool IsGranted { get { lock (sync) return granted; } }

    public bool IsEnabled { get { lock (sync) return Enabled; } }

    public long Epoch { get { lock (sync) return epoch; } }

    /// <summary>
    /// The activation policy is read live on each call, so a change there bumps no epoch and raises
    /// no event here.
    /// </summary>
    private bool Enabled =>
        granted && supported &&
        activationPolicy.Enabled && account is not null && bearer is not null;

    public bool IsEnabledFor(string bearer)
    {
        // Ordinal match means a caller still holding an older token gets false once
        // SetActiveAccount swaps it, even for the same account.
        lock (sync) return Enabled &&
            string.Equals(this.bearer, bearer, StringComparison.Ordinal);
    }

    public void SetConsent(bool granted)
    {
        lock (sync)
        {
            // Consent can't be granted without an account and token; for example, SetConsent(true)
            // after Logout stores false and, if already false, returns with no event.
            granted &= account is not null && bearer is not null;
            if (this.granted == granted) return;
            this.granted = granted;
            epoch++;
        }

        // Raised outside the lock, so handlers run without it held.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetActiveAccount(string accountId, string token)
    {
        if (string.IsNullOrWhiteSpace(accountId) ||
            string.IsNullOrWhiteSpace(token))
        {
            // A blank id or token counts as signing out.
            Logout();
            return;
        }

        lock (sync)
        {
            // A new token for the same account only replaces bearer, with no change to consent or
            // epoch.
            if (account == accountId && bearer == token) return;
            // A different account, including the first sign-in from null, resets consent to
            // granted.
            if (account != accountId)
            {
                granted = true;
                epoch++;
            }

            account = accountId;
            bearer = token;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Logout()
    {
        lock (sync)
        {
            account = null;
            bearer = null;
            granted = false;
            // Epoch and Changed advance even when already signed out.
            epoch++;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void DisableForServer()
    {
        lock (sync)
        {
            // One-way: nothing here sets supported back, so repeat calls are silent.
            if (!supported) return;
            supported = false;
            epoch++;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
