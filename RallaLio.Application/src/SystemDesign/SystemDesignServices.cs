namespace RallaLio.Application.SystemDesign;

/// <summary>
/// The system-design endpoints of the backend. Replies are checked before they are returned; a
/// reply that breaks the protocol raises an ApiException with code protocol_error.
/// </summary>
public interface ISystemDesignApi
{
    Task<DesignCapabilities> GetCapabilitiesAsync(CancellationToken token = default);

    /// <summary>
    /// Null when the chat has no design document yet.
    /// </summary>
    Task<DesignDocument?> GetChatDocumentAsync(string chatId, CancellationToken token = default);

    Task<DesignDocument> CreateChatDocumentAsync(string chatId, DesignChatCreateRequest body, string idempotencyKey,
        CancellationToken token = default);

    Task<IReadOnlyList<DesignDocument>> ListDocumentsAsync(string sessionId, CancellationToken token = default);

    Task<DesignDocument> CreateDocumentAsync(string sessionId, DesignCreateRequest body, string idempotencyKey,
        CancellationToken token = default);

    Task<DesignDocument> GetDocumentAsync(string documentId, CancellationToken token = default);

    Task<DesignDocument> SaveDocumentAsync(string documentId, DesignSaveRequest body, CancellationToken token = default);

    Task DeleteDocumentAsync(string documentId, CancellationToken token = default);

    Task<DesignGeneration> CreateGenerationAsync(string documentId, DesignGenerationRequest body, string idempotencyKey,
        CancellationToken token = default);

    Task<DesignGeneration> GetGenerationAsync(string generationId, CancellationToken token = default);

    Task<DesignGeneration> CancelGenerationAsync(string generationId, CancellationToken token = default);

    Task<IReadOnlyList<DesignGeneration>> ListGenerationsAsync(string documentId, int page = 1,
        CancellationToken token = default);

    Task<IReadOnlyList<DesignRevision>> ListRevisionsAsync(string documentId, int page = 1,
        CancellationToken token = default);

    Task<DesignRevision> GetRevisionAsync(string documentId, long revision, CancellationToken token = default);

    /// <summary>
    /// Restores a revision and returns the document read back afterwards.
    /// </summary>
    Task<DesignDocument> RestoreAsync(string documentId, DesignRestoreRequest body, string idempotencyKey,
        CancellationToken token = default);
}

/// <summary>
/// Encrypted local drafts, one per account and document.
/// </summary>
public interface ISystemDesignDraftStorage
{
    Task<DesignDraft?> ReadAsync(string accountId, string documentId, CancellationToken token = default);

    Task WriteAsync(string accountId, string documentId, DesignDraft draft, CancellationToken token = default);

    Task RemoveAsync(string accountId, string documentId, CancellationToken token = default);
}

public interface ISystemDesignContractCodec
{
    /// <summary>
    /// Throws ArgumentException when the request body would exceed the server's limits.
    /// </summary>
    void ValidateBody(object body, DesignLimits limits);

    bool ContentEquals(DesignContent left, DesignContent right);
}
