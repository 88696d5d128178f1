/*
 * Unit tests of client-side rules that run without a backend: the secure token provider's
 * conditional clear and take, how BackendApiClient turns error replies into ApiException, SSE data
 * parsing, strict parsing of design JSON and the persisted analytics queue. The Client helper
 * builds a BackendApiClient whose HttpClient runs BearerTokenHandler over a ReplyHandler, so each
 * test scripts the HTTP reply while the real token and error handling run. Error wraps a JSON body
 * in a reply with the given status.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using RallaLio.Application.Analytics;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Infrastructure.Analytics;
using RallaLio.Infrastructure.Authentication;
using RallaLio.Infrastructure.Http;
using RallaLio.Infrastructure.SystemDesign;

namespace RallaLio.Tests.Infrastructure;

public sealed class ClientRulesTests
{
    [Fact]
    public async Task Token_is_cleared_only_while_it_is_still_the_stored_one()
    {
        using var tokens = new SecureAccessTokenProvider(new MemorySecureStorage());
        await tokens.SetAccessTokenAsync("new-token", CancellationToken.None);

        // Clearing with a token other than the stored one returns false and leaves the stored
        // token in place.
        Assert.False(await tokens.ClearAccessTokenIfMatchesAsync("old-token", CancellationToken.None));
        Assert.Equal("new-token", await tokens.GetAccessTokenAsync(CancellationToken.None));
        // Take returns the token and removes it, so the following Get gives null.
        Assert.Equal("new-token", await tokens.TakeAccessTokenAsync(CancellationToken.None));
        Assert.Null(await tokens.GetAccessTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Unauthorized_anonymous_login_is_an_api_error_and_keeps_the_stored_token()
    {
        using var tokens = new SecureAccessTokenProvider(new MemorySecureStorage());
        await tokens.SetAccessTokenAsync("other-account", CancellationToken.None);
        // Every request, the login included, is answered with 401 and an invalid_credentials body.
        var client = Client(tokens, _ => Error(HttpStatusCode.Unauthorized, """{"error":{"code":"invalid_credentials","message":"No."}}"""));
        var expired = false;
        client.SessionExpired += (_, _) => expired = true;

        // A 401 on the login call itself counts as a failed login, not an expired session: it
        // throws, raises no SessionExpired and leaves the other account's token stored.
        var error = await Assert.ThrowsAsync<ApiException>(() => client.LoginAsync("a@b.c", "x", CancellationToken.None));

        Assert.Equal(401, error.StatusCode);
        Assert.False(expired);
        Assert.Equal("other-account", await tokens.GetAccessTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Error_body_and_retry_hint_reach_the_exception_also_for_a_refused_stream()
    {
        using var tokens = new SecureAccessTokenProvider(new MemorySecureStorage());
        var client = Client(tokens, _ =>
        {
            // A 429 with field details and a Retry-After of 7 s checks that the body and the
            // header both reach the exception.
            var response = Error((HttpStatusCode)429,
                """{"error":{"code":"rate_limit_exceeded","message":"Later.","details":{"content":["too many"]}}}""");
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(7));
            return response;
        });

        var error = await Assert.ThrowsAsync<ApiException>(async () =>
        {
            // The refusal only surfaces once enumeration starts, so the loop body stays empty.
            await foreach (var _ in client.StreamMessageAsync("chat-1", null, [], CancellationToken.None)) { }
        });

        Assert.Equal("rate_limit_exceeded", error.Error?.Code);
        // details maps each field name to a list of messages, and the exception exposes that map
        // as Errors.
        Assert.Equal(["too many"], error.Error!.Errors["content"]);
        Assert.Equal(TimeSpan.FromSeconds(7), error.RetryAfter);
    }

    [Fact]
    public async Task Stream_data_loses_only_the_one_space_after_the_colon()
    {
        // One event with two data lines: they are joined with a newline, and only the first space
        // after each colon is dropped, so the four-space indent of the second line survives.
        using var stream = new MemoryStream("event: delta\ndata: if (ready)\ndata:     go();\n\n"u8.ToArray());

        var events = await new SseParser().ParseAsync(stream).ToListAsync();

        Assert.Equal("if (ready)\n    go();", Assert.Single(events).Data);
    }

    [Fact]
    public void Design_layout_with_a_text_coordinate_is_a_protocol_error()
    {
        // The document is complete except that the layout gives x as a JSON string; parsing must
        // throw ApiException instead of converting it.
        using var reply = JsonDocument.Parse("""
            {"id":"dd_1","interview_session_id":"ses_1","chat_id":null,"kind":"system_design","schema_version":1,
             "content_revision":1,"layout_revision":1,"active_generation_id":null,
             "created_at":"2026-01-01T00:00:00Z","updated_at":"2026-01-01T00:00:00Z",
             "content":{"title":"Shop","requirements":"","constraints":[],"decisions":[],"nodes":[],"edges":[]},
             "layout":{"nodes":[{"node_id":"api","x":"120","y":null}]}}
            """);

        Assert.Throws<ApiException>(() => DesignProtocol.Document(reply.RootElement));
    }

    [Fact]
    public async Task Analytics_queue_survives_a_restart_for_its_owner_only()
    {
        using var root = new TemporaryDirectory();
        var file = Path.Combine(root.Path, "queue.json");
        var operation = new RequestOperationContext(Guid.NewGuid(), InputOrigin.User);
        // The first queue is disposed at the end of this block before the second opens the same
        // file, so what the second sees must come from disk.
        using (var queue = new AnalyticsEventQueue(file))
        {
            await queue.OpenAsync("account-1");
            await queue.EnqueueAsync("account-1", AnalyticsEventFactory.Simple(AnalyticsEventName.ChatOpened, "s1", "c1"));
            await queue.EnqueueAsync("account-1", AnalyticsEventFactory.AiRequestSent(operation, "s1", "c1"));
            await queue.EnqueueAsync("account-1", AnalyticsEventFactory.NetworkProbeMeasured(
                Guid.NewGuid(), DateTimeOffset.UtcNow, "completed", 42, "unknown", "probe-token"));
            // Registering a completed answer adds no visible event yet, since only three events
            // are peeked below; MarkPresentedAsync turns it into one later.
            await queue.RegisterCompletedAnswerAsync("account-1", new CompletedAnswerMetadata(operation.OperationId,
                "msg_1", "c1", "s1", DateTimeOffset.UtcNow, null, InputOrigin.User));
        }

        using (var restarted = new AnalyticsEventQueue(file))
        {
            await restarted.OpenAsync("account-1");
            var events = await restarted.PeekAsync("account-1");
            Assert.Equal(["chat_opened", "ai_request_sent", "network_probe_measured"], events.Select(item => item.Event));
            Assert.Equal(operation.OperationId, events[1].OperationId);
            Assert.True(events[2].IsPerformance);
            // With includeV2 false, only chat_opened out of the three queued events is
            // deliverable.
            Assert.Equal("chat_opened", Assert.Single(await restarted.PeekDeliverableAsync("account-1", 50, includeV2: false)).Event);

            // Presenting the registered answer by chat and message id appends ai_answer_presented
            // at the end of the queue.
            await restarted.MarkPresentedAsync("account-1", "c1", "msg_1");
            Assert.Equal("ai_answer_presented", (await restarted.PeekAsync("account-1"))[^1].Event);
        }

        // Opening the same file for another account shows none of account-1's events.
        using var otherAccount = new AnalyticsEventQueue(file);
        await otherAccount.OpenAsync("account-2");
        Assert.Empty(await otherAccount.PeekAsync("account-2"));
    }

    /// <summary>
    /// The base address ends with a slash so that relative request paths resolve below api/v1.
    /// </summary>
    private static BackendApiClient Client(SecureAccessTokenProvider tokens, Func<HttpRequestMessage, HttpResponseMessage> reply) =>
        new(new HttpClient(new BearerTokenHandler(tokens) { InnerHandler = new ReplyHandler(reply) })
            { BaseAddress = new Uri("http://backend.test/api/v1/") }, tokens, new SseParser());

    private static HttpResponseMessage Error(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
}
