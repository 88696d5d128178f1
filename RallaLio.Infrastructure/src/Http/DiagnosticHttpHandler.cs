/*
 * Wraps each outgoing HTTP call to time it and log how it ended. Successes are logged as
 * information, error status codes as warnings, and cancellations and transport failures are logged
 * before the exception is rethrown. Analytics and telemetry paths get one compact
 * information-level event instead of the usual failure events. The outcome and the X-Request-ID
 * header are captured in locals for the finally block. That block reports attachment upload
 * timings whenever the request carries upload diagnostics in its options.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace RallaLio.Infrastructure.Http;

internal sealed partial class DiagnosticHttpHandler(
    ILogger<DiagnosticHttpHandler> logger)
    : DelegatingHandler
{
    private readonly ILogger<DiagnosticHttpHandler> _logger = logger;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var startedAt = Stopwatch.GetTimestamp();
        var method = request.Method.Method;
        // The path drops any query string. If the URI is null, the fallback is "<unknown>".
        var path = request.RequestUri?.IsAbsoluteUri is true
            ? request.RequestUri.AbsolutePath
            : request.RequestUri?.OriginalString.Split('?', 2)[0] ?? "<unknown>";
        // These suffixes are matched case-sensitively, unlike the case-insensitive matching in
        // BearerTokenHandler.
        var telemetryRequest = path.EndsWith(
                "/analytics/events",
                StringComparison.Ordinal)
            || path.EndsWith(
                "/analytics/events/batch",
                StringComparison.Ordinal)
            || path.EndsWith(
                "/telemetry/ping",
                StringComparison.Ordinal);
        string? uploadRequestId = null;
        // This value stays in place for a failure caught by the second catch, including a timeout.
        // Only the first catch and a received response overwrite it.
        var uploadOutcome = "transport_failure";

        try
        {
            var response = await base.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            var milliseconds = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
            // If the header has several values, only the first is logged. If it is missing, the
            // request ID is null.
            var requestId = response.Headers.TryGetValues(
                    "X-Request-ID",
                    out var values)
                ? values.FirstOrDefault()
                : null;

            uploadRequestId = requestId;
            // The upload outcome is the numeric status as text, for example 404 becomes "404".
            uploadOutcome =
                ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);

            // IsSuccessStatusCode covers 200 to 299. Any other status, such as 500, is logged as a
            // warning through RequestFailed.
            if (response.IsSuccessStatusCode)
            {
                RequestCompleted(
                    _logger,
                    method,
                    path,
                    (int)response.StatusCode,
                    milliseconds,
                    requestId);
            }
            else
            {
                RequestFailed(
                    _logger,
                    method,
                    path,
                    (int)response.StatusCode,
                    milliseconds,
                    requestId);
            }

            return response;
        }
        catch (OperationCanceledException ex)
            when (cancellationToken.IsCancellationRequested)
        {
            // This branch applies only when the caller's own token was cancelled, and both of its
            // logs are skipped unless information logging is enabled.
            uploadOutcome = "canceled";
            var milliseconds = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
            if (_logger.IsEnabled(LogLevel.Information))
            {
                if (telemetryRequest)
                    TelemetryTransportFailure(
                        _logger,
                        path,
                        "cancelled",
                        milliseconds);
                else
                    RequestCanceled(
                        _logger,
                        ex,
                        method,
                        path,
                        milliseconds);
            }
            // A bare throw rethrows the original exception with its stack trace intact after
            // logging.
            throw;
        }
        catch (Exception ex)
            when (ex is HttpRequestException or OperationCanceledException)
        {
            // A cancellation the caller didn't request ends up here and is labelled "timeout" for
            // telemetry paths. An HttpRequestException is labelled "network_error".
            var milliseconds = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
            if (telemetryRequest)
            {
                TelemetryTransportFailure(
                    _logger,
                    path,
                    ex is OperationCanceledException
                        ? "timeout"
                        : "network_error",
                    milliseconds);
            }
            else
            {
                RequestTransportFailure(
                    _logger,
                    ex,
                    method,
                    path,
                    milliseconds);
            }
            throw;
        }
        finally
        {
            // The finally block runs for responses and for both rethrown failure paths.
            if (_logger.IsEnabled(LogLevel.Information) &&
                request.Options.TryGetValue(
                    AttachmentUploadDiagnostics.RequestKey,
                    out var diagnostics))
            {
                // The total is measured after the outcome has been logged, so HttpMs includes that
                // logging time.
                var totalMilliseconds = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;

                AttachmentUploadCompleted(
                    _logger,
                    diagnostics.FileBytes,
                    diagnostics.WrittenBytes,
                    diagnostics.FileWriteMilliseconds,
                    diagnostics.AfterFileWriteMilliseconds,
                    totalMilliseconds,
                    uploadOutcome,
                    uploadRequestId);
            }
        }
    }

    /// <summary>
    /// This event is logged at Information level even for failures, so telemetry transport problems
    /// don't raise warnings.
    /// </summary>
    [LoggerMessage(
        EventId = 2006,
        Level = LogLevel.Information,
        Message = "Telemetry HTTP {Path} ended with {Code} " +
            "after {ElapsedMilliseconds:F0} ms")]
    private static partial void TelemetryTransportFailure(
        ILogger logger,
        string path,
        string code,
        double elapsedMilliseconds);

    /// <summary>
    /// The F0 format rounds each millisecond value to a whole number in the message.
    /// </summary>
    [LoggerMessage(
        EventId = 2005,
        Level = LogLevel.Information,
        Message = "Attachment upload: FileBytes={FileBytes}, " +
            "WrittenBytes={WrittenBytes}, FileWriteMs={FileWriteMilliseconds:F0}, " +
            "AfterFileWriteMs={AfterFileWriteMilliseconds:F0}, " +
            "HttpMs={ElapsedMilliseconds:F0}, Outcome={Outcome}, " +
            "RequestId={RequestId}")]
    private static partial void AttachmentUploadCompleted(
        ILogger logger,
        long fileBytes,
        long writtenBytes,
        double fileWriteMilliseconds,
        double afterFileWriteMilliseconds,
        double elapsedMilliseconds,
        string outcome,
        string? requestId);

    [LoggerMessage(
        EventId = 2001,
        Level = LogLevel.Information,
        Message = "HTTP {Method} {Path} completed with {StatusCode} " +
            "in {ElapsedMilliseconds:F0} ms. RequestId={RequestId}")]
    private static partial void RequestCompleted(
        ILogger logger,
        string method,
        string path,
        int statusCode,
        double elapsedMilliseconds,
        string? requestId);

    /// <summary>
    /// This is the only status-based event logged at Warning level. It is chosen when
    /// IsSuccessStatusCode is false.
    /// </summary>
    [LoggerMessage(
        EventId = 2002,
        Level = LogLevel.Warning,
        Message = "HTTP {Method} {Path} failed with {StatusCode} " +
            "in {ElapsedMilliseconds:F0} ms. RequestId={RequestId}")]
    private static partial void RequestFailed(
        ILogger logger,
        string method,
        string path,
        int statusCode,
        double elapsedMilliseconds,
        string? requestId);

    [LoggerMessage(
        EventId = 2003,
        Level = LogLevel.Information,
        Message = "HTTP {Method} {Path} was canceled after " +
            "{ElapsedMilliseconds:F0} ms")]
    private static partial void RequestCanceled(
        ILogger logger,
        Exception exception,
        string method,
        string path,
        double elapsedMilliseconds);

    /// <summary>
    /// Logged at Warning level with the exception attached, for non-telemetry paths only.
    /// </summary>
    [LoggerMessage(
        EventId = 2004,
        Level = LogLevel.Warning,
        Message = "HTTP {Method} {Path} had a transport failure " +
            "after {ElapsedMilliseconds:F0} ms")]
    private static partial void RequestTransportFailure(
        ILogger logger,
        Exception exception,
        string method,
        string path,
        double elapsedMilliseconds);
}
