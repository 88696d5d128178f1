/*
 * Runs one browser-based PKCE sign-in attempt at a time. BeginAsync makes a random verifier and
 * state, records them as the pending attempt, asks the backend for an authorization URL and opens
 * it in the browser. HandleCallbackAsync checks the returned link against that attempt under the
 * same lock, consumes it, and exchanges the code with the stored verifier before storing the
 * access token. The shared state is pending plus a bounded queue of superseded states, changed
 * only under sync; a newer Begin or a Cancel moves the old state into that queue so its late
 * callback is reported as superseded rather than invalid.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Application.Authentication;

/// <summary>
/// Social sign-in through the system browser with PKCE. One attempt is pending at a time: a new
/// Begin supersedes the previous one, and the callback link must carry the pending attempt's
/// state. A completed exchange stores the access token, because the exchange call itself does not.
/// </summary>
public sealed class SocialAuthService(
    ISocialAuthApi api,
    IExternalBrowserService browser,
    IAuthProtocolRegistration protocolRegistration,
    IAccessTokenProvider tokenProvider,
    TimeProvider? clock = null) : ISocialAuthService
{
    /// <summary>
    /// Sent as the redirect target of the start request; TryParseCallback checks the same scheme,
    /// host and path on its own, so a change here must be mirrored there.
    /// </summary>
    public const string RedirectUri = "rallalio://auth/callback";

    /// <summary>
    /// Upper bound on how long a pending attempt accepts its callback; BeginAsync may shorten it to
    /// the server's ExpiresAt but never lengthens it.
    /// </summary>
    public static TimeSpan AttemptLifetime { get; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Longer callback strings are rejected before Uri parsing is attempted.
    /// </summary>
    private const int MaximumCallbackLength = 4096;
    /// <summary>
    /// Only the newest 16 superseded states are remembered; a callback for an older one falls
    /// through to the pending checks and comes back as NoAttempt or Invalid.
    /// </summary>
    private const int MaximumSupersededStates = 16;
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Guards pending and supersededStates; no await happens while it is held.
    /// </summary>
    private readonly object sync = new();
    private readonly Queue<string> supersededStates = new();
    /// <summary>
    /// The one attempt whose callback can still be accepted; null after consumption, expiry, a
    /// failed start or supersession.
    /// </summary>
    private Attempt? pending;

    /// <summary>
    /// Raised synchronously just before the code exchange, after the link has been validated and
    /// the attempt consumed; never raised for rejected, cancelled or failed callbacks.
    /// </summary>
    public event Action? ExchangeStarting;

    public bool IsBrowserReturnConfigured => protocolRegistration.IsRegisteredForCurrentApplication();

    public AuthProtocolRegistrationResult TryRegisterBrowserReturn() =>
        protocolRegistration.TryRegisterForCurrentApplication();

    /// <summary>
    /// A null provider list in the response becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SocialProvider>> GetProvidersAsync(CancellationToken cancellationToken) =>
        (await api.GetSocialProvidersAsync(cancellationToken).ConfigureAwait(false)).Providers ?? [];

    /// <summary>
    /// The attempt becomes pending before the start request, so a Begin or Cancel that runs during
    /// the request supersedes it and this call then throws OperationCanceledException instead of
    /// opening the browser.
    /// </summary>
    public async Task BeginAsync(string providerId, string? appVersion, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        // The browser can only come back to this copy of the app once the link scheme is ours.
        if (!IsBrowserReturnConfigured) throw new SocialAuthException("social_auth_setup_required");
        // Both tokens are 32 random bytes in unpadded base64url, which gives 43 characters each.
        var verifier = RandomToken();
        var state = RandomToken();
        // S256 challenge: base64url of the SHA-256 of the verifier's ASCII bytes; only the
        // challenge is sent now, the verifier goes out later with the code.
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var attempt = new Attempt(state, verifier, clock.GetUtcNow() + AttemptLifetime);
        lock (sync)
        {
            Supersede();
            pending = attempt;
        }

        SocialAuthStartResult result;
        try
        {
            result = await api.StartSocialAuthAsync(providerId,
                new SocialAuthStartRequest(challenge, "S256", state, RedirectUri, appVersion),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, cancellation included, drops the attempt only if it is still the
            // pending one, so a newer attempt started meanwhile is left intact; the exception is
            // rethrown unchanged.
            Clear(attempt);
            throw;
        }

        // The server may omit State, but an echoed one must equal ours, and the URL must be
        // absolute http or https before it reaches the browser; otherwise the attempt is cleared
        // and a generic unavailable error is thrown.
        if ((result.State is not null && result.State != state) ||
            result.AuthorizationUrl is not { IsAbsoluteUri: true } url || url.Scheme is not ("https" or "http"))
        {
            Clear(attempt);
            throw new SocialAuthException("social_auth_unavailable");
        }

        lock (sync)
        {
            // A later Begin or a Cancel while the start request ran wins over this attempt.
            if (!ReferenceEquals(pending, attempt)) throw new OperationCanceledException(cancellationToken);
            // Only an earlier server expiry is taken: with a local limit of now plus 10 minutes
            // and a server ExpiresAt of now plus 5, the callback is accepted for 5 minutes; a
            // server value of now plus 20 leaves 10.
            if (result.ExpiresAt is { } expiresAt && expiresAt < attempt.ExpiresAt)
                pending = attempt with { ExpiresAt = expiresAt };
        }

        // Opened outside the lock, after the attempt is final.
        browser.Open(url);
    }

    public async Task<SocialAuthCallbackResult> HandleCallbackAsync(string callbackUri,
        CancellationToken cancellationToken)
    {
        // A malformed link is rejected without touching the pending attempt, so a bad link cannot
        // cancel a real sign-in.
        if (!TryParseCallback(callbackUri, out var query)) return Rejected(SocialAuthCallbackRejection.Invalid);
        var state = query.GetValueOrDefault("state");
        Attempt attempt;
        lock (sync)
        {
            // Checked first so that a late callback of a replaced attempt is told apart from a
            // mismatched one.
            if (state is not null && supersededStates.Contains(state))
                return Rejected(SocialAuthCallbackRejection.Superseded);
            // An expired attempt is discarded here, by the first callback that arrives after its
            // ExpiresAt.
            if (pending is null || clock.GetUtcNow() >= pending.ExpiresAt)
            {
                pending = null;
                return Rejected(SocialAuthCallbackRejection.NoAttempt);
            }

            // A missing or mismatched state leaves the pending attempt in place, so the genuine
            // callback can still arrive.
            if (!string.Equals(state, pending.State, StringComparison.Ordinal))
                return Rejected(SocialAuthCallbackRejection.Invalid);
            attempt = pending;
            // The link is used once: a repeated callback finds no attempt.
            pending = null;
        }

        // A provider error consumes the attempt and wins over a code in the same link;
        // access_denied maps to Cancelled, any other error to Failed.
        if (query.GetValueOrDefault("error") is { } error)
            return new(error == "access_denied" ? SocialAuthCallbackStatus.Cancelled : SocialAuthCallbackStatus.Failed,
                null, null);
        // A link with neither an error nor a non-empty code is Invalid, and since the attempt is
        // already consumed the user has to begin again.
        if (query.GetValueOrDefault("code") is not { Length: > 0 } code)
            return Rejected(SocialAuthCallbackRejection.Invalid);

        ExchangeStarting?.Invoke();
        // Sends the code with the verifier kept since Begin; if this or storing the token throws,
        // the exception propagates and the attempt stays consumed.
        var result = await api.ExchangeSocialCodeAsync(code, attempt.Verifier, cancellationToken)
            .ConfigureAwait(false);
        await tokenProvider.SetAccessTokenAsync(result.AccessToken, cancellationToken).ConfigureAwait(false);
        return new(SocialAuthCallbackStatus.Completed, null, result.User);
    }

    /// <summary>
    /// Only supersedes the pending attempt, so its callback is reported as Superseded and a
    /// BeginAsync still awaiting its start request throws OperationCanceledException.
    /// </summary>
    public Task CancelAsync(CancellationToken cancellationToken)
    {
        lock (sync) Supersede();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepts only rallalio://auth/callback with a query: no user info, port or fragment, no
    /// control characters, at most 4096 characters. Repeated parameters make the link invalid.
    /// </summary>
    private static bool TryParseCallback(string value, out Dictionary<string, string> query)
    {
        // Created up front so the out parameter is never null, even when the link is rejected.
        query = new(StringComparer.Ordinal);
        // Host is compared case-insensitively while scheme and path are compared exactly; the raw
        // string is also searched for '#' besides the parsed Fragment.
        if (string.IsNullOrEmpty(value) || value.Length > MaximumCallbackLength || value.Any(char.IsControl) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "rallalio" ||
            !string.Equals(uri.Host, "auth", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath != "/callback" ||
            !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 || value.Contains('#'))
            return false;
        // Pairs split on '&' with empty segments skipped, each on its first '=' only: 'code=a=b'
        // yields code 'a=b', and a bare 'code' yields an empty value. Uri.UnescapeDataString
        // leaves '+' as it is.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            // A duplicate key after unescaping makes TryAdd fail and rejects the whole link, so
            // two state values cannot be mixed.
            if (!query.TryAdd(Uri.UnescapeDataString(parts[0]), parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : ""))
                return false;
        }

        // A link whose query holds only separators has no parameters and is rejected.
        return query.Count > 0;
    }

    private static SocialAuthCallbackResult Rejected(SocialAuthCallbackRejection rejection) =>
        new(SocialAuthCallbackStatus.Rejected, rejection, null);

    /// <summary>
    /// The caller must hold sync.
    /// </summary>
    private void Supersede()
    {
        if (pending is null) return;
        supersededStates.Enqueue(pending.State);
        while (supersededStates.Count > MaximumSupersededStates) supersededStates.Dequeue();
        pending = null;
    }

    /// <summary>
    /// Takes the lock itself, so it is called outside sync; it clears only the attempt it was
    /// given.
    /// </summary>
    private void Clear(Attempt attempt)
    {
        lock (sync) if (ReferenceEquals(pending, attempt)) pending = null;
    }

    private static string RandomToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// ExpiresAt is set once in Begin and lowered only by replacing the record with a copy.
    /// </summary>
    private sealed record Attempt(string State, string Verifier, DateTimeOffset ExpiresAt);
}
