/*
 * Sends requests to the backend over one shared HttpClient. Most calls build a relative request,
 * send it, pass any non-success response to EnsureSuccessAsync and unwrap the JSON "data" envelope
 * into a typed result. When a token is rejected, EnsureSuccessAsync and the analytics path clear
 * the stored token only if it still equals the token that was sent, and then raise SessionExpired.
 * Analytics, the connection-check probe, transcription and message streaming also decide whether
 * to send an X-Performance-Consent header from the telemetry option and the performance policy.
 * Transcription and streaming report progress and failures on the PerformanceAttempt carried by
 * their operation context. Streaming parses server-sent events under a linked timeout.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using RallaLio.Application.Analytics;
using RallaLio.Application.Authentication;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Infrastructure.Configuration;
using Microsoft.Extensions.Options;

namespace RallaLio.Infrastructure.Http;

/// <summary>
/// One instance serves as the general backend client, the social sign-in API and the
/// connection-check API. All three roles share the same HttpClient, token provider, telemetry flag
/// and performance policy.
/// </summary>
public sealed class BackendApiClient : IBackendApiClient, ISocialAuthApi, IPerformanceProbeApi
{
    /// <summary>
    /// Every optional argument defaults to "off". Without telemetry options and a policy, each
    /// consent check below fails, so no consent header is sent and no performance attempt is
    /// tracked.
    /// </summary>
    public BackendApiClient(
        HttpClient httpClient,
        IAccessTokenProvider tokenProvider,
        SseParser sseParser,
        IOptions<ApiOptions>? apiOptions = null,
        ActivationTelemetryOptions? activationTelemetryOptions = null,
        IPerformanceTelemetryPolicy? performancePolicy = null)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        _sseParser = sseParser;
        // Without options, the ApiOptions default of 300 seconds sets the streaming timeout.
        _streamingTimeout = TimeSpan.FromSeconds(
            apiOptions?.Value.StreamingTimeoutSeconds ?? 300);
        // The bool is copied once here, and every consent check in the class reads this field
        // rather than the options object.
        _activationTelemetryEnabled =
            activationTelemetryOptions?.Enabled ?? false;
        _performancePolicy = performancePolicy;

        // Both headers are removed before adding so the version header keeps a single value when
        // the same HttpClient is passed to another instance, because Add would append a second
        // value. Removing the consent default means consent is only ever set on individual
        // requests.
        _httpClient.DefaultRequestHeaders.Remove("X-App-Version");
        _httpClient.DefaultRequestHeaders.Remove("X-Performance-Consent");
        _httpClient.DefaultRequestHeaders.Add("X-App-Version", AppVersion.Current);
        // Accept is added only when it is missing, so building several clients on one HttpClient
        // does not repeat it. The streaming request sets its own Accept value.
        if (!_httpClient.DefaultRequestHeaders.Accept.Any(value => value.MediaType == "application/json"))
        {
            _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }
    }

    /// <summary>
    /// Raised synchronously inside the failing call, before its exception is thrown, and only after
    /// the token provider confirms it cleared the token the server rejected.
    /// </summary>
    public event EventHandler? SessionExpired;

    /// <summary>
    /// The social endpoints go through SendContractAsync, so their paths are checked as relative
    /// and a reply without a non-null data field throws.
    /// </summary>
    public Task<SocialProviderCatalog> GetSocialProvidersAsync(
        CancellationToken cancellationToken) =>
        SendContractAsync<SocialProviderCatalog>(
            HttpMethod.Get,
            "auth/social/providers",
            body: null,
            cancellationToken);

    /// <summary>
    /// Escaping keeps providerId inside one path segment, so "a/b" becomes
    /// "auth/social/a%2Fb/start". Dots are not escaped, so an id of ".." still reaches the ".."
    /// check in CreateContractRequest and throws ArgumentException.
    /// </summary>
    public Task<SocialAuthStartResult> StartSocialAuthAsync(
        string providerId,
        SocialAuthStartRequest request,
        CancellationToken cancellationToken) =>
        SendContractAsync<SocialAuthStartResult>(
            HttpMethod.Post,
            "auth/social/" + Uri.EscapeDataString(providerId) + "/start",
            request,
            cancellationToken);

    /// <summary>
    /// The anonymous member is written as code_verifier so the request body carries that key next
    /// to code.
    /// </summary>
    public Task<AuthResultDto> ExchangeSocialCodeAsync(
        string code,
        string codeVerifier,
        CancellationToken cancellationToken) =>
        SendContractAsync<AuthResultDto>(
            HttpMethod.Post,
            "auth/social/exchange",
            new { code, code_verifier = codeVerifier },
            cancellationToken);

    /// <summary>
    /// Reads the stored token from the provider without any network call.
    /// </summary>
    public ValueTask<string?> GetAuthenticatedTokenAsync(
        CancellationToken cancellationToken) =>
        _tokenProvider.GetAccessTokenAsync(cancellationToken);

    /// <summary>
    /// The request comes from CreateContractRequest, so the path must be relative and any
    /// idempotency key must parse as a GUID. The property pattern below rejects both a null
    /// envelope, such as a JSON null body, and {"data": null}, throwing ApiException instead of
    /// returning null.
    /// </summary>
    public async Task<T> SendContractAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken,
        string? idempotencyKey = null) where T : class
    {
        using var request = CreateContractRequest(method, path, body, idempotencyKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(
            JsonOptions,
            cancellationToken)
            .ConfigureAwait(false) is { Data: { } data }
                ? data
                : throw new ApiException("Backend returned an empty response.");
    }

    /// <summary>
    /// Uses the same path, key and error handling as SendContractAsync, but never reads the body,
    /// so any 2xx status counts as success.
    /// </summary>
    public async Task SendContractWithoutResponseAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken,
        string? idempotencyKey = null)
    {
        using var request = CreateContractRequest(method, path, body, idempotencyKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// The stream is fully parsed before the response is disposed, so the returned JsonDocument
    /// stays usable and the caller owns and must dispose it. Only malformed JSON is mapped to the
    /// protocol_error ApiException. Any valid JSON value, even a bare number, is returned as is.
    /// </summary>
    internal async Task<JsonDocument> SendContractJsonAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken,
        string? idempotencyKey = null)
    {
        using var request = CreateContractRequest(method, path, body, idempotencyKey);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        }
        catch (JsonException error)
        {
            throw new ApiException(
                "Не удалось прочитать ответ сервера. Повторите проверку позже.",
                error: new ApiError(
                    "protocol_error",
                    "Unexpected response structure.",
                    new Dictionary<string, string[]>()),
                innerException: error);
        }
    }

    /// <summary>
    /// Sends a batch under the token it was collected with, not whatever token is current. The
    /// expected token must be non-empty and match the stored token ordinally, otherwise a 401
    /// ApiException is thrown before any request exists. Example: a batch captured under token A
    /// after the user signs in as B has A ≠ B, so it throws "Analytics account changed.".
    /// </summary>
    public async Task SendAnalyticsBatchAsync(
        object body,
        string expectedAccessToken,
        CancellationToken cancellationToken,
        bool performanceConsent = false,
        long? performanceConsentEpoch = null)
    {
        var authenticatedToken =
            await _tokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrEmpty(expectedAccessToken) ||
            !string.Equals(authenticatedToken, expectedAccessToken, StringComparison.Ordinal))
        {
            throw new ApiException(
                "Analytics account changed.",
                (int)HttpStatusCode.Unauthorized);
        }

        using var request = CreateContractRequest(
            HttpMethod.Post,
            "analytics/events/batch",
            body,
            null);
        // The token is set explicitly, and the snapshot option carries the same value for
        // BearerTokenHandler, so this request goes out with the batch's own token.
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", expectedAccessToken);
        request.Options.Set(BearerTokenHandler.AccessTokenSnapshotKey, expectedAccessToken);
        // Consent is checked again right before sending. A batch claiming consent is refused when
        // telemetry is off, when the policy does not enable this token, or when a supplied epoch
        // differs from the policy's current epoch. Example: consent at epoch 3 that was re-granted
        // as epoch 4 gives 3 ≠ 4 and throws. The policy's Epoch is read only after IsEnabledFor
        // returned true, so the policy is non-null there. The OperationCanceledException makes the
        // batch look cancelled rather than rejected.
        if (performanceConsent
            && (!_activationTelemetryEnabled
                || _performancePolicy?.IsEnabledFor(expectedAccessToken) != true
                || (performanceConsentEpoch is { } epoch
                    && _performancePolicy.Epoch != epoch)))
        {
            throw new OperationCanceledException("Performance consent changed before delivery.");
        }
        // A batch without consent is still sent, just without this header.
        if (performanceConsent)
        {
            request.Headers.Add("X-Performance-Consent", "granted");
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // EnsureSuccessAsync already clears the token on a 401 or an expired-authentication body.
        // This catch extends clearing to whatever AnalyticsDeliveryErrors classes as an
        // authentication validation failure. The match check keeps a newer token intact, and the
        // original exception is rethrown either way.
        try
        {
            await EnsureSuccessAsync(response, cancellationToken);
        }
        catch (ApiException error) when (
            AnalyticsDeliveryErrors.IsAuthenticationValidationFailure(error))
        {
            if (await _tokenProvider.ClearAccessTokenIfMatchesAsync(
                    expectedAccessToken,
                    CancellationToken.None))
            {
                SessionExpired?.Invoke(this, EventArgs.Empty);
            }
            throw;
        }

        // Any 2xx status other than 202, such as 200 or 204, is treated as a protocol error, so
        // the batch is not reported as delivered.
        if (response.StatusCode != HttpStatusCode.Accepted)
        {
            throw new ApiException(
                "The analytics endpoint returned an unexpected acknowledgement.",
                error: new ApiError(
                    "protocol_error",
                    "Expected HTTP 202 Accepted from the analytics endpoint.",
                    new Dictionary<string, string[]>()));
        }
    }
    /// <summary>
    /// Limit on transcription audio, 25 × 1024 × 1024 bytes, checked before any request content is
    /// built.
    /// </summary>
    private const int MaximumTranscriptionAudioBytes = 26_214_400;
    /// <summary>
    /// Sent as per_page on paged requests. HasNextPage also uses it as the fallback signal that
    /// another page may exist.
    /// </summary>
    private const int PaginationPageSize = 100;
    /// <summary>
    /// At 100 items per page, this caps a paged listing at 100,000 items before the pagination
    /// ApiException is thrown.
    /// </summary>
    private const int MaximumPaginationPages = 1_000;

    /// <summary>
    /// Shared by every request body and response read, so both directions use the same JSON naming
    /// rules.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = BackendJson.CreateOptions();
    private readonly HttpClient _httpClient;
    private readonly IAccessTokenProvider _tokenProvider;
    private readonly SseParser _sseParser;
    /// <summary>
    /// Applied with CancelAfter before the streaming request is sent, so it limits the whole
    /// stream, including reading every event, not just the wait for headers.
    /// </summary>
    private readonly TimeSpan _streamingTimeout;
    private readonly bool _activationTelemetryEnabled;
    private readonly IPerformanceTelemetryPolicy? _performancePolicy;

    /// <summary>
    /// Convenience overload with no hook before the send.
    /// </summary>
    public Task<PerformanceProbeResult> GetPerformanceProbeAsync(
        string expectedAccessToken,
        CancellationToken cancellationToken) =>
        GetPerformanceProbeAsync(expectedAccessToken, null, cancellationToken);

    /// <summary>
    /// Applies the same account check as analytics, except that a whitespace-only expected token is
    /// also rejected. Missing consent gives a 403 with code performance_consent_required. The
    /// request is built directly rather than through CreateContractRequest, so it has no body and
    /// no path check. requestStarting runs after all checks and header setup, immediately before
    /// SendAsync, so a timer started in it leaves out the local work.
    /// </summary>
    public async Task<PerformanceProbeResult> GetPerformanceProbeAsync(
        string expectedAccessToken,
        Action? requestStarting,
        CancellationToken cancellationToken)
    {
        var accessToken = await _tokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(expectedAccessToken)
            || accessToken != expectedAccessToken)
        {
            throw new ApiException(
                "Performance account changed.",
                (int)HttpStatusCode.Unauthorized);
        }
        if (!_activationTelemetryEnabled
            || _performancePolicy?.IsEnabledFor(expectedAccessToken) != true)
        {
            throw new ApiException(
                "Performance consent is required.",
                (int)HttpStatusCode.Forbidden,
                new ApiError(
                    "performance_consent_required",
                    "Performance consent is required.",
                    new Dictionary<string, string[]>()));
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, "telemetry/ping");
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", expectedAccessToken);
        request.Options.Set(BearerTokenHandler.AccessTokenSnapshotKey, expectedAccessToken);
        request.Headers.Add("X-Performance-Consent", "granted");
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MaxAge = TimeSpan.Zero
        };
        request.Headers.Pragma.ParseAdd("no-cache");
        requestStarting?.Invoke();
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Errors from EnsureSuccessAsync sit outside this try and escape unchanged. Only body
        // problems are turned into the probe protocol error.
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(
                    stream,
                    cancellationToken: cancellationToken);
            // The status must be exactly 200, so other 2xx codes are rejected. The root and data
            // must be objects, probe_id must be a hyphenated "D"-format GUID other than
            // Guid.Empty, and probe_token must be a JSON string.
            if (response.StatusCode != HttpStatusCode.OK ||
                document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("probe_id", out var probeId) ||
                probeId.ValueKind != JsonValueKind.String ||
                !Guid.TryParseExact(probeId.GetString(), "D", out var probeResult) ||
                probeResult == Guid.Empty ||
                !data.TryGetProperty("probe_token", out var probeTokenElement) ||
                probeTokenElement.ValueKind != JsonValueKind.String)
            {
                throw InvalidProbeResponse();
            }
            var probeToken = probeTokenElement.GetString();
            const int MaximumProbeTokenCharacters = 16_384;
            // The token must have 1 to 16,384 characters and must not be whitespace only. A
            // 20,000-character token is rejected even though it parsed.
            if (probeToken is null
                || probeToken.Length is <= 0
                    or > MaximumProbeTokenCharacters
                || string.IsNullOrWhiteSpace(probeToken))
            {
                throw InvalidProbeResponse();
            }
            return new PerformanceProbeResult(probeResult, probeToken);
        }
        catch (JsonException)
        {
            throw InvalidProbeResponse();
        }
    }
    /// <summary>
    /// A new exception is built on each call, so throwing it never shares an instance or its stack
    /// trace.
    /// </summary>
    private static ApiException InvalidProbeResponse() =>
        new(
            "Unexpected connection-check response.",
            error: new ApiError(
                "protocol_error",
                "Unexpected connection-check response.",
                new Dictionary<string, string[]>()));

    private static HttpRequestMessage CreateContractRequest(
        HttpMethod method,
        string path,
        object? body,
        string? idempotencyKey)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            path.StartsWith('/') ||
            path.Contains("..", StringComparison.Ordinal) ||
            Uri.TryCreate(path, UriKind.Absolute, out _))
        {
            throw new ArgumentException("API path must be relative.", nameof(path));
        }

        var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        // Any form that Guid.TryParse accepts, such as 32 digits without hyphens, is sent exactly
        // as given and is not reformatted.
        if (idempotencyKey is not null)
        {
            if (!Guid.TryParse(idempotencyKey, out _))
            {
                throw new ArgumentException(
                    "An idempotency key must be a UUID.",
                    nameof(idempotencyKey));
            }
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        }

        return request;
    }
    /// <summary>
    /// The token is stored only after the response parsed into a result. If PostAsync throws, the
    /// stored token is left unchanged.
    /// </summary>
    public async Task<AuthResultDto> LoginAsync(string email, string password, CancellationToken cancellationToken)
    {
        var result = await PostAsync<AuthResultDto>(
            "auth/login",
            new { email, password },
            cancellationToken);
        await _tokenProvider.SetAccessTokenAsync(result.AccessToken, cancellationToken);
        return result;
    }

    /// <summary>
    /// The X-Registration-Product header is added only when activation telemetry is enabled. As
    /// with login, the token is stored only after a successful response.
    /// </summary>
    public async Task<AuthResultDto> RegisterAsync(
        string email, string password, string passwordConfirmation, CancellationToken cancellationToken)
    {
        var result = await PostAsync<AuthResultDto>(
            "auth/register",
            new { email, password, password_confirmation = passwordConfirmation },
            cancellationToken,
            _activationTelemetryEnabled
                ? request => request.Headers.Add("X-Registration-Product", "assistant")
                : null);
        await _tokenProvider.SetAccessTokenAsync(result.AccessToken, cancellationToken);
        return result;
    }

    public Task<UserDto> GetMeAsync(CancellationToken cancellationToken) =>
        GetAsync<UserDto>("auth/me", cancellationToken);

    /// <summary>
    /// preventCaching adds no-cache and no-store, so a changed subscription is fetched again rather
    /// than served from a cache.
    /// </summary>
    public Task<SubscriptionDto> GetSubscriptionAsync(CancellationToken cancellationToken) =>
        GetAsync<SubscriptionDto>("me/subscription", cancellationToken, preventCaching: true);

    /// <summary>
    /// Returns true for any non-blank stored token without asking the server, so an expired token
    /// still counts.
    /// </summary>
    public async ValueTask<bool> HasStoredAccessTokenAsync(CancellationToken cancellationToken)
    {
        var token = await _tokenProvider.GetAccessTokenAsync(cancellationToken);
        return !string.IsNullOrWhiteSpace(token);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        // Taking the token with CancellationToken.None means the local sign-out cannot be
        // interrupted by the caller. The server request has to carry the taken token explicitly
        // because it is no longer stored.
        var token = await _tokenProvider.TakeAccessTokenAsync(CancellationToken.None);
        // An empty or blank token means there is nothing to revoke, so no request is sent.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "auth/logout");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Options.Set(BearerTokenHandler.AccessTokenSnapshotKey, token);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
        }
        catch (Exception error) when (
            error is ApiException or HttpRequestException or OperationCanceledException)
        {
            // Revocation is best-effort. The local token has already been cleared,
            // so the user can always leave this device.
        }
    }

    /// <summary>
    /// Every page, including the first, carries an explicit page parameter.
    /// </summary>
    public Task<IReadOnlyList<InterviewSessionDto>> GetSessionsAsync(CancellationToken cancellationToken) =>
        GetAllPagesAsync<InterviewSessionDto>(
            page => $"interview-sessions?page={page}&per_page={PaginationPageSize}",
            cancellationToken);

    public Task<InterviewSessionDto> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken) =>
        PostAsync<InterviewSessionDto>("interview-sessions", request, cancellationToken);

    /// <summary>
    /// ApplyOperationHeaders runs inside the configure callback, after the body is set and before
    /// sending. A null operation therefore throws ArgumentNullException without any request being
    /// made. This endpoint gets X-Operation-ID and any previous id, but no origin or mode headers.
    /// The origin value is still validated.
    /// </summary>
    public Task<InterviewSessionDto> CreateSessionAsync(
        CreateSessionRequest request,
        RequestOperationContext? operation,
        CancellationToken cancellationToken) =>
        PostAsync<InterviewSessionDto>(
            "interview-sessions",
            request,
            cancellationToken,
            requestMessage => ApplyOperationHeaders(
                requestMessage,
                operation,
                includeOperationId: true,
                includeInputOrigin: false,
                includeInputMode: false));

    /// <summary>
    /// Sent through HttpClient.DeleteAsync rather than the contract helpers. The id is escaped into
    /// one segment, any 2xx counts as success and the body is ignored.
    /// </summary>
    public async Task DeleteSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.DeleteAsync(
            $"interview-sessions/{Uri.EscapeDataString(sessionId)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Overload without progress reporting.
    /// </summary>
    public Task<AttachmentDto> UploadAttachmentAsync(
        string sessionId,
        byte[] pngBytes,
        CancellationToken cancellationToken) =>
        UploadAttachmentAsync(sessionId, pngBytes, progress: null, cancellationToken);

    /// <summary>
    /// Argument and cancellation checks run before any content is built. The same diagnostics
    /// instance goes into the content and into the request's options, so handlers further down the
    /// pipeline can reach what the content records. The file name comes from the UTC time to the
    /// second.
    /// </summary>
    public async Task<AttachmentDto> UploadAttachmentAsync(
        string sessionId,
        byte[] pngBytes,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(pngBytes);
        cancellationToken.ThrowIfCancellationRequested();

        var diagnostics = new AttachmentUploadDiagnostics(pngBytes.Length);
        using var content = new MultipartFormDataContent();
        using var file = new ProgressByteArrayContent(pngBytes, progress, diagnostics);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        content.Add(file, "file", $"screenshot-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.png");

        using var request = new HttpRequestMessage(
            HttpMethod.Post, $"interview-sessions/{Uri.EscapeDataString(sessionId)}/attachments")
        {
            Content = content
        };
        request.Options.Set(AttachmentUploadDiagnostics.RequestKey, diagnostics);
        using var response = await _httpClient.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken);

        // A missing body or a null data field throws ApiException instead of returning null.
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<AttachmentDto>>(JsonOptions, cancellationToken);
        return envelope?.Data ?? throw new ApiException("Backend returned an empty attachment response.");
    }

    public async Task DeleteAttachmentAsync(string attachmentId, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.DeleteAsync(
            $"attachments/{Uri.EscapeDataString(attachmentId)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// No operation is passed, so no operation headers are added and no performance attempt is
    /// tracked. The consent header can still be added by PreparePerformanceRequestAsync.
    /// </summary>
    public async Task<TranscriptionDto> TranscribeAudioAsync(
        string chatId,
        byte[] wavBytes,
        string? language,
        CancellationToken cancellationToken)
        => await TranscribeAudioCoreAsync(
                chatId,
                wavBytes,
                language,
                operation: null,
                cancellationToken);

    public async Task<TranscriptionDto> TranscribeAudioAsync(
        string chatId,
        byte[] wavBytes,
        string? language,
        RequestOperationContext? operation,
        CancellationToken cancellationToken)
        => await TranscribeAudioCoreAsync(
                chatId,
                wavBytes,
                language,
                operation,
                cancellationToken);

    /// <summary>
    /// Audio must be 1 to 26,214,400 bytes. Language is trimmed and lowercased, so " RU " is sent
    /// as "ru", while "de" throws, and a null or blank language sends no field. An operation must
    /// have User origin and adds X-Operation-ID, any previous id, X-Input-Origin "user" and
    /// X-Request-ID. The attempt is then marked as sent, accepted and voice response, in that
    /// order.
    /// </summary>
    private async Task<TranscriptionDto> TranscribeAudioCoreAsync(
        string chatId,
        byte[] wavBytes,
        string? language,
        RequestOperationContext? operation,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(chatId);
        ArgumentNullException.ThrowIfNull(wavBytes);
        // Both limits are inclusive: 0 bytes and 26,214,401 bytes throw, and 1 byte passes.
        if (wavBytes.Length is > MaximumTranscriptionAudioBytes or <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(wavBytes),
                $"Audio must contain between 1 and {MaximumTranscriptionAudioBytes} bytes.");
        }

        var normalizedLanguage = string.IsNullOrWhiteSpace(language)
            ? null
            : language.Trim().ToLowerInvariant();
        if (normalizedLanguage is not null and not ("ru" or "en"))
        {
            throw new ArgumentOutOfRangeException(
                nameof(language),
                "Language must be either 'ru' or 'en'.");
        }

        using var content = new MultipartFormDataContent();
        using var audio = new ByteArrayContent(wavBytes);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        content.Add(audio, "audio", $"question-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.wav");

        if (normalizedLanguage is not null)
        {
            content.Add(new StringContent(normalizedLanguage), "language");
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"chats/{Uri.EscapeDataString(chatId)}/transcriptions")
        {
            Content = content
        };
        if (operation is not null)
        {
            if (operation.InputOrigin != InputOrigin.User)
            {
                throw new ArgumentException(
                    "Transcription operations must have user input origin.",
                    nameof(operation));
            }

            ApplyOperationHeaders(
                request,
                operation,
                includeOperationId: true,
                includeInputOrigin: true,
                includeInputMode: false);
            // X-Request-ID carries the same "D"-formatted id as X-Operation-ID.
            request.Headers.Add("X-Request-ID", operation.OperationId.ToString("D"));
        }
        // The bearer token and any consent header are attached here, after the operation headers
        // and just before the send. A null result means nothing is tracked, so every later attempt
        // call is skipped through ?..
        var performanceAttempt = await PreparePerformanceRequestAsync(
            request,
            operation,
            cancellationToken);
        try
        {
            performanceAttempt?.MarkRequestSent();
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            performanceAttempt?.MarkAccepted();

            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<TranscriptionDto>>(
                JsonOptions,
                cancellationToken);
            if (envelope?.Data is null)
            {
                throw new ApiException("Backend returned an empty transcription response.");
            }
            performanceAttempt?.MarkVoiceResponse();
            return envelope.Data;
        }
        catch (Exception error)
        {
            RecordPerformanceFailure(performanceAttempt, error, cancellationToken, voice: true);
            throw;
        }
    }

    /// <summary>
    /// A single request whose data holds the whole list, with no paging.
    /// </summary>
    public Task<IReadOnlyList<SkillPackDto>> GetSkillPacksAsync(CancellationToken cancellationToken) =>
        GetListAsync<SkillPackDto>("skill-packs", cancellationToken);

    public Task<IReadOnlyList<AiModelDto>> GetModelsAsync(CancellationToken cancellationToken) =>
        GetListAsync<AiModelDto>("/api/v2/ai/models", cancellationToken);

    public Task<ChatDto> CreateChatAsync(string sessionId, CreateChatRequest request, CancellationToken cancellationToken) =>
        PostAsync<ChatDto>($"interview-sessions/{Uri.EscapeDataString(sessionId)}/chats", request, cancellationToken);

    /// <summary>
    /// The PATCH body holds only title. UpdateChatModelAsync uses the same route with only model.
    /// Both return the chat from the response's data field.
    /// </summary>
    public async Task<ChatDto> UpdateChatTitleAsync(string chatId, string title, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Patch, $"chats/{Uri.EscapeDataString(chatId)}")
        {
            Content = JsonContent.Create(new { title }, options: JsonOptions)
        };
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<ChatDto>>(JsonOptions, cancellationToken))?.Data
            ?? throw new ApiException("Backend returned an empty chat response.");
    }

    public async Task<ChatDto> UpdateChatModelAsync(string chatId, string model, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Patch, $"chats/{Uri.EscapeDataString(chatId)}")
        {
            Content = JsonContent.Create(new { model }, options: JsonOptions)
        };
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<ChatDto>>(JsonOptions, cancellationToken))?.Data
            ?? throw new ApiException("Backend returned an empty chat response.");
    }

    /// <summary>
    /// The POST has no body, so no Content-Type is sent.
    /// </summary>
    public Task<ChatDto> ClearChatContextAsync(
        string chatId,
        CancellationToken cancellationToken) =>
        PostWithoutBodyAsync<ChatDto>(
            $"chats/{Uri.EscapeDataString(chatId)}/clear-context",
            cancellationToken);

    public async Task DeleteChatAsync(string chatId, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.DeleteAsync($"chats/{Uri.EscapeDataString(chatId)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// The id is escaped once, outside the lambda. Page 1 leaves out the page parameter, so chat "a
    /// b" requests "chats/a%20b/messages?per_page=100", and page 2 appends "&amp;page=2".
    /// </summary>
    public Task<IReadOnlyList<MessageDto>> GetMessagesAsync(string chatId, CancellationToken cancellationToken)
    {
        var escapedChatId = Uri.EscapeDataString(chatId);
        return GetAllPagesAsync<MessageDto>(
            page => page == 1
                ? $"chats/{escapedChatId}/messages?per_page={PaginationPageSize}"
                : $"chats/{escapedChatId}/messages?per_page={PaginationPageSize}&page={page}",
            cancellationToken);
    }

    /// <summary>
    /// Each call creates a new operation id with User origin, so a repeated call through this
    /// overload sends a different Idempotency-Key.
    /// </summary>
    public IAsyncEnumerable<SseEvent> StreamMessageAsync(
        string chatId,
        string? content,
        IReadOnlyList<string> attachmentIds,
        CancellationToken cancellationToken) =>
        StreamMessageAsync(
            chatId,
            content,
            attachmentIds,
            new RequestOperationContext(Guid.NewGuid(), InputOrigin.User),
            cancellationToken);

    /// <summary>
    /// As an async iterator, nothing here runs until the first MoveNextAsync. The linked source
    /// cancels on the caller's token or after _streamingTimeout. The request forces HTTP/1.1
    /// exactly and sets Connection: close. The operation id goes out as Idempotency-Key instead of
    /// X-Operation-ID, together with any previous id, the origin and the voice mode. Consent and
    /// auth preparation use the caller's token, not the timeout token.
    /// </summary>
    public async IAsyncEnumerable<SseEvent> StreamMessageAsync(
        string chatId,
        string? content,
        IReadOnlyList<string> attachmentIds,
        RequestOperationContext operation,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(_streamingTimeout);
        var requestCancellationToken = timeoutSource.Token;
        using var request = new HttpRequestMessage(HttpMethod.Post, $"chats/{Uri.EscapeDataString(chatId)}/messages/stream")
        {
            Content = JsonContent.Create(new { content, attachment_ids = attachmentIds }, options: JsonOptions),
            Version = HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
        request.Headers.Accept.Clear();
        request.Headers.Accept.ParseAdd("text/event-stream");
        ApplyOperationHeaders(
            request,
            operation,
            includeOperationId: false,
            includeInputOrigin: true,
            includeInputMode: true);
        request.Headers.Add("Idempotency-Key", operation.OperationId.ToString("D"));
        request.Headers.ConnectionClose = true;
        var performanceAttempt = await PreparePerformanceRequestAsync(
            request,
            operation,
            cancellationToken);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body can be read as
            // events stream in.
            performanceAttempt?.MarkRequestSent();
            response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                requestCancellationToken);
        }
        catch (OperationCanceledException error)
            when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            performanceAttempt?.MarkFailure("failed", "timeout");
            throw CreateStreamingTimeoutException(error);
        }
        catch (Exception error)
        {
            RecordPerformanceFailure(performanceAttempt, error, cancellationToken);
            throw;
        }
        // The response is disposed when the iterator finishes, throws, or is disposed early by the
        // consumer.
        using var ownedResponse = response;
        try
        {
            // The timeout token also bounds buffering of an error body inside EnsureSuccessAsync.
            await EnsureSuccessAsync(response, requestCancellationToken);
            performanceAttempt?.MarkAccepted();
        }
        catch (OperationCanceledException error)
            when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            performanceAttempt?.MarkFailure("failed", "timeout");
            throw CreateStreamingTimeoutException(error);
        }
        catch (Exception error)
        {
            RecordPerformanceFailure(performanceAttempt, error, cancellationToken);
            throw;
        }

        Stream stream;
        try
        {
            stream = await response.Content.ReadAsStreamAsync(requestCancellationToken);
        }
        catch (OperationCanceledException error)
            when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            performanceAttempt?.MarkFailure("failed", "timeout");
            throw CreateStreamingTimeoutException(error);
        }
        catch (Exception error)
        {
            RecordPerformanceFailure(performanceAttempt, error, cancellationToken);
            throw;
        }
        await using (stream)
        {
            await using var enumerator = _sseParser.ParseAsync(stream, requestCancellationToken).GetAsyncEnumerator();
            try
            {
                // C# forbids yield return inside a try that has a catch. Only MoveNextAsync is
                // wrapped in catches, so each event can be yielded from the try-finally.
                while (true)
                {
                    bool hasNext;
                    try
                    {
                        hasNext = await enumerator.MoveNextAsync();
                    }
                    catch (OperationCanceledException error)
                        when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                    {
                        performanceAttempt?.MarkFailure("failed", "timeout");
                        throw CreateStreamingTimeoutException(error);
                    }
                    catch (Exception error)
                    {
                        RecordPerformanceFailure(performanceAttempt, error, cancellationToken);
                        throw;
                    }
                    if (!hasNext)
                    {
                        break;
                    }

                    // The event is observed before it is yielded, so the attempt reflects it even
                    // if the consumer stops right after receiving it.
                    ObservePerformanceSse(performanceAttempt, enumerator.Current);
                    yield return enumerator.Current;
                }
            }
            finally
            {
                // Runs on every exit, including after a stream that already sent completed. It
                // passes cancelled when the caller's token is cancelled, otherwise failed with
                // stream_interrupted, which also covers a timeout-only cancel.
                if (performanceAttempt is not null)
                {
                    performanceAttempt.MarkAiTerminal(
                        cancellationToken.IsCancellationRequested ? "cancelled" : "failed",
                        cancellationToken.IsCancellationRequested ? null : "stream_interrupted");
                }
            }
        }
    }

    /// <summary>
    /// The current stored token is attached as bearer and snapshot whether or not telemetry
    /// applies. Tracking requires telemetry on, a token, a policy that enables that token, and an
    /// attempt epoch equal to the policy's current epoch. A null attempt that passes the other
    /// checks still gets the consent header and is returned as null.
    /// </summary>
    private async Task<PerformanceAttempt?> PreparePerformanceRequestAsync(
        HttpRequestMessage request,
        RequestOperationContext? operation,
        CancellationToken cancellationToken)
    {
        var attempt = operation?.PerformanceAttempt;
        var token = await _tokenProvider.GetAccessTokenAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Options.Set(BearerTokenHandler.AccessTokenSnapshotKey, token);
        }
        if (!_activationTelemetryEnabled
            || string.IsNullOrWhiteSpace(token)
            || _performancePolicy?.IsEnabledFor(token) != true
            || (attempt is not null && attempt.ConsentEpoch != _performancePolicy.Epoch))
        {
            // A suppressed attempt is dropped from tracking. Returning null makes every later Mark
            // call a no-op.
            attempt?.Suppress();
            return null;
        }
        request.Headers.Add("X-Performance-Consent", "granted");
        return attempt;
    }

    /// <summary>
    /// Each event's Data is parsed as JSON. Non-object and malformed payloads are ignored.
    /// replayed: true is noted on any event type. A delta with string text reports whether the text
    /// is non-blank, and completed ends the attempt as completed.
    /// </summary>
    private static void ObservePerformanceSse(PerformanceAttempt? attempt, SseEvent item)
    {
        if (attempt is null)
        {
            return;
        }
        try
        {
            using var document = JsonDocument.Parse(item.Data);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            if (document.RootElement.TryGetProperty("replayed", out var replayed)
                && replayed.ValueKind == JsonValueKind.True)
            {
                attempt.ObserveReplay(true);
            }
            if (item.Event == "delta"
                && document.RootElement.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String)
            {
                attempt.ObserveAiText(!string.IsNullOrWhiteSpace(text.GetString()));
            }
            else if (item.Event == "completed")
            {
                attempt.MarkAiTerminal("completed");
            }
            else if (item.Event == "error")
            {
                var code = document.RootElement.TryGetProperty("code", out var codeElement)
                    && codeElement.ValueKind == JsonValueKind.String
                        ? codeElement.GetString()
                        : null;
                // These codes suppress the attempt, so it records no failure. Other codes map to a
                // reason: provider_timeout gives timeout, provider_unavailable gives
                // provider_error, internal_error gives server_error, and a missing or unlisted
                // code gives unknown.
                if (code is "unauthenticated"
                    or "forbidden"
                    or "access_denied"
                    or "email_not_verified"
                    or "free_limit_reached"
                    or "resource_not_found"
                    or "session_not_active"
                    or "subscription_required"
                    or "day_pass_not_activated"
                    or "generation_in_progress"
                    or "validation_failed"
                    or "idempotency_conflict"
                    or "rate_limit_exceeded"
                    or "message_in_progress")
                {
                    attempt.Suppress();
                    return;
                }
                attempt.MarkAiTerminal(
                    "failed",
                    code is "timeout" or "provider_timeout"
                        ? "timeout"
                        : code is "provider_error" or "provider_unavailable"
                            ? "provider_error"
                            : code is "server_error" or "internal_error"
                                ? "server_error"
                                : "unknown");
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// An ApiException with a status code means the server answered, so it suppresses the attempt.
    /// The exception is voice calls with the three listed codes, which count as accepted and then
    /// failed. Other errors are cancelled when an OperationCanceledException meets a cancelled
    /// caller token, otherwise failed. The reason is timeout for any cancel or a 408
    /// HttpRequestException, network_error for other HttpRequestException or IOException, and
    /// unknown for anything else.
    /// </summary>
    private static void RecordPerformanceFailure(
        PerformanceAttempt? attempt,
        Exception exception,
        CancellationToken cancellationToken,
        bool voice = false)
    {
        if (attempt is null)
        {
            return;
        }
        if (exception is ApiException { StatusCode: not null } apiError)
        {
            if (voice
                && apiError.Error?.Code is "invalid_audio"
                    or "transcription_timeout"
                    or "transcription_provider_unavailable")
            {
                // The server answered with one of these codes, so the attempt is first marked
                // accepted and then failed with the mapped reason.
                attempt.MarkAccepted();
                attempt.MarkFailure(
                    "failed",
                    apiError.Error.Code switch
                    {
                        "invalid_audio" => "invalid_audio",
                        "transcription_timeout" => "timeout",
                        _ => "provider_error"
                    });
                return;
            }
            attempt.Suppress();
            return;
        }
        attempt.MarkFailure(
            exception is OperationCanceledException && cancellationToken.IsCancellationRequested
                ? "cancelled"
                : "failed",
            exception is OperationCanceledException
                || exception is HttpRequestException { StatusCode: HttpStatusCode.RequestTimeout }
                ? "timeout"
                : exception is HttpRequestException or IOException
                    ? "network_error"
                    : "unknown");
    }

    /// <summary>
    /// Returning an HttpRequestException rather than an OperationCanceledException keeps a timeout
    /// from looking like the caller cancelling. Its 408 status makes RecordPerformanceFailure
    /// report timeout.
    /// </summary>
    private static HttpRequestException CreateStreamingTimeoutException(
        OperationCanceledException innerException) =>
        new(
            "The streaming response timed out.",
            innerException,
            HttpStatusCode.RequestTimeout);

    /// <summary>
    /// preventCaching sets no-cache and no-store but no max-age, unlike the probe. A null envelope
    /// or null data throws ApiException.
    /// </summary>
    private async Task<T> GetAsync<T>(
        string path,
        CancellationToken cancellationToken,
        bool preventCaching = false) where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (preventCaching)
        {
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
        }
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(JsonOptions, cancellationToken);
        return envelope?.Data ?? throw new ApiException("Backend returned an empty response.");
    }

    /// <summary>
    /// One request whose data must be a JSON array. An empty array yields an empty list and does
    /// not throw.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetListAsync<T>(string path, CancellationToken cancellationToken) =>
        await GetAsync<IReadOnlyList<T>>(path, cancellationToken);

    /// <summary>
    /// Pages are fetched in order from 1 up to 1,000, and every page must carry data. Items are
    /// collected until HasNextPage returns false. Passing the limit throws and discards everything
    /// collected so far. These GETs go directly through HttpClient without cache headers.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetAllPagesAsync<T>(
        Func<int, string> resolvePath,
        CancellationToken cancellationToken)
    {
        var results = new List<T>();
        for (var page = 1; page <= MaximumPaginationPages; page++)
        {
            using var response = await _httpClient.GetAsync(resolvePath(page), cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            var envelope = await response.Content.ReadFromJsonAsync<PaginationEnvelope<T>>(JsonOptions, cancellationToken);
            var data = envelope?.Data ?? throw new ApiException("Backend returned an empty paginated response.");
            results.AddRange(data);
            if (!HasNextPage(envelope, page, data.Count))
            {
                return results;
            }
        }

        throw new ApiException("Backend pagination exceeded the safe page limit.");
    }

    /// <summary>
    /// The checks run in priority order. meta.last_page greater than 0 decides first: with
    /// last_page 3, page 3 stops. If it is missing or 0, a present links object decides by whether
    /// next is non-blank. Otherwise a full page of 100 items asks for another page, while 37 items
    /// stops.
    /// </summary>
    private static bool HasNextPage<T>(
        PaginationEnvelope<T>? envelope,
        int requestedPage,
        int receivedItemCount)
    {
        if (envelope?.Meta?.LastPage is > 0)
        {
            return requestedPage < envelope.Meta.LastPage.Value;
        }
        if (envelope?.Links is not null)
        {
            return !string.IsNullOrWhiteSpace(envelope.Links.Next);
        }
        // A bounded page-size fallback keeps the client compatible if metadata is ever absent.
        return receivedItemCount == PaginationPageSize;
    }

    /// <summary>
    /// The callback runs after the content is set and before sending, so it can add headers. If it
    /// throws, no request is sent.
    /// </summary>
    private async Task<T> PostAsync<T>(
        string path,
        object body,
        CancellationToken cancellationToken,
        Action<HttpRequestMessage>? configureRequest = null)
        where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        configureRequest?.Invoke(request);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(JsonOptions, cancellationToken);
        return envelope?.Data ?? throw new ApiException("Backend returned an empty response.");
    }

    /// <summary>
    /// Checks that apply whatever the include flags are: operation must be non-null, OperationId
    /// must be non-empty, and PreviousOperationId must be null or non-empty. The previous id header
    /// is sent whenever that id is present.
    /// </summary>
    private static void ApplyOperationHeaders(
        HttpRequestMessage request,
        RequestOperationContext? operation,
        bool includeOperationId,
        bool includeInputOrigin,
        bool includeInputMode)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (operation.OperationId == Guid.Empty)
        {
            throw new ArgumentException("Operation ID must be a non-empty UUID.", nameof(operation));
        }
        if (operation.PreviousOperationId == Guid.Empty)
        {
            throw new ArgumentException(
                "Previous operation ID must be a non-empty UUID.",
                nameof(operation));
        }

        if (includeOperationId)
        {
            request.Headers.Add("X-Operation-ID", operation.OperationId.ToString("D"));
        }
        if (operation.PreviousOperationId is { } previousOperationId)
        {
            request.Headers.Add(
                "X-Previous-Operation-ID",
                previousOperationId.ToString("D"));
        }
        // Unspecified sends no origin header. An undefined enum value throws from the switch when
        // the header is included, and from the else branch when it is not.
        if (includeInputOrigin && operation.InputOrigin != InputOrigin.Unspecified)
        {
            request.Headers.Add("X-Input-Origin", operation.InputOrigin switch
            {
                InputOrigin.User => "user",
                InputOrigin.Demo => "demo",
                InputOrigin.Automatic => "automatic",
                _ => throw new ArgumentOutOfRangeException(
                    nameof(operation),
                    "Unsupported input origin.")
            });
        }
        else if (!Enum.IsDefined(operation.InputOrigin))
        {
            // Invalid client state fails even on endpoints that do not send an origin header.
            throw new ArgumentOutOfRangeException(
                nameof(operation),
                "Unsupported input origin.");
        }

        // Mode is compared ordinally, so only lowercase "voice" passes and "Voice" throws. Voice
        // also requires User origin.
        if (includeInputMode && operation.InputMode is { } inputMode)
        {
            if (!string.Equals(inputMode, "voice", StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Only the 'voice' input mode is supported.",
                    nameof(operation));
            }
            if (operation.InputOrigin != InputOrigin.User)
            {
                throw new ArgumentException(
                    "Voice input mode requires user input origin.",
                    nameof(operation));
            }
            request.Headers.Add("X-Input-Mode", "voice");
        }
    }

    /// <summary>
    /// content: null sends a POST with no body or Content-Type. The result comes from the
    /// response's data field.
    /// </summary>
    private async Task<T> PostWithoutBodyAsync<T>(
        string path,
        CancellationToken cancellationToken) where T : class
    {
        using var response = await _httpClient.PostAsync(path, content: null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var envelope = await response.Content
            .ReadFromJsonAsync<DataEnvelope<T>>(JsonOptions, cancellationToken);
        return envelope?.Data ?? throw new ApiException("Backend returned an empty response.");
    }

    /// <summary>
    /// A 2xx status returns at once and leaves the body unread. Because || stops at the first true
    /// value, a 401 skips reading the payload, and only other failures read it for an
    /// expired-authentication marker.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        // Buffered once, so the expiry check and the exception can both read the error body, even
        // of a streamed response.
        await response.Content.LoadIntoBufferAsync(cancellationToken);
        var tokenExpired = response.StatusCode == HttpStatusCode.Unauthorized
            || BackendErrorEnvelope.RepresentsExpiredAuthentication(
                response.Headers,
                await ReadErrorPayloadAsync(response, cancellationToken));
        // Only the token that was actually sent on this request is cleared, and only while it is
        // still the stored one. A 401 for an older token therefore never signs out a newer
        // session. CancellationToken.None lets the clearing finish even if the caller has already
        // cancelled.
        // An anonymous request sent no token, so there is nothing to clear.
        if (tokenExpired
            && response.RequestMessage?.Headers.Authorization?.Parameter is { } sentToken
            && !string.IsNullOrWhiteSpace(sentToken)
            && await _tokenProvider.ClearAccessTokenIfMatchesAsync(
                sentToken,
                CancellationToken.None))
        {
            SessionExpired?.Invoke(this, EventArgs.Empty);
        }
        // Always throws on failure, so callers can rely on reaching the next line only after a 2xx
        // response.
        throw await ApiException.FromResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns the body text only when it has no content encoding, declares a length of 1 to 8,192
    /// bytes, and has media type exactly application/json. A charset parameter is allowed, but
    /// application/problem+json returns null. Example: a declared Content-Length of 9,000 returns
    /// null without reading anything.
    /// </summary>
    private static async Task<string?> ReadErrorPayloadAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var content = response.Content;
            if (content.Headers.ContentEncoding.Count != 0 ||
                content.Headers.ContentLength is not > 0 ||
                content.Headers.ContentLength > 8 * 1024 ||
                content.Headers.ContentType?.MediaType != "application/json")
            {
                return null;
            }

            await using var stream = await content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            // The buffer is sized to the 8 KiB limit, so it never has to grow for an accepted
            // body.
            using var buffer = new MemoryStream(capacity: 8 * 1024);
            var chunk = new byte[1024];
            while (true)
            {
                var read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                // The declared length is checked again against the bytes actually read, so a body
                // longer than its header claims returns null instead of growing past 8 KiB.
                if (buffer.Length + read > 8 * 1024)
                {
                    return null;
                }
                await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken)
                    .ConfigureAwait(false);
            }
            // An empty body gives null. Otherwise the bytes are decoded as UTF-8 for the expiry
            // check.
            return buffer.Length == 0 ? null : Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (IOException)
        {
            return null;
        }
    }
}
