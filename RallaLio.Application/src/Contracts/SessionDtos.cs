/*
 * Wire shapes for interview sessions, session and chat creation, messages, attachments,
 * transcriptions, subscriptions, skill packs and AI models. Snake_case fields are mapped with
 * JsonPropertyName; the rest keep their C# names, subject to the serializer options in use.
 */
using System.Text.Json.Serialization;

namespace RallaLio.Application.Contracts;

public sealed record InterviewSessionDto(
    string Id,
    string Title,
    [property: JsonPropertyName("answer_language")] string AnswerLanguage,
    IReadOnlyList<ChatDto> Chats,
    IReadOnlyList<string> Technologies,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt);

/// <summary>
/// Optional inputs are nullable, but Title, AnswerLanguage and Technologies are always expected,
/// even when Technologies is an empty list.
/// </summary>
public sealed record CreateSessionRequest(
    string Title,
    [property: JsonPropertyName("vacancy_url")] string? VacancyUrl,
    [property: JsonPropertyName("skill_pack_id")] string? SkillPackId,
    [property: JsonPropertyName("resume_text")] string? ResumeText,
    [property: JsonPropertyName("answer_language")] string AnswerLanguage,
    IReadOnlyList<string> Technologies,
    [property: JsonPropertyName("additional_info")] string? AdditionalInfo);

public sealed record CreateChatRequest(string? Title, string Model);

/// <summary>
/// Mode is "chat" or "system_design"; design replies name their document and generation.
/// </summary>
public sealed record MessageDto(
    string Id,
    string Role,
    string Content,
    string? Mode,
    [property: JsonPropertyName("design_document_id")] string? DesignDocumentId,
    [property: JsonPropertyName("design_generation_id")] string? DesignGenerationId,
    [property: JsonPropertyName("context_version")] int ContextVersion);

public sealed record AttachmentDto(string Id);

public sealed record TranscriptionDto(string? Text);

/// <summary>
/// CanUseAi is a plain bool, so it reads false when absent, while Status, Plan and EndsAt may each
/// be null.
/// </summary>
public sealed record SubscriptionDto(
    string? Status,
    string? Plan,
    [property: JsonPropertyName("can_use_ai")] bool CanUseAi,
    [property: JsonPropertyName("ends_at")] DateTimeOffset? EndsAt);

public sealed record SkillPackDto(string Id, string Name);

/// <summary>
/// Available and IsStub are separate flags and both read false when missing.
/// </summary>
public sealed record AiModelDto(
    string Id,
    string? Name,
    string? Provider,
    bool Available,
    [property: JsonPropertyName("is_stub")] bool IsStub);
