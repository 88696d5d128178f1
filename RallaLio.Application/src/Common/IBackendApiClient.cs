/*
 * Declares the backend calls for the account and subscription, interview sessions, chats and their
 * messages, attachments, transcription, skill packs and models. Several calls come in overload
 * pairs that differ only by an extra operation context or progress reporter, so callers that track
 * a user operation can pass its RequestOperationContext and others need not. Message replies come
 * back as an async stream of server-sent events instead of a single DTO.
 */
using RallaLio.Application.Contracts;

namespace RallaLio.Application.Common;

/// <summary>
/// The backend calls the presentation layer makes. SessionExpired is raised when the stored token
/// was rejected and cleared.
/// </summary>
public interface IBackendApiClient
{
    event EventHandler? SessionExpired;

    ValueTask<string?> GetAuthenticatedTokenAsync(CancellationToken cancellationToken);

    ValueTask<bool> HasStoredAccessTokenAsync(CancellationToken cancellationToken);

    Task<AuthResultDto> LoginAsync(string email, string password, CancellationToken cancellationToken);

    Task<AuthResultDto> RegisterAsync(string email, string password, string passwordConfirmation,
        CancellationToken cancellationToken);

    Task<UserDto> GetMeAsync(CancellationToken cancellationToken);

    Task<SubscriptionDto> GetSubscriptionAsync(CancellationToken cancellationToken);

    Task LogoutAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<InterviewSessionDto>> GetSessionsAsync(CancellationToken cancellationToken);

    Task<InterviewSessionDto> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// The operation context is nullable here, so a caller may pick this overload without an
    /// operation.
    /// </summary>
    Task<InterviewSessionDto> CreateSessionAsync(CreateSessionRequest request, RequestOperationContext? operation,
        CancellationToken cancellationToken);

    Task DeleteSessionAsync(string sessionId, CancellationToken cancellationToken);

    /// <summary>
    /// The image travels as PNG bytes; the returned AttachmentDto carries only an Id, the form
    /// StreamMessageAsync takes in attachmentIds.
    /// </summary>
    Task<AttachmentDto> UploadAttachmentAsync(string sessionId, byte[] pngBytes, CancellationToken cancellationToken);

    /// <summary>
    /// Adds an optional progress reporter of double values; null means no progress is reported.
    /// </summary>
    Task<AttachmentDto> UploadAttachmentAsync(string sessionId, byte[] pngBytes, IProgress<double>? progress,
        CancellationToken cancellationToken);

    Task DeleteAttachmentAsync(string attachmentId, CancellationToken cancellationToken);

    /// <summary>
    /// language may be null, and the returned TranscriptionDto's Text is nullable as well.
    /// </summary>
    Task<TranscriptionDto> TranscribeAudioAsync(string chatId, byte[] wavBytes, string? language,
        CancellationToken cancellationToken);

    Task<TranscriptionDto> TranscribeAudioAsync(string chatId, byte[] wavBytes, string? language,
        RequestOperationContext? operation, CancellationToken cancellationToken);

    Task<IReadOnlyList<SkillPackDto>> GetSkillPacksAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<AiModelDto>> GetModelsAsync(CancellationToken cancellationToken);

    Task<ChatDto> CreateChatAsync(string sessionId, CreateChatRequest request, CancellationToken cancellationToken);

    Task<ChatDto> UpdateChatTitleAsync(string chatId, string title, CancellationToken cancellationToken);

    Task<ChatDto> UpdateChatModelAsync(string chatId, string model, CancellationToken cancellationToken);

    Task<ChatDto> ClearChatContextAsync(string chatId, CancellationToken cancellationToken);

    Task DeleteChatAsync(string chatId, CancellationToken cancellationToken);

    Task<IReadOnlyList<MessageDto>> GetMessagesAsync(string chatId, CancellationToken cancellationToken);

    /// <summary>
    /// Events are yielded one at a time as the stream is read; content is nullable, while
    /// attachmentIds must be a list, even an empty one.
    /// </summary>
    IAsyncEnumerable<SseEvent> StreamMessageAsync(string chatId, string? content, IReadOnlyList<string> attachmentIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other operation overloads, this one requires a non-null RequestOperationContext.
    /// </summary>
    IAsyncEnumerable<SseEvent> StreamMessageAsync(string chatId, string? content, IReadOnlyList<string> attachmentIds,
        RequestOperationContext operation, CancellationToken cancellationToken);
}
