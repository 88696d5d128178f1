namespace RallaLio.Application.Common;

/// <summary>
/// A failed backend call. StatusCode is null for client-side protocol failures; RetryAfter comes
/// from the Retry-After header of the response.
/// </summary>
public sealed class ApiException(
    string message,
    int? statusCode = null,
    ApiError? error = null,
    Exception? innerException = null) : Exception(message, innerException)
{
    public int? StatusCode { get; } = statusCode;

    public ApiError? Error { get; } = error;

    public TimeSpan? RetryAfter { get; init; }
}
