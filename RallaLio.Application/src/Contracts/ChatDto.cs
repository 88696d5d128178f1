/*
 * Describes a chat linked to an interview session, with an optional title, a model and an integer
 * context version.
 */
using System.Text.Json.Serialization;

namespace RallaLio.Application.Contracts;

public sealed record ChatDto(
    string Id,
    [property: JsonPropertyName("interview_session_id")] string InterviewSessionId,
    string? Title,
    string Model,
    [property: JsonPropertyName("context_version")] int ContextVersion);
