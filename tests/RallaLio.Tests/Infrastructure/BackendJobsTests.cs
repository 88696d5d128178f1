/*
 * End-to-end tests that start a fresh BackendHarness for each test, sign up an account through it
 * and drive the real client objects against that backend. They cover password and social sign-in,
 * sessions and chats, the streamed answer, uploads and transcription, design documents and
 * analytics delivery. Each test owns its harness through await using, so no state carries from one
 * test to the next. The harness offers Api for the main client, Get<T> for other resolved
 * services, Backend.Store for changing server state directly and Browser.Callback for catching the
 * link a social sign-in returns through. Within a test the calls follow the order the backend
 * needs: an account first, then a session, then its chats.
 */
using System.Text.Json;
using RallaLio.Application.Analytics;
using RallaLio.Application.Authentication;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Application.SystemDesign;

namespace RallaLio.Tests.Infrastructure;

public sealed class BackendJobsTests
{
    [Fact]
    public async Task Sign_in_keeps_the_token_and_a_wrong_password_is_refused_without_sign_out()
    {
        await using var app = await BackendHarness.StartAsync();
        await app.SignUpAsync("ann@example.test");
        // Logging out first leaves no stored token, so the token the later login stores is the one
        // that GetMeAsync then uses.
        await app.Api.LogoutAsync(CancellationToken.None);
        Assert.False(await app.Api.HasStoredAccessTokenAsync(CancellationToken.None));
        var expired = false;
        // The handler is attached before the refused login so that a SessionExpired raised by the
        // 422 would be seen; the test requires it never fires.
        app.Api.SessionExpired += (_, _) => expired = true;

        var refused = await Assert.ThrowsAsync<ApiException>(() =>
            app.Api.LoginAsync("ann@example.test", "wrong password", CancellationToken.None));
        // A successful login right after the refused one shows that the refusal left the client
        // usable and did not sign it out.
        await app.Api.LoginAsync("ann@example.test", "correct horse", CancellationToken.None);

        Assert.Equal(422, refused.StatusCode);
        Assert.False(expired);
        Assert.Equal("ann@example.test", (await app.Api.GetMeAsync(CancellationToken.None)).Email);
        // An account signed up without paid: true has no AI access.
        Assert.False((await app.Api.GetSubscriptionAsync(CancellationToken.None)).CanUseAi);
    }

    [Fact]
    public async Task Session_and_chat_calls_round_trip()
    {
        await using var app = await BackendHarness.StartAsync();
        await app.SignUpAsync("bob@example.test");
        // The operation context marks this creation as a user-origin operation with its own id;
        // the other tests use the overload without it.
        var operation = new RequestOperationContext(Guid.NewGuid(), InputOrigin.User);

        var session = await app.Api.CreateSessionAsync(new CreateSessionRequest("Backend", null, null, null, "en",
            ["C#", "SQL"], null), operation, CancellationToken.None);
        var chat = await app.Api.CreateChatAsync(session.Id, new CreateChatRequest("Second", "auto"), CancellationToken.None);
        await app.Api.UpdateChatTitleAsync(chat.Id, "Renamed", CancellationToken.None);
        // Clearing the context must raise ContextVersion by exactly one over the value the chat
        // was created with.
        var cleared = await app.Api.ClearChatContextAsync(chat.Id, CancellationToken.None);

        // Assert.Single relies on the new account holding only the session made above.
        var listed = Assert.Single(await app.Api.GetSessionsAsync(CancellationToken.None));
        Assert.Equal(["C#", "SQL"], listed.Technologies);
        Assert.Contains(listed.Chats, item => item.Id == chat.Id && item.Title == "Renamed");
        Assert.Equal(chat.ContextVersion + 1, cleared.ContextVersion);
        Assert.Contains(await app.Api.GetModelsAsync(CancellationToken.None), model => model.Id == "auto");
        // The chat is deleted before its session, and the empty list afterwards shows that both
        // deletes took effect.
        await app.Api.DeleteChatAsync(chat.Id, CancellationToken.None);
        await app.Api.DeleteSessionAsync(session.Id, CancellationToken.None);
        Assert.Empty(await app.Api.GetSessionsAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Answer_stream_is_refused_while_unpaid_and_parsed_into_events_once_paid()
    {
        await using var app = await BackendHarness.StartAsync();
        await app.SignUpAsync("cid@example.test");
        var session = await app.Api.CreateSessionAsync(new CreateSessionRequest("Stream", null, null, null, "en", [], null),
            CancellationToken.None);
        // A new session already carries a chat, and the stream is sent to that chat.
        var chatId = session.Chats[0].Id;

        // The 402 comes out while ReadAsync enumerates the stream, and the error code is read from
        // the reply body.
        var refused = await Assert.ThrowsAsync<ApiException>(() => ReadAsync(app.Api, chatId));
        Assert.Equal(402, refused.StatusCode);
        Assert.Equal("subscription_required", refused.Error?.Code);

        // The paid flag is flipped in the backend store rather than through the API, so the same
        // chat can be retried at once.
        app.Backend.Store.SetPaid("cid@example.test");
        var events = await ReadAsync(app.Api, chatId);

        Assert.Equal("started", events[0].Event);
        Assert.Equal("completed", events[^1].Event);
        // Each delta event's data is a JSON object with a text property; joined in order they give
        // the whole answer, which must equal the last assistant message kept in history.
        var text = string.Concat(events.Where(item => item.Event == "delta")
            .Select(item => JsonDocument.Parse(item.Data).RootElement.GetProperty("text").GetString()));
        Assert.False(string.IsNullOrWhiteSpace(text));
        var history = await app.Api.GetMessagesAsync(chatId, CancellationToken.None);
        Assert.Equal(text, history.Last(message => message.Role == "assistant").Content);
    }

    [Fact]
    public async Task Screenshot_upload_and_voice_transcription()
    {
        await using var app = await BackendHarness.StartAsync();
        // Upload and transcription need a paid account, so this sign-up passes paid: true.
        await app.SignUpAsync("dee@example.test", paid: true);
        var session = await app.Api.CreateSessionAsync(new CreateSessionRequest("Voice", null, null, null, "en", [], null),
            CancellationToken.None);
        // Progress<double> posts each value the upload reports into this list.
        var progress = new List<double>();

        var attachment = await app.Api.UploadAttachmentAsync(session.Id, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3],
            new Progress<double>(progress.Add), CancellationToken.None);
        // Two seconds of tone from Wav are 32,000 samples, or 64,044 bytes with the header, and
        // they are sent to the session's first chat.
        var transcript = await app.Api.TranscribeAudioAsync(session.Chats[0].Id, Wav(TimeSpan.FromSeconds(2)), "en",
            new RequestOperationContext(Guid.NewGuid(), InputOrigin.User), CancellationToken.None);

        Assert.False(string.IsNullOrWhiteSpace(attachment.Id));
        await app.Api.DeleteAttachmentAsync(attachment.Id, CancellationToken.None);
        Assert.False(string.IsNullOrWhiteSpace(transcript.Text));
    }

    [Fact]
    public async Task Design_document_is_created_saved_generated_and_restored()
    {
        await using var app = await BackendHarness.StartAsync();
        await app.SignUpAsync("eve@example.test", paid: true);
        var session = await app.Api.CreateSessionAsync(new CreateSessionRequest("Design", null, null, null, "en", [], null),
            CancellationToken.None);
        // Design calls go through a separate ISystemDesignApi that is resolved from the harness.
        var design = app.Get<ISystemDesignApi>();
        var chatId = session.Chats[0].Id;

        Assert.True((await design.GetCapabilitiesAsync()).Access.CanGenerate);
        // A chat starts without a design document, so the lookup gives null instead of throwing.
        Assert.Null(await design.GetChatDocumentAsync(chatId));
        // Each mutating design call in this test gets a new GUID string as its last argument.
        var document = await design.CreateChatDocumentAsync(chatId, new DesignChatCreateRequest("Shop"), Guid.NewGuid().ToString());
        // The save names the created revision as its base; the with expression keeps the rest of
        // the content and replaces the nodes with a single api node.
        var saved = await design.SaveDocumentAsync(document.Id, new DesignSaveRequest
        {
            BaseContentRevision = document.ContentRevision,
            Content = document.Content with { Nodes = [new DesignNode("api", "service", "API", "Orders")] }
        });
        // The generation starts from the saved revision and runs in the background, so its status
        // is polled below.
        var generation = await design.CreateGenerationAsync(document.Id, new DesignGenerationRequest(
            saved.ContentRevision, "Add a database for orders", [], [], "edit"), Guid.NewGuid().ToString());
        // The loop polls up to 100 times at 100 ms, about 10 s, and stops as soon as IsTerminal is
        // set; running out of time shows as a status other than completed.
        for (var i = 0; i < 100 && !generation.IsTerminal; i++)
        {
            await Task.Delay(100);
            generation = await design.GetGenerationAsync(generation.Id);
        }

        Assert.Equal("completed", generation.Status);
        var latest = await design.GetDocumentAsync(document.Id);
        // A completed generation must have written a newer content revision than the save.
        Assert.True(latest.ContentRevision > saved.ContentRevision);
        // Restoring with the saved and latest revisions must bring back exactly the single api
        // node and record a revision whose source is restore.
        var restored = await design.RestoreAsync(document.Id,
            new DesignRestoreRequest(saved.ContentRevision, latest.ContentRevision), Guid.NewGuid().ToString());
        Assert.Equal(["api"], restored.Content.Nodes.Select(node => node.Id));
        Assert.Contains(await design.ListRevisionsAsync(document.Id), revision => revision.Source == "restore");
    }

    [Fact]
    public async Task Analytics_service_delivers_the_queued_events_of_the_signed_in_account()
    {
        await using var app = await BackendHarness.StartAsync();
        var accountId = await app.SignUpAsync("fay@example.test");
        // The null-forgiving operator relies on sign-up having left a token stored.
        var token = (await app.Api.GetAuthenticatedTokenAsync(CancellationToken.None))!;
        var analytics = app.Get<IAnalyticsService>();
        var queue = app.Get<IAnalyticsEventQueue>();

        // The analytics service is given the account and token by hand before anything is tracked.
        analytics.AuthenticateAccount(accountId, token, loginCompleted: true);
        analytics.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.ChatOpened, "ses_1", "cht_1"));
        analytics.Track(AnalyticsEventFactory.SessionCreationOpened(new RequestOperationContext(Guid.NewGuid(), InputOrigin.User)));
        // Track returns before delivery, so the test first pauses and then waits up to 50 × 100 ms
        // for the account's queue to drain.
        await Task.Delay(200);
        for (var i = 0; i < 50 && (await queue.PeekAsync(accountId)).Count > 0; i++) await Task.Delay(100);

        Assert.Empty(await queue.PeekAsync(accountId));
        // A batch sent straight through BackendApiClient with the same token must complete without
        // an exception.
        await app.Get<RallaLio.Infrastructure.Http.BackendApiClient>().SendAnalyticsBatchAsync(
            new { events = new[] { AnalyticsEventFactory.Simple(AnalyticsEventName.SettingsPageOpened) } },
            token, CancellationToken.None);
    }

    [Fact]
    public async Task Social_sign_in_returns_through_the_callback_link_and_stores_the_token()
    {
        await using var app = await BackendHarness.StartAsync();
        var social = app.Get<ISocialAuthService>();
        // The test uses the first provider that the backend lists.
        var provider = (await social.GetProvidersAsync(CancellationToken.None))[0];
        var exchanging = false;
        social.ExchangeStarting += () => exchanging = true;

        await social.BeginAsync(provider.Id, "1.0.0", CancellationToken.None);
        // BeginAsync leads to the harness browser completing Callback with the return link; the
        // wait is capped at 10 s.
        var callback = await app.Browser.Callback.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Putting an x before the state value forges the link; it must be rejected as Invalid
        // without spending the attempt, since the untouched link still completes afterwards.
        var forged = await social.HandleCallbackAsync(callback.Replace("state=", "state=x"), CancellationToken.None);
        var result = await social.HandleCallbackAsync(callback, CancellationToken.None);
        // Once the exchange has succeeded, the same link is refused with NoAttempt, so a finished
        // attempt cannot be exchanged twice.
        var replayed = await social.HandleCallbackAsync(callback, CancellationToken.None);

        Assert.Equal(SocialAuthCallbackRejection.Invalid, forged.Rejection);
        Assert.Equal(SocialAuthCallbackStatus.Completed, result.Status);
        Assert.True(exchanging);
        Assert.Equal(SocialAuthCallbackRejection.NoAttempt, replayed.Rejection);
        // The exchange stored a token, so GetMeAsync now answers as the user that the callback
        // returned.
        Assert.Equal(result.User!.Email, (await app.Api.GetMeAsync(CancellationToken.None)).Email);
    }

    /// <summary>
    /// Drains the whole answer stream into a list; a refused request throws from inside the loop,
    /// which is how the callers catch a 402.
    /// </summary>
    private static async Task<List<SseEvent>> ReadAsync(IBackendApiClient api, string chatId)
    {
        var events = new List<SseEvent>();
        await foreach (var item in api.StreamMessageAsync(chatId, "What is a message queue?", [],
                           new RequestOperationContext(Guid.NewGuid(), InputOrigin.User), CancellationToken.None))
            events.Add(item);
        return events;
    }

    /// <summary>16 kHz mono 16-bit PCM with a tone, as the recorder produces it.</summary>
    private static byte[] Wav(TimeSpan duration)
    {
        // At 16 kHz, 2 s gives 32,000 samples.
        var samples = (int)(16_000 * duration.TotalSeconds);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The RIFF size counts the 36 header bytes after this field plus the data at two bytes per
        // sample.
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVE"u8);
        // The fmt chunk is 16 bytes long, with format 1 for PCM and one channel.
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        // 16,000 Hz, a byte rate of 32,000 = 16,000 × 2, block align 2 and 16 bits per sample.
        writer.Write(16_000); writer.Write(32_000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2);
        // A 440 Hz sine at amplitude 8000 stays well inside the short range.
        for (var i = 0; i < samples; i++) writer.Write((short)(Math.Sin(i * 2 * Math.PI * 440 / 16_000) * 8000));
        // The writer is flushed before ToArray so that every written byte is in the stream.
        writer.Flush();
        return stream.ToArray();
    }
}
