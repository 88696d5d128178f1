/*
 * Exercises SystemDesignStore end to end against BackendStandIn. The tests cover cancelling a
 * generation, retrying a send that was recorded but never sent, revision conflicts between two
 * stores, and drafts that are kept locally and offered again on open. Each test starts its own
 * backend, so all stores in one test share its account and draft folder. A failed save is produced
 * by a handler that holds PATCH requests until the client's timeout fires.
 */
using Microsoft.Extensions.DependencyInjection;
using RallaLio.Application.Common;
using RallaLio.Application.SystemDesign;

namespace RallaLio.Tests.Desktop.Design;

/// <summary>The store's cancel, conflict and draft rules against the backend stand-in.</summary>
public sealed class SystemDesignStoreTests
{
    [Fact]
    public async Task CancellingARunningGenerationEndsIt()
    {
        await using var backend = await DesignBackend.StartAsync();
        // Generation is a paid action, so the account is marked paid first; the view model tests
        // show an unpaid send refused with 402.
        backend.Server.Store.SetPaid(backend.Email);
        var store = await backend.NewStoreAsync();
        // createIfMissing lets the chat's design document be created on first open.
        await store.OpenChatAsync(backend.ChatId, createIfMissing: true);
        await store.GenerateAsync("API gateway and two services", "auto", [], []);

        // After this call the generation reads "cancelled" and the store reports none active.
        await store.CancelGenerationAsync();

        Assert.Equal("cancelled", store.Generation?.Status);
        Assert.False(store.HasActiveGeneration);
    }

    [Fact]
    public async Task AnUnconfirmedSendStaysPendingUntilRetried()
    {
        await using var backend = await DesignBackend.StartAsync();
        backend.Server.Store.SetPaid(backend.Email);
        var store = await backend.NewStoreAsync();
        await store.OpenChatAsync(backend.ChatId, createIfMissing: true);
        // Stopped after the operation was journaled and before it was sent.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.GenerateAsync("Кэш для каталога", "auto", [], [], new CancellationToken(true)));
        Assert.True(store.HasActiveGeneration);
        Assert.Null(store.PendingOperation?.GenerationId);
        // The key is captured to prove the retry reuses it instead of minting a new one.
        var key = store.PendingOperation!.IdempotencyKey;

        await store.RetryPendingAsync();

        // The retry keeps the same key, and the generation id is now filled from the server's
        // answer.
        Assert.Equal(key, store.PendingOperation?.IdempotencyKey);
        Assert.Equal(store.Generation?.Id, store.PendingOperation?.GenerationId);
        Assert.Equal("Кэш для каталога", store.Generation?.Input.Content);
    }

    [Fact]
    public async Task RevisionConflictKeepsTheLocalCopyUntilTheUserChooses()
    {
        await using var backend = await DesignBackend.StartAsync();
        var mine = await backend.NewStoreAsync();
        var theirs = await backend.NewStoreAsync();
        await mine.CreateAsync(backend.SessionId, "Очереди", "");
        await theirs.OpenAsync(mine.Document!.Id);
        theirs.UpdateContent(theirs.Content! with { Title = "Их версия" });
        // This save moves the server revision past the one that mine still holds.
        await theirs.SaveAsync();

        mine.UpdateContent(mine.Content! with { Title = "Моя версия" });
        // Saving on a stale revision fails with code design_revision_conflict. The store keeps its
        // local content and holds the server copy in ConflictingDocument.
        var conflict = await Assert.ThrowsAsync<ApiException>(() => mine.SaveAsync());
        Assert.Equal("design_revision_conflict", conflict.Error?.Code);
        Assert.True(mine.HasConflict);
        Assert.Equal("Их версия", mine.ConflictingDocument?.Content.Title);

        // KeepLocalAsync writes the local copy over the server's, which clears both the conflict
        // and the dirty flag. AcceptRemoteAsync then lets theirs take that newer server version.
        await mine.KeepLocalAsync();
        Assert.False(mine.HasConflict);
        Assert.False(mine.IsDirty);
        await theirs.AcceptRemoteAsync();
        Assert.Equal("Моя версия", theirs.Content?.Title);
    }

    [Fact]
    public async Task UnsavedWorkIsKeptAsADraftAndOfferedAgainOnOpen()
    {
        await using var backend = await DesignBackend.StartAsync();
        var store = await backend.NewStoreAsync();
        await store.CreateAsync(backend.SessionId, "Черновик", "");
        store.UpdateContent(store.Content! with { Constraints = ["Не больше 100 мс"] });
        // Writes the unsaved content to draft storage without sending it to the server.
        await store.PreserveDraftAsync();

        var reopened = await backend.NewStoreAsync();
        // A fresh store opening the same document finds the draft and loads it as dirty content.
        // The server revision has not moved, so no conflict is raised.
        await reopened.OpenAsync(store.Document!.Id);

        Assert.True(reopened.IsDirty);
        Assert.False(reopened.HasConflict);
        Assert.Equal(["Не больше 100 мс"], reopened.Content!.Constraints);
    }

    [Fact]
    public async Task DraftMadeOnAnOlderRevisionOpensAsAConflict()
    {
        await using var backend = await DesignBackend.StartAsync();
        var store = await backend.NewStoreAsync();
        await store.CreateAsync(backend.SessionId, "Черновик", "");
        store.UpdateContent(store.Content! with { Title = "Локально" });
        await store.PreserveDraftAsync();
        var other = await backend.NewStoreAsync();
        await other.SetAccountAsync("another-device");
        await other.OpenAsync(store.Document!.Id);
        other.UpdateContent(other.Content! with { Title = "На сервере" });
        await other.SaveAsync();

        var reopened = await backend.NewStoreAsync();
        // The draft was made on the revision before other's save. Opening therefore shows the
        // draft as Content and the newer server copy as ConflictingDocument.
        await reopened.OpenAsync(store.Document.Id);

        Assert.True(reopened.HasConflict);
        Assert.Equal("Локально", reopened.Content?.Title);
        Assert.Equal("На сервере", reopened.ConflictingDocument?.Content.Title);
    }

    [Fact]
    public async Task ASaveThatTimesOutFailsAndKeepsTheDraft()
    {
        // Saves reach the backend and are never answered; the client gives up after a second.
        await using var backend = await DesignBackend.StartAsync(services => services
            .AddHttpClient("RallaLio.Backend", client => client.Timeout = TimeSpan.FromSeconds(1))
            .AddHttpMessageHandler(() => new UnansweredSaves()));
        var store = await backend.NewStoreAsync();
        await store.CreateAsync(backend.SessionId, "Без ответа", "");
        store.UpdateContent(store.Content! with { Title = "Не отправлено" });

        // HttpClient reports its timeout as a TaskCanceledException, which ThrowsAnyAsync accepts
        // as an OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.SaveAsync());

        // After the failed save, ErrorMessage says the draft was kept on this computer. The reopen
        // below proves a draft with the unsent title exists.
        Assert.Equal("Не удалось сохранить изменения. Черновик сохранён на этом компьютере.", store.ErrorMessage);
        var reopened = await backend.NewStoreAsync();
        await reopened.OpenAsync(store.Document!.Id);
        Assert.True(reopened.IsDirty);
        Assert.Equal("Не отправлено", reopened.Content?.Title);
    }

    private sealed class UnansweredSaves : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Only PATCH requests wait, until the client timeout cancels the token. Every other
            // method passes straight through, so creating the document works and only the save
            // hangs.
            if (request.Method == HttpMethod.Patch) await Task.Delay(Timeout.Infinite, token);
            return await base.SendAsync(request, token);
        }
    }
}
