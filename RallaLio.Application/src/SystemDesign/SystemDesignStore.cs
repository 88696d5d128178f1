/*
 * Holds the open design document of one account together with its unsaved local edits, its running
 * generation and a generation request that has no confirmed reply yet. UpdateContent and
 * UpdateLayout only mark the two sections dirty and bump editVersion; SaveAsync sends the dirty
 * sections with the revisions they were edited on, one save at a time. A save either adopts the
 * server copy, records a conflict or records an error message. PreserveDraftAsync writes a draft
 * while anything is dirty, pending or in conflict, and removes it once nothing is; LoadAsync turns
 * such a draft back into local edits. GenerateAsync journals the request before sending it, and
 * RefreshGenerationAsync and CancelGenerationAsync hand a finished generation to
 * CompleteGenerationAsync.
 */
using RallaLio.Application.Common;

namespace RallaLio.Application.SystemDesign;

/// <summary>
/// ISystemDesignStore over the backend API, the encrypted draft journal and the contract codec.
/// Local edits stay in Content/Layout until SaveAsync sends them with the revisions they were made
/// on; unsaved edits and an unconfirmed operation survive in the draft.
/// </summary>
public sealed class SystemDesignStore(ISystemDesignApi api, ISystemDesignDraftStorage drafts, ISystemDesignContractCodec codec)
    : ISystemDesignStore
{
    /// <summary>
    /// One permit, so only one save runs at a time; SaveAsync uses Wait(0) to learn whether it had
    /// to queue behind another save.
    /// </summary>
    private readonly SemaphoreSlim saving = new(1, 1);
    private string? accountId;
    /// <summary>
    /// The sections are tracked apart so that a save sends only the changed one, paired with its
    /// own base revision.
    /// </summary>
    private bool contentDirty, layoutDirty;
    // Whether a draft of the open document is known to be on disk, so clean saves touch no file.
    private bool hasDraft;
    // Bumped by every local edit, so a save that finishes after a newer edit leaves it dirty.
    private long editVersion;
    // The edit version whose last send failed.
    private long failedVersion = -1;

    public event EventHandler? Changed;

    public string? ActiveChatId { get; private set; }
    public DesignDocument? Document { get; private set; }
    public DesignDocument? ConflictingDocument { get; private set; }
    public DesignGeneration? Generation { get; private set; }
    public DesignContent? Content { get; private set; }
    public DesignLayout? Layout { get; private set; }
    public DesignCapabilities? Capabilities { get; private set; }
    public DesignPendingOperation? PendingOperation { get; private set; }
    public bool RequiresSubscription { get; private set; }
    public bool HasConflict => ConflictingDocument is not null;
    /// <summary>
    /// This also counts a generation request that is journaled but not yet answered, so
    /// GenerateAsync refuses a second command in that window.
    /// </summary>
    public bool HasActiveGeneration => Generation is { IsTerminal: false } || PendingOperation is { Kind: "generation" };
    public bool IsReadOnly { get; private set; }
    public bool IsSaving { get; private set; }
    public bool IsDirty => contentDirty || layoutDirty;
    public string? ErrorMessage { get; private set; }

    public async Task SetAccountAsync(string? account, CancellationToken token = default)
    {
        // The same account, including null to null, keeps the open document and its edits as they
        // are.
        if (account == accountId) return;
        // Unsaved work of the previous account stays in its own draft.
        await PreserveDraftAsync(token);
        accountId = account;
        // Capabilities are account-specific here, so the next open loads them again for the new
        // account.
        Capabilities = null;
        RequiresSubscription = false;
        ActiveChatId = null;
        Clear();
        Raise();
    }

    public async Task<DesignCapabilities> LoadCapabilitiesAsync(CancellationToken token = default)
    {
        Capabilities = await api.GetCapabilitiesAsync(token);
        Raise();
        return Capabilities;
    }

    public async Task OpenChatAsync(string chatId, bool createIfMissing, CancellationToken token = default)
    {
        // Capabilities carry the limits that SaveAsync and GenerateAsync validate against; without
        // them a save returns and a generation throws.
        if (Capabilities is null) await LoadCapabilitiesAsync(token);
        await LeaveAsync(token);
        var document = await api.GetChatDocumentAsync(chatId, token);
        if (document is null && createIfMissing)
            document = await api.CreateChatDocumentAsync(chatId, new DesignChatCreateRequest(), Guid.NewGuid().ToString(), token);
        ActiveChatId = chatId;
        // ActiveChatId is kept even when the chat has no document, so a context-cleared notice for
        // this chat still matches.
        if (document is null) { Clear(); Raise(); return; }
        await LoadAsync(document, token);
    }

    public Task<IReadOnlyList<DesignDocument>> ListDocumentsAsync(string sessionId, CancellationToken token = default)
        => api.ListDocumentsAsync(sessionId, token);

    public async Task CreateAsync(string sessionId, string title, string requirements, CancellationToken token = default)
    {
        if (Capabilities is null) await LoadCapabilitiesAsync(token);
        // The new document is fetched before LeaveAsync, so a failed request writes no draft for
        // the document that stays open.
        var document = await api.CreateDocumentAsync(sessionId, new DesignCreateRequest(title, requirements), Guid.NewGuid().ToString(), token);
        await LeaveAsync(token);
        ActiveChatId = null;
        await LoadAsync(document, token);
    }

    public async Task OpenAsync(string documentId, CancellationToken token = default)
    {
        if (Capabilities is null) await LoadCapabilitiesAsync(token);
        var document = await api.GetDocumentAsync(documentId, token);
        await LeaveAsync(token);
        ActiveChatId = null;
        await LoadAsync(document, token);
    }

    public async Task DeleteAsync(CancellationToken token = default)
    {
        if (Document is not { } document) return;
        await api.DeleteDocumentAsync(document.Id, token);
        // hasDraft avoids a file removal when no draft is known to exist.
        if (accountId is not null && hasDraft) await drafts.RemoveAsync(accountId, document.Id, token);
        Clear();
        Raise();
    }

    public void UpdateContent(DesignContent content)
    {
        // Only a new instance counts as an edit; passing back the current instance changes nothing
        // and raises no event.
        if (Document is null || ReferenceEquals(content, Content)) return;
        Content = content;
        contentDirty = true;
        // The bump lets a save that is already in flight see that a newer edit arrived during its
        // request.
        editVersion++;
        // Clearing the message lets SystemDesignAutosave schedule saves again, since it skips
        // scheduling while an error is shown.
        ErrorMessage = null;
        Raise();
    }

    public void UpdateLayout(DesignLayout layout)
    {
        if (Document is null || ReferenceEquals(layout, Layout)) return;
        Layout = layout;
        layoutDirty = true;
        editVersion++;
        ErrorMessage = null;
        Raise();
    }

    public async Task SaveAsync(CancellationToken token = default)
    {
        // A save asked for while another runs waits for it, and ends with it when that one failed
        // to send the same edits.
        var asked = editVersion;
        var waited = !saving.Wait(0);
        if (waited) await saving.WaitAsync(token);
        try
        {
            // Example: save A captures version 3, fails and sets failedVersion to 3; save B,
            // queued while still at version 3, then returns without resending. Had an edit moved
            // editVersion to 4, B would send it.
            if (waited && failedVersion == asked && editVersion == asked) return;
            // A conflict waits for the user's choice; nothing is sent over it.
            if (!IsDirty || HasConflict || Document is not { } document || Capabilities is not { } capabilities) return;
            // Captured before the await so that the later check can detect edits made during the
            // request.
            var version = editVersion;
            var sentContent = contentDirty;
            var sentLayout = layoutDirty;
            // Example: with only the layout dirty, Content and BaseContentRevision stay null and
            // only Layout goes out, based on Document.LayoutRevision.
            var request = new DesignSaveRequest
            {
                Content = sentContent ? Content : null,
                BaseContentRevision = sentContent ? document.ContentRevision : null,
                Layout = sentLayout ? Layout : null,
                BaseLayoutRevision = sentLayout ? document.LayoutRevision : null
            };
            // A body over the limits throws ArgumentException here, before IsSaving is set; the
            // outer finally still releases the permit, and no error message is recorded.
            codec.ValidateBody(request, capabilities.Limits);
            IsSaving = true;
            Raise();
            try
            {
                var saved = await api.SaveDocumentAsync(document.Id, request, token);
                // The store can open another document during the request, since opening does not
                // take the permit; the reply for the old one is then dropped.
                if (Document?.Id != document.Id) return;
                Document = saved;
                ErrorMessage = null;
                // Only when no edit arrived during the request are the flags cleared and the local
                // copy replaced. Otherwise Document still advances to the saved revisions, and the
                // newer edits stay dirty on top of them.
                if (version == editVersion)
                {
                    contentDirty = layoutDirty = false;
                    Content = saved.Content;
                    Layout = saved.Layout;
                }
                // With the flags cleared and nothing pending, this removes the draft; with newer
                // edits, it rewrites the draft.
                await PreserveDraftAsync(token);
            }
            catch (ApiException exception) when (exception.Error?.Code == "design_revision_conflict" || exception.StatusCode == 409)
            {
                // The local copy is kept in the draft and the server copy is shown beside it.
                ConflictingDocument = await api.GetDocumentAsync(document.Id, token);
                // Document still holds the revisions the edits were made on, so the draft records
                // those as its base.
                await PreserveDraftAsync(token);
                throw;
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested)
            {
                // Background saves have no caller to tell, so the failure stays visible here. A request
                // timeout arrives as a cancel that the caller's token did not ask for, and is a failure too.
                if (exception is ApiException { Error.Code: "session_not_active" }) IsReadOnly = true;
                // The message stays until the next local edit, a successful save or a Clear.
                ErrorMessage = "Не удалось сохранить изменения. Черновик сохранён на этом компьютере.";
                // A save that queued behind this one for the same version returns instead of
                // sending the same edits again.
                failedVersion = version;
                // CancellationToken.None lets the draft be written even when the failure came from
                // a timeout. Draft I/O and crypto errors are swallowed so that the save's own
                // exception is the one rethrown.
                try { await PreserveDraftAsync(CancellationToken.None); }
                catch (Exception draftFailure) when (draftFailure is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
                throw;
            }
        }
        finally
        {
            // This also runs on the early returns, so Changed is raised even when nothing was
            // sent.
            IsSaving = false;
            saving.Release();
            Raise();
        }
    }

    public async Task GenerateAsync(string content, string intent, IReadOnlyList<string> selectedNodeIds,
        IReadOnlyList<string> attachmentIds, CancellationToken token = default)
    {
        if (Document is not { } document || Capabilities is not { } capabilities)
            throw new InvalidOperationException("Документ схемы ещё не открыт.");
        if (string.IsNullOrWhiteSpace(content)) throw new ArgumentException("Введите команду для схемы.");
        if (HasActiveGeneration) throw new InvalidOperationException("Дождитесь завершения текущей команды.");
        // The request is based on the server content revision of Document, whatever local edits
        // are open.
        var request = new DesignGenerationRequest(document.ContentRevision, content, attachmentIds, selectedNodeIds, intent);
        codec.ValidateBody(request, capabilities.Limits);
        // The operation is journaled before it is sent, so a lost reply can be repeated under the same key.
        PendingOperation = new DesignPendingOperation("generation", Guid.NewGuid().ToString(), request);
        Raise();
        await PreserveDraftAsync(token);
        await SendPendingAsync(token);
    }

    private async Task SendPendingAsync(CancellationToken token)
    {
        // Only a journaled generation request is sent; RetryPendingAsync calls this only while no
        // generation id has been recorded.
        if (PendingOperation is not { Generation: { } request } pending || Document is not { } document) return;
        try
        {
            // Failures other than a 4xx ApiException pass through with PendingOperation kept and
            // GenerationId still null, so RetryPendingAsync can resend it under the same
            // idempotency key.
            var generation = await api.CreateGenerationAsync(document.Id, request, pending.IdempotencyKey, token);
            Generation = generation;
            // The recorded id lets refresh and completion match this pending operation to the
            // server generation, even after a restart through the draft.
            PendingOperation = pending with { GenerationId = generation.Id };
            RequiresSubscription = false;
            Raise();
            // A generation that is already finished completes at once; otherwise the draft is
            // rewritten so that the generation id survives.
            if (generation.IsTerminal) await CompleteGenerationAsync(generation, token);
            else await PreserveDraftAsync(token);
        }
        catch (ApiException exception) when (exception.StatusCode is >= 400 and < 500)
        {
            // The server answered, so nothing was started and there is nothing to repeat.
            PendingOperation = null;
            // The flag stays set until a later generation request is accepted.
            if (exception.StatusCode == 402) RequiresSubscription = true;
            if (exception.Error?.Code == "session_not_active") IsReadOnly = true;
            Raise();
            // The journal update uses CancellationToken.None so that the dropped operation is also
            // removed from the draft.
            await PreserveDraftAsync(CancellationToken.None);
            throw;
        }
    }

    public async Task<DesignGeneration?> RefreshGenerationAsync(CancellationToken token = default)
    {
        // The id comes from the known generation, then the journaled reply, then the document's
        // active generation; with none of them, nothing is read.
        var id = Generation?.Id ?? PendingOperation?.GenerationId ?? Document?.ActiveGenerationId;
        if (id is null) return null;
        var generation = await api.GetGenerationAsync(id, token);
        Generation = generation;
        Raise();
        if (generation.IsTerminal) await CompleteGenerationAsync(generation, token);
        return generation;
    }

    /// <summary>
    /// A finished generation that changed the document brings the new server copy in (unless local
    /// edits are waiting, whose save then meets the conflict) and ends the pending operation.
    /// </summary>
    private async Task CompleteGenerationAsync(DesignGeneration generation, CancellationToken token)
    {
        // Example: the document is at content revision 7 and the result reports 8, so the server
        // copy is fetched. A null Result makes both comparisons false, leaving only the active-id
        // match.
        if (Document is { } document && document.Id == generation.DocumentId &&
            (generation.Result?.ContentRevision > document.ContentRevision || generation.Result?.LayoutRevision > document.LayoutRevision ||
             document.ActiveGenerationId == generation.Id))
        {
            var remote = await api.GetDocumentAsync(document.Id, token);
            // The id is checked again after the await because another document may have been
            // opened meanwhile.
            if (Document?.Id == remote.Id && !IsDirty)
            {
                Document = remote;
                Content = remote.Content;
                Layout = remote.Layout;
            }
        }
        // A pending operation without a generation id also ends here, e.g. when the generation was
        // found through Document.ActiveGenerationId.
        if (PendingOperation is { } pending && (pending.GenerationId is null || pending.GenerationId == generation.Id))
        {
            PendingOperation = null;
            await PreserveDraftAsync(token);
        }
        Raise();
    }

    public async Task CancelGenerationAsync(CancellationToken token = default)
    {
        // The server reply may still be non-terminal; the generation then stays active until a
        // later refresh sees it finish.
        if (Generation is not { IsTerminal: false } running) return;
        var generation = await api.CancelGenerationAsync(running.Id, token);
        Generation = generation;
        Raise();
        if (generation.IsTerminal) await CompleteGenerationAsync(generation, token);
    }

    public async Task RetryPendingAsync(CancellationToken token = default)
    {
        // An unsent request is sent again under its key; a sent one is only polled.
        if (PendingOperation is { GenerationId: null }) await SendPendingAsync(token);
        else if (HasActiveGeneration) await RefreshGenerationAsync(token);
    }

    public async Task PreserveDraftAsync(CancellationToken token = default)
    {
        // Without an account or a document, no draft is written or removed.
        if (accountId is null || Document is not { } document) return;
        // A clean state removes the draft, so a stale one is not restored on the next load.
        if (!IsDirty && PendingOperation is null && !HasConflict)
        {
            if (hasDraft) await drafts.RemoveAsync(accountId, document.Id, token);
            hasDraft = false;
            return;
        }
        // A draft in conflict keeps the revisions the local edits were made on.
        await drafts.WriteAsync(accountId, document.Id, new DesignDraft(document.Id, document.ContentRevision, document.LayoutRevision,
            contentDirty ? Content : null, layoutDirty ? Layout : null, PendingOperation, DateTimeOffset.UtcNow), token);
        hasDraft = true;
    }

    public Task<IReadOnlyList<DesignGeneration>> ListGenerationsAsync(int page, CancellationToken token = default)
        => Document is { } document ? api.ListGenerationsAsync(document.Id, page, token) : Task.FromResult<IReadOnlyList<DesignGeneration>>([]);

    public Task<IReadOnlyList<DesignRevision>> ListRevisionsAsync(int page, CancellationToken token = default)
        => Document is { } document ? api.ListRevisionsAsync(document.Id, page, token) : Task.FromResult<IReadOnlyList<DesignRevision>>([]);

    public Task<DesignRevision> GetRevisionAsync(long revision, CancellationToken token = default)
        => api.GetRevisionAsync(Document?.Id ?? throw new InvalidOperationException("Документ схемы ещё не открыт."), revision, token);

    public async Task RestoreAsync(long revision, CancellationToken token = default)
    {
        if (Document is not { } document) return;
        // The current content revision goes along as the base; local edits and a conflict are then
        // dropped in favour of the restored copy.
        var restored = await api.RestoreAsync(document.Id, new DesignRestoreRequest(revision, document.ContentRevision), Guid.NewGuid().ToString(), token);
        if (Document?.Id != restored.Id) return;
        Document = restored;
        Content = restored.Content;
        Layout = restored.Layout;
        contentDirty = layoutDirty = false;
        ConflictingDocument = null;
        await PreserveDraftAsync(token);
        Raise();
    }

    public async Task KeepLocalAsync(CancellationToken token = default)
    {
        if (ConflictingDocument is not { } remote) return;
        // The local copy is sent again on top of the server's current revisions.
        Document = remote;
        ConflictingDocument = null;
        // Every section present locally is marked dirty, so both are sent in full even if only one
        // was edited.
        contentDirty = Content is not null;
        layoutDirty = Layout is not null;
        // The bump keeps a save queued on an earlier failed version from returning early.
        editVersion++;
        Raise();
        await SaveAsync(token);
    }

    public async Task AcceptRemoteAsync(CancellationToken token = default)
    {
        if (Document is not { } document) return;
        // The document is read again rather than taken from ConflictingDocument, so the newest
        // server copy wins; this also discards edits when there is no conflict.
        var remote = await api.GetDocumentAsync(document.Id, token);
        Document = remote;
        Content = remote.Content;
        Layout = remote.Layout;
        ConflictingDocument = null;
        contentDirty = layoutDirty = false;
        editVersion++;
        await PreserveDraftAsync(token);
        Raise();
    }

    public async Task AcknowledgeChatContextClearedAsync(string chatId, CancellationToken token = default)
    {
        // The cleared context makes the chat's local draft stale; the next open reads the server copy.
        if (ActiveChatId != chatId && Document?.ChatId != chatId) return;
        if (accountId is not null && hasDraft && Document is { } document) await drafts.RemoveAsync(accountId, document.Id, token);
        Clear();
        Raise();
    }

    /// <summary>Keeps unsaved work of the document being left in its draft.</summary>
    private async Task LeaveAsync(CancellationToken token)
    {
        // A draft is written only when there is something to keep.
        if (IsDirty || PendingOperation is not null || HasConflict) await PreserveDraftAsync(token);
    }

    private async Task LoadAsync(DesignDocument document, CancellationToken token)
    {
        Clear();
        Document = document;
        Content = document.Content;
        Layout = document.Layout;
        // Without an account, no draft is read and the server copy is shown as is.
        var draft = accountId is null ? null : await drafts.ReadAsync(accountId, document.Id, token);
        hasDraft = draft is not null;
        if (draft is not null)
        {
            // Unsaved work comes back as local edits; made on an older revision, it meets the
            // server copy as a conflict.
            PendingOperation = draft.PendingOperation;
            if (draft.Content is not null)
            {
                Content = draft.Content;
                contentDirty = true;
                // Example: the draft was made on content revision 4 and the server is at 5, so the
                // conflict shows the loaded document; KeepLocalAsync then resends the content on
                // top of revision 5.
                if (draft.BaseContentRevision != document.ContentRevision) ConflictingDocument = document;
            }
            // A layout draft made on another revision is dropped, so layout never causes a
            // conflict.
            if (draft.Layout is not null && draft.BaseLayoutRevision == document.LayoutRevision)
            {
                Layout = draft.Layout;
                layoutDirty = true;
            }
        }
        Raise();
        // A journaled request with no generation id triggers no read here unless the server also
        // reports an active generation.
        if ((PendingOperation?.GenerationId ?? document.ActiveGenerationId) is not null)
        {
            // An unreadable generation is left to the poller and the manual check.
            try { await RefreshGenerationAsync(token); }
            catch (Exception exception) when (exception is ApiException or HttpRequestException) { }
        }
    }

    private void Clear()
    {
        Document = ConflictingDocument = null;
        Generation = null;
        Content = null;
        Layout = null;
        PendingOperation = null;
        contentDirty = layoutDirty = hasDraft = false;
        IsReadOnly = false;
        ErrorMessage = null;
        // The bump makes a save still in flight over the cleared state see a newer version, so it
        // never clears the dirty flags of what is opened next.
        editVersion++;
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
