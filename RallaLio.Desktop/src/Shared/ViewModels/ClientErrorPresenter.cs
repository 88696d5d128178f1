/*
 * Maps failures from API calls, network requests and audio capture to localized texts for the
 * views, and for API and connection failures also sends an operation_failed analytics event before
 * choosing the text. FormatApiError is the central path. It tracks the error, picks a text by HTTP
 * status, and then lets FormatErrorCode replace that text when the server sent a known error code.
 * FormatTranscriptionError and FormatHistoryLoadError route into FormatApiError or
 * FormatConnectionError. The login and audio-capture formatters are static and report nothing.
 */
using RallaLio.Application.Analytics;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// Turns API, connection and capture failures into the localized texts the views show, and reports
/// product errors to analytics. Callers may pass the fallback either localized or as the Russian
/// source text; it is localized here.
/// </summary>
public sealed class ClientErrorPresenter(IAnalyticsService? analytics)
{
    /// <summary>
    /// Shared by the 402 status branch and by the subscription-related server codes, so both give
    /// the same text; it is rebuilt on every read, so it follows the current interface language.
    /// </summary>
    public static string SubscriptionRequiredMessage => UiText.Get(
        "Для этого действия нужна активная подписка. Оформите её в личном кабинете.");

    /// <summary>
    /// Read through UiText on each access, so the text matches the language in effect at that
    /// moment.
    /// </summary>
    public static string ServiceConnectionMessage => UiText.Get(
        "Не удалось связаться с сервисом. Проверьте подключение к интернету и попробуйте ещё раз.");

    /// <summary>
    /// Tracks first, then resolves the text in two layers: status, then server code.
    /// </summary>
    public string FormatApiError(
        ApiException exception,
        string fallback,
        string operation = "request",
        RequestOperationContext? telemetry = null)
    {
        // Tracking comes before the text is chosen, so every API failure formatted here is
        // reported, 401 included. Auth is passed as false, so the operation name never gets the
        // auth_ prefix on this path.
        TrackProductError(exception, operation, false, telemetry);
        // 401 is decided outside FormatErrorCode, so an expired login wins over any server code.
        // For every other status the status text is only the fallback handed to FormatErrorCode,
        // and a known code replaces it. Example: status 429 with code "validation_failed" gives
        // the validation text, not the rate-limit text. Status 418 with no code falls through both
        // switches to the caller's fallback.
        return exception.StatusCode switch
        {
            401 => UiText.Get("Время входа истекло. Войдите снова."),
            _ => FormatErrorCode(exception.Error?.Code, exception.StatusCode switch
            {
                402 => SubscriptionRequiredMessage,
                403 => UiText.Get("Это действие недоступно для вашего аккаунта."),
                404 => UiText.Get("Данные не найдены. Обновите страницу и попробуйте ещё раз."),
                413 => UiText.Get("Файл слишком большой."),
                429 => UiText.Get("Слишком много запросов. Подождите немного и попробуйте снова."),
                >= 500 => UiText.Get("Сервис временно недоступен. Попробуйте позже."),
                _ => UiText.Relocalize(fallback)
            })
        };
    }

    /// <summary>
    /// A network failure has no status or server code, so the text is always the caller's fallback;
    /// the auth flag only changes the analytics operation name.
    /// </summary>
    public string FormatConnectionError(
        HttpRequestException exception,
        string fallback,
        string operation = "request",
        bool auth = false,
        RequestOperationContext? telemetry = null)
    {
        TrackProductError(exception, operation, auth, telemetry);
        return UiText.Relocalize(fallback);
    }

    /// <summary>
    /// Audio the server rejected as invalid gets the re-record hint at once and is not tracked.
    /// Other failures go through FormatApiError. The operation name is "transcription" only when a
    /// telemetry context is passed, and "request" otherwise.
    /// </summary>
    public string FormatTranscriptionError(ApiException exception, RequestOperationContext? operation = null) =>
        exception.Error?.Code is "invalid_audio" or "validation_failed"
            ? UiText.Get("Не удалось распознать запись. Попробуйте записать ещё раз.")
            : FormatApiError(
                exception,
                UiText.Get("Не удалось распознать речь. Попробуйте ещё раз."),
                operation is null ? "request" : "transcription",
                operation);

    /// <summary>
    /// Only ApiException and HttpRequestException are formatted and tracked; any other exception
    /// gets the generic history text with no analytics event.
    /// </summary>
    public string FormatHistoryLoadError(Exception exception) => exception switch
    {
        ApiException api => FormatApiError(api, UiText.Get("Не удалось загрузить историю чата. Попробуйте ещё раз.")),
        HttpRequestException http => FormatConnectionError(
            http,
            UiText.Get("Не удалось загрузить историю чата. Проверьте подключение к интернету и попробуйте ещё раз.")),
        _ => UiText.Get("Не удалось загрузить историю чата. Попробуйте ещё раз.")
    };

    /// <summary>
    /// Known server codes get their own text; any other code falls back to the given text.
    /// </summary>
    public static string FormatErrorCode(string? code, string fallback) => code switch
    {
        "subscription_required" or "free_limit_reached" or "day_pass_not_activated" => SubscriptionRequiredMessage,
        "email_not_verified" => UiText.Get("Подтвердите адрес электронной почты, чтобы продолжить."),
        "session_not_active" => UiText.Get("Сессия больше не активна. Вернитесь к списку сессий и откройте её снова."),
        "generation_in_progress" or "message_in_progress" => UiText.Get("Предыдущий ответ ещё формируется. Дождитесь его и попробуйте снова."),
        "rate_limit_exceeded" => UiText.Get("Слишком много запросов. Подождите немного и попробуйте снова."),
        "validation_failed" => UiText.Get("Проверьте введённые данные и попробуйте ещё раз."),
        "transcription_timeout" => UiText.Get("Распознавание заняло слишком много времени. Попробуйте ещё раз."),
        "transcription_provider_unavailable" => UiText.Get("Распознавание речи временно недоступно. Попробуйте позже."),
        _ => UiText.Relocalize(fallback)
    };

    /// <summary>
    /// Wrong credentials are 422 (validation_failed / invalid_credentials); the e-mail check and the
    /// rate limit get their own texts.
    /// </summary>
    public static string FormatLoginError(ApiException exception) => exception.Error?.Code switch
    {
        "email_not_verified" => UiText.Get("Подтвердите адрес электронной почты и войдите снова."),
        "rate_limit_exceeded" => UiText.Get("Слишком много попыток входа. Подождите немного и попробуйте снова."),
        _ when exception.StatusCode == 429 => UiText.Get("Слишком много попыток входа. Подождите немного и попробуйте снова."),
        _ when exception.StatusCode is 401 or 422 => UiText.Get("Неверный email или пароль."),
        _ when exception.StatusCode >= 500 => UiText.Get("Сервис временно недоступен. Попробуйте позже."),
        _ => UiText.Get("Не удалось войти. Попробуйте ещё раз.")
    };

    /// <summary>
    /// Static and without side effects; on macOS a permission refusal gets the platform text. For
    /// DeviceUnavailable only Microphone gets the microphone text, so SystemAudio and
    /// MicrophoneAndSystemAudio both get the system-audio text.
    /// </summary>
    public static string FormatAudioCaptureError(AudioCaptureException exception, AudioCaptureSource source) =>
        exception.Reason switch
        {
            AudioCaptureFailureReason.PermissionDenied => OperatingSystem.IsMacOS()
                ? PlatformUiText.MacAudioPermission
                : UiText.Get("Нет доступа к микрофону. Разрешите доступ в настройках системы и повторите запись."),
            AudioCaptureFailureReason.NoInputDevice => UiText.Get("Микрофон не найден. Подключите микрофон и повторите запись."),
            AudioCaptureFailureReason.NoOutputDevice => UiText.Get("Устройство вывода звука не найдено."),
            AudioCaptureFailureReason.DeviceUnavailable => source == AudioCaptureSource.Microphone
                ? UiText.Get("Микрофон недоступен. Выберите другой микрофон в настройках.")
                : UiText.Get("Системный звук недоступен. Выберите другое устройство в настройках."),
            AudioCaptureFailureReason.UnsupportedSource => UiText.Get("Этот источник звука не поддерживается на этом компьютере."),
            _ => UiText.Get("Не удалось записать звук. Попробуйте ещё раз.")
        };

    /// <summary>
    /// Reports a failure as an operation_failed event with the error code and the operation name.
    /// </summary>
    public void TrackProductError(
        Exception exception,
        string operation,
        bool auth = false,
        RequestOperationContext? telemetry = null)
    {
        // The analytics code prefers the server's error code. An ApiException without one becomes
        // http_ plus the status (for example http_503), or api_error when no status is set. A
        // cancellation is recorded as timeout.
        var code = exception switch
        {
            ApiException api => api.Error?.Code ?? (api.StatusCode is { } status ? "http_" + status : "api_error"),
            HttpRequestException => "network_error",
            OperationCanceledException => "timeout",
            _ => "unknown_error"
        };
        // With no analytics service nothing is sent. With auth set, operation "request" is
        // reported as "auth_request"; the telemetry context is passed alongside, unchanged.
        analytics?.Track(AnalyticsEventFactory.Error(
            AnalyticsEventName.OperationFailed,
            code,
            auth ? "auth_" + operation : operation,
            operation: telemetry));
    }
}
