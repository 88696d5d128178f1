/*
 * User profile record in which the avatar URL and email verification time may be null; both
 * serialize under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace RallaLio.Application.Contracts;

public sealed record UserDto(
    string Id,
    string Email,
    string Name,
    [property: JsonPropertyName("avatar_url")] string? AvatarUrl,
    string Locale,
    [property: JsonPropertyName("email_verified_at")] DateTimeOffset? EmailVerifiedAt);
