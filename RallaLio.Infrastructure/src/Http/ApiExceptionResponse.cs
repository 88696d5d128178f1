using System.Text.Json;
using RallaLio.Application.Common;

namespace RallaLio.Infrastructure.Http;

public static class ApiExceptionResponse
{
    extension(ApiException)
    {
        /// <summary>
        /// Builds the exception for a failed response: its status, the error body as
        /// LaravelApiError reads it, and Retry-After in seconds or as an HTTP date. The body is
        /// read as a string, which the buffered content allows after an earlier read.
        /// </summary>
        public static async Task<ApiException> FromResponseAsync(HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            ApiError? error = null;
            try
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(body)) error = LaravelApiError.Parse(body);
            }
            catch (Exception exception) when (exception is JsonException or IOException or InvalidOperationException
                or HttpRequestException)
            {
            }

            var status = (int)response.StatusCode;
            return new ApiException(error?.Message ?? $"Backend request failed with status {status}.", status, error)
            {
                RetryAfter = response.Headers.RetryAfter switch
                {
                    { Delta: { } delta } => delta,
                    { Date: { } date } => date - DateTimeOffset.UtcNow is var wait && wait > TimeSpan.Zero
                        ? wait
                        : TimeSpan.Zero,
                    _ => null
                }
            };
        }
    }
}
