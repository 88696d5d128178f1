namespace RallaLio.Application.SystemDesign;

/// <summary>
/// The open design document of the signed-in account, shared by the chat's design panel, the
/// workspace window and the shell: its server copy, the local edits on top of it, the running
/// generation and the operation that is not confirmed yet. Changed is raised after every change.
/// </summary>
public interface ISystemDesignStore
{
    event EventHandler? Changed;

    /// <summary>The chat whose document is open; null in the workspace (document) mode.</summary>
    string? ActiveChatId { get; }
    DesignDocument? Document { get; }
    /// <summary>The server copy that a save or a draft collided with.</summary>
    DesignDocument? ConflictingDocument { get; }
    DesignGeneration? Generation { get; }
    /// <summary>The content as edited here; equals the document's content until a local edit.</summary>
    DesignContent? Content { get; }
    DesignLayout? Layout { get; }
    /// <summary>Loaded before any document is opened, so it is never null while Document is set.</summary>
    DesignCapabilities? Capabilities { get; }
    DesignPendingOperation? PendingOperation { get; }
    bool RequiresSubscription { get; }
    bool HasConflict { get; }
    bool HasActiveGeneration { get; }
    bool IsReadOnly { get; }
    bool IsSaving { get; }
    bool IsDirty { get; }
    string? ErrorMessage { get; }

    Task SetAccountAsync(string? accountId, CancellationToken token = default);
    Task<DesignCapabilities> LoadCapabilitiesAsync(CancellationToken token = default);
    Task OpenChatAsync(string chatId, bool createIfMissing, CancellationToken token = default);
    Task<IReadOnlyList<DesignDocument>> ListDocumentsAsync(string sessionId, CancellationToken token = default);
    Task CreateAsync(string sessionId, string title, string requirements, CancellationToken token = default);
    Task OpenAsync(string documentId, CancellationToken token = default);
    Task DeleteAsync(CancellationToken token = default);
    void UpdateContent(DesignContent content);
    void UpdateLayout(DesignLayout layout);
    /// <summary>Sends the dirty sections; a revision conflict keeps the local copy and marks the conflict.</summary>
    Task SaveAsync(CancellationToken token = default);
    Task GenerateAsync(string content, string intent, IReadOnlyList<string> selectedNodeIds,
        IReadOnlyList<string> attachmentIds, CancellationToken token = default);
    /// <summary>Reads the current generation again; null when there is none the server knows of.</summary>
    Task<DesignGeneration?> RefreshGenerationAsync(CancellationToken token = default);
    Task CancelGenerationAsync(CancellationToken token = default);
    Task RetryPendingAsync(CancellationToken token = default);
    Task PreserveDraftAsync(CancellationToken token = default);
    Task<IReadOnlyList<DesignGeneration>> ListGenerationsAsync(int page, CancellationToken token = default);
    Task<IReadOnlyList<DesignRevision>> ListRevisionsAsync(int page, CancellationToken token = default);
    Task<DesignRevision> GetRevisionAsync(long revision, CancellationToken token = default);
    Task RestoreAsync(long revision, CancellationToken token = default);
    Task KeepLocalAsync(CancellationToken token = default);
    Task AcceptRemoteAsync(CancellationToken token = default);
    Task AcknowledgeChatContextClearedAsync(string chatId, CancellationToken token = default);
}
