namespace RallaLio.Application.SystemDesign;

/// <summary>
/// The one shared state of the open design document for the signed-in account: the document with
/// its local edits, the running generation, the pending (unconfirmed) operation and a save
/// conflict. Shared by the shell, the chat panel and the document window; Changed is raised after
/// every change of state.
/// </summary>
public interface ISystemDesignStore
{
    event EventHandler? Changed;

    /// <summary>
    /// The chat whose document is open, or null in the document workspace.
    /// </summary>
    string? ActiveChatId { get; }

    DesignCapabilities? Capabilities { get; }

    DesignDocument? Document { get; }

    /// <summary>
    /// The server's copy while a save conflict is open.
    /// </summary>
    DesignDocument? ConflictingDocument { get; }

    DesignGeneration? Generation { get; }

    /// <summary>
    /// The live content and layout, local edits included.
    /// </summary>
    DesignContent? Content { get; }

    DesignLayout? Layout { get; }

    DesignPendingOperation? PendingOperation { get; }

    bool RequiresSubscription { get; }

    bool HasConflict { get; }

    bool HasActiveGeneration { get; }

    bool IsReadOnly { get; }

    bool IsSaving { get; }

    bool IsDirty { get; }

    string? ErrorMessage { get; }

    /// <summary>
    /// Switches to another account (null on sign-out) and forgets everything of the previous one.
    /// </summary>
    Task SetAccountAsync(string? accountId, CancellationToken cancellationToken = default);

    Task<DesignCapabilities> LoadCapabilitiesAsync(CancellationToken cancellationToken = default);

    Task OpenChatAsync(string chatId, bool createIfMissing, CancellationToken cancellationToken = default);

    Task AcknowledgeChatContextClearedAsync(string chatId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DesignDocument>> ListDocumentsAsync(string sessionId, CancellationToken cancellationToken = default);

    Task CreateAsync(string sessionId, string title, string requirements, CancellationToken cancellationToken = default);

    Task OpenAsync(string documentId, CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);

    void UpdateContent(DesignContent content);

    void UpdateLayout(DesignLayout layout);

    /// <summary>
    /// Saves the local edits now (PATCH); a revision conflict opens the conflict state.
    /// </summary>
    Task SaveAsync(CancellationToken cancellationToken = default);

    Task GenerateAsync(string content, string intent, IReadOnlyList<string> selectedNodeIds,
        IReadOnlyList<string> attachmentIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the current generation again, and the document once a generation changed it.
    /// </summary>
    Task RefreshGenerationAsync(CancellationToken cancellationToken = default);

    Task CancelGenerationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Repeats the pending operation under its idempotency key.
    /// </summary>
    Task RetryPendingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes unsaved edits and the pending operation to the local draft.
    /// </summary>
    Task PreserveDraftAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DesignGeneration>> ListGenerationsAsync(int page, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DesignRevision>> ListRevisionsAsync(int page, CancellationToken cancellationToken = default);

    Task<DesignRevision> GetRevisionAsync(long contentRevision, CancellationToken cancellationToken = default);

    Task RestoreAsync(long contentRevision, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a conflict by saving the local edits on top of the server's revisions.
    /// </summary>
    Task KeepLocalAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a conflict by dropping the local edits and their draft.
    /// </summary>
    Task AcceptRemoteAsync(CancellationToken cancellationToken = default);
}
