using System.Text.Json.Serialization;
using RallaLio.Application.Contracts;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Application.Authentication;

public sealed record SocialProvider(string Id, string Name);

public sealed record SocialProviderCatalog(IReadOnlyList<SocialProvider> Providers);

/// <summary>
/// PKCE start of a sign-in with an external provider; the callback returns to redirect_uri.
/// </summary>
public sealed record SocialAuthStartRequest(
    [property: JsonPropertyName("code_challenge")] string CodeChallenge,
    [property: JsonPropertyName("code_challenge_method")] string CodeChallengeMethod,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("redirect_uri")] string RedirectUri,
    [property: JsonPropertyName("app_version")] string? AppVersion);

public sealed record SocialAuthStartResult(
    [property: JsonPropertyName("authorization_url")] Uri AuthorizationUrl,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

/// <summary>
/// The anonymous backend calls of social sign-in. The exchange does not store the token.
/// </summary>
public interface ISocialAuthApi
{
    Task<SocialProviderCatalog> GetSocialProvidersAsync(CancellationToken cancellationToken);

    Task<SocialAuthStartResult> StartSocialAuthAsync(string providerId, SocialAuthStartRequest request,
        CancellationToken cancellationToken);

    Task<AuthResultDto> ExchangeSocialCodeAsync(string code, string codeVerifier, CancellationToken cancellationToken);
}

public enum SocialAuthCallbackStatus
{
    Completed,
    Cancelled,
    Rejected,
    Failed
}

/// <summary>
/// Why a callback link was not used: malformed, answering an earlier attempt, or arriving when no
/// attempt is waiting (or the attempt has expired).
/// </summary>
public enum SocialAuthCallbackRejection
{
    Invalid,
    Superseded,
    NoAttempt
}

public sealed record SocialAuthCallbackResult(
    SocialAuthCallbackStatus Status,
    SocialAuthCallbackRejection? Rejection,
    UserDto? User);

public sealed class SocialAuthException(string code) : Exception($"Social sign-in failed: {code}.")
{
    public string Code { get; } = code;
}

/// <summary>
/// Sign-in through the system browser: one attempt at a time, ended by the rallalio://auth/callback
/// link, a cancel or the attempt lifetime.
/// </summary>
public interface ISocialAuthService
{
    event Action? ExchangeStarting;

    bool IsBrowserReturnConfigured { get; }

    AuthProtocolRegistrationResult TryRegisterBrowserReturn();

    Task<IReadOnlyList<SocialProvider>> GetProvidersAsync(CancellationToken cancellationToken);

    Task BeginAsync(string providerId, string? appVersion, CancellationToken cancellationToken);

    Task<SocialAuthCallbackResult> HandleCallbackAsync(string callbackUri, CancellationToken cancellationToken);

    Task CancelAsync(CancellationToken cancellationToken);
}
