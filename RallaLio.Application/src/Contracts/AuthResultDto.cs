/*
 * Pairs a user with an access token and its type, using snake_case JSON names for the token
 * fields.
 */
using System.Text.Json.Serialization;

namespace RallaLio.Application.Contracts;

public sealed record AuthResultDto(
    UserDto User,
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("token_type")] string TokenType);
