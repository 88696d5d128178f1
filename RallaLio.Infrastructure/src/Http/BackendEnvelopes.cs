using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaLio.Infrastructure.Http;

/// <summary>
/// The {"data": …} wrapper of every backend success reply.
/// </summary>
internal sealed record DataEnvelope<T>(T? Data);

/// <summary>
/// A Laravel page: data, meta.last_page and links.next.
/// </summary>
internal sealed record PaginationEnvelope<T>(IReadOnlyList<T>? Data, PaginationMeta? Meta, PaginationLinks? Links);

internal sealed record PaginationMeta([property: JsonPropertyName("last_page")] int? LastPage);

internal sealed record PaginationLinks(string? Next);

internal static class BackendErrorEnvelope
{
    /// <summary>
    /// True when the headers or a small JSON error body say the bearer token is no longer valid.
    /// </summary>
    public static bool RepresentsExpiredAuthentication(HttpResponseHeaders headers, string? jsonBody)
    {
        if (headers.WwwAuthenticate.Any(value =>
                string.Equals(value.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) &&
                value.Parameter?.Contains("invalid_token", StringComparison.Ordinal) == true))
            return true;
        if (string.IsNullOrWhiteSpace(jsonBody)) return false;
        try
        {
            return LaravelApiError.Parse(jsonBody).Code is "unauthenticated" or "token_expired" or "session_expired";
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

internal static class AppVersion
{
    /// <summary>
    /// The informational version of the running app without its "+commit" suffix.
    /// </summary>
    public static string Current { get; } = Read();

    private static string Read()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3)
            ?? "0.0.0";
        return version.Split('+')[0];
    }
}

/// <summary>
/// Reads an int written as a number or a numeric string; null reads as 0.
/// </summary>
internal sealed class FlexibleInt32Converter : JsonConverter<int>
{
    public override bool HandleNull => true;

    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Null => 0,
            JsonTokenType.Number => reader.GetInt32(),
            JsonTokenType.String when int.TryParse(reader.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value) => value,
            _ => throw new JsonException("Expected an integer.")
        };

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}
