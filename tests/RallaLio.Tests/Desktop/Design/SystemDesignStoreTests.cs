using RallaLio.Application.Common;
using RallaLio.Application.SystemDesign;

namespace RallaLio.Tests.Desktop.Design;

/// <summary>The design jobs through the store (and its poller and autosave) against the backend stand-in.</summary>
public sealed class SystemDesignStoreTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task ChatGenerationIsRefusedWhileUnpaidAndDrawsAGraphOncePaid()
    {
        await using var backend = await DesignBackend.StartAsync();
        var store = await backend.NewStoreAsync();
        await store.LoadCapabilitiesAsync();
        await store.OpenChatAsync(backend.ChatId, createIfMissing: true);
        Assert.Equal(backend.ChatId, store.Document?.ChatId);

        var refused = await Assert.ThrowsAsync<ApiException>(() => store.GenerateAsync("Сервис заказов с базой данных и кэшем", "auto", [], []));
        Assert.Equal(402, refused.StatusCode);
        Assert.True(store.RequiresSubscription);
        Assert.Null(store.PendingOperation);

        backend.Server.Store.SetPaid(backend.Email);
        await store.GenerateAsync("Сервис заказов с базой данных и кэшем", "auto", [], []);
        Assert.True(store.HasActiveGeneration);
        Assert.NotNull(store.PendingOperation?.GenerationId);
        using var poller = new SystemDesignGenerationPoller(store);
        await poller.StartAsync(new CancellationTokenSource(Patience).Token);

        Assert.Equal("completed", store.Generation?.Status);
        Assert.False(store.HasActiveGeneration);
        Assert.Null(store.PendingOperation);
        Assert.NotEmpty(store.Content!.Nodes);
        Assert.Equal(store.Generation!.Result!.ContentRevision, store.Document!.ContentRevision);
    }

    [Fact]
    public async Task CancellingARunningGenerationEndsIt()
    {
        await using var backend = await DesignBackend.StartAsync();
        backend.Server.Store.SetPaid(backend.Email);
        var store = await backend.NewStoreAsync();
        await store.OpenChatAsync(backend.ChatId, createIfMissing: true);
        await store.GenerateAsync("API gateway and two services", "auto", [], []);

        await store.CancelGenerationAsync();

        Assert.Equal("cancelled", store.Generation?.Status);
        Assert.False(store.HasActiveGeneration);
    }

    [Fact]
    public async Task WorkspaceDocumentIsCreatedListedEditedSavedAndDeleted()
    {
        await using var backend = await DesignBackend.StartAsync();
        var store = await backend.NewStoreAsync();
        using var autosave = new SystemDesignAutosave(store);
        await store.CreateAsync(backend.SessionId, "Платёжный шлюз", "99.9% доступности");
        var id = store.Document!.Id;
        Assert.Contains(await store.ListDocumentsAsync(backend.SessionId), document => document.Id == id);

        store.UpdateContent(store.Content! with { Nodes = [new DesignNode("api", "service", "API", "")] });
        store.UpdateLayout(new DesignLayout { Nodes = [new DesignPosition("api", 40, 60)] });
        Assert.True(store.IsDirty);
        await autosave.FlushAsync();

        Assert.False(store.IsDirty);
        Assert.Equal(2, store.Document!.ContentRevision);
        Assert.Single(store.Document.Layout.Nodes);
        await store.DeleteAsync();
        Assert.DoesNotContain(await store.ListDocumentsAsync(backend.SessionId), document => document.Id == id);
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
        await theirs.SaveAsync();

        mine.UpdateContent(mine.Content! with { Title = "Моя версия" });
        var conflict = await Assert.ThrowsAsync<ApiException>(() => mine.SaveAsync());
        Assert.Equal("design_revision_conflict", conflict.Error?.Code);
        Assert.True(mine.HasConflict);
        Assert.Equal("Их версия", mine.ConflictingDocument?.Content.Title);

        await mine.KeepLocalAsync();
        Assert.False(mine.HasConflict);
        Assert.False(mine.IsDirty);
        await theirs.AcceptRemoteAsync();
        Assert.Equal("Моя версия", theirs.Content?.Title);
    }

    [Fact]
    public async Task RevisionIsPreviewedAndRestored()
    {
        await using var backend = await DesignBackend.StartAsync();
        var store = await backend.NewStoreAsync();
        await store.CreateAsync(backend.SessionId, "Первая", "");
        store.UpdateContent(store.Content! with { Title = "Вторая" });
        await store.SaveAsync();

        var revisions = await store.ListRevisionsAsync(1);
        Assert.Contains(revisions, revision => revision.ContentRevision == 1);
        var first = await store.GetRevisionAsync(1);
        Assert.Equal("Первая", first.Content?.Title);

        await store.RestoreAsync(1);
        Assert.Equal("Первая", store.Content?.Title);
        Assert.Equal(3, store.Document!.ContentRevision);
        Assert.Contains(await store.ListRevisionsAsync(1), revision => revision.Source == "restore");
    }

    [Fact]
    public async Task UnsavedWorkIsKeptAsADraftAndOfferedAgainOnOpen()
    {
        await using var backend = await DesignBackend.StartAsync();
        var store = await backend.NewStoreAsync();
        await store.CreateAsync(backend.SessionId, "Черновик", "");
        store.UpdateContent(store.Content! with { Constraints = ["Не больше 100 мс"] });
        await store.PreserveDraftAsync();

        var reopened = await backend.NewStoreAsync();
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
        await reopened.OpenAsync(store.Document.Id);

        Assert.True(reopened.HasConflict);
        Assert.Equal("Локально", reopened.Content?.Title);
        Assert.Equal("На сервере", reopened.ConflictingDocument?.Content.Title);
    }
}
