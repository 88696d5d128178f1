// Stand-in for the product's backend server: interview sessions, skill packs, the model catalog,
// chats, message history, the SSE answer stream, screenshot attachments and voice transcription.
// The AI endpoints (stream, transcription) answer 402 subscription_required for an unpaid account.
using System.Text.Json;

namespace RallaLio.Backend;

internal static class ChatRoutes
{
    private static readonly (string Id, string Name, string Provider)[] Models =
    [
        ("auto", "Auto", "rallalio"), ("gpt-5.6-sol", "GPT-5.6 Sol", "openai"), ("gpt-5.6-terra", "GPT-5.6 Terra", "openai"),
        ("gpt-5.6-luna", "GPT-5.6 Luna", "openai"), ("claude-haiku-4-5", "Claude Haiku 4.5", "anthropic"),
        ("claude-sonnet-5", "Claude Sonnet 5", "anthropic"), ("claude-opus-5", "Claude Opus 5", "anthropic"),
        ("deepseek-v4-flash", "DeepSeek V4 Flash", "deepseek"), ("deepseek-v4-pro", "DeepSeek V4 Pro", "deepseek"),
        ("grok-4.3", "Grok 4.3", "xai"), ("grok-4.5", "Grok 4.5", "xai")
    ];
    private static readonly string[] ModelIds = [.. Models.Select(m => m.Id)];
    private static readonly (string Id, string Name)[] SkillPacks =
        [("sp_backend", "Backend"), ("sp_frontend", "Frontend"), ("sp_system_design", "System design"), ("sp_data", "Data engineering")];

    public static void Map(RouteGroupBuilder v1, WebApplication app, BackendStore store)
    {
        v1.MapGet("interview-sessions", Handlers.Auth(store, req => Reply.Page(req.Http,
            req.Store.Sessions.Values.Where(s => s.AccountId == req.Account.Id).OrderByDescending(s => s.UpdatedAt).ToList(), SessionJson, 15)));
        v1.MapPost("interview-sessions", Handlers.Auth(store, CreateSession));
        v1.MapDelete("interview-sessions/{id}", Handlers.Auth(store, req =>
        {
            if (FindSession(req, req.Route("id")) is not { } session) return Reply.NotFound();
            req.Store.Sessions.Remove(session.Id);
            foreach (var chat in session.Chats) req.Store.Chats.Remove(chat.Id);
            foreach (var a in req.Store.Attachments.Values.Where(a => a.SessionId == session.Id).ToList()) req.Store.Attachments.Remove(a.Id);
            foreach (var d in req.Store.Documents.Values.Where(d => d.SessionId == session.Id).ToList()) req.Store.Documents.Remove(d.Id);
            return Results.NoContent();
        }));
        v1.MapGet("skill-packs", Handlers.Auth(store, _ => Reply.Data(SkillPacks.Select(p => new { id = p.Id, name = p.Name }))));
        app.MapGet("/api/v2/ai/models", Handlers.Auth(store, _ => Reply.Data(Models.Select(m =>
            new { id = m.Id, name = m.Name, provider = m.Provider, available = true, is_stub = false }))));
        v1.MapPost("interview-sessions/{id}/chats", Handlers.Auth(store, req =>
        {
            if (FindSession(req, req.Route("id")) is not { } session) return Reply.NotFound();
            var v = new Validator(req.Body);
            var (title, model) = (v.String("title"), v.OneOf("model", false, ModelIds) ?? "auto");
            return v.Failed ? Reply.Invalid(v.Errors) : Reply.Data(ChatJson(AddChat(req.Store, session, title, model)), 201);
        }));
        v1.MapPatch("chats/{id}", Handlers.Auth(store, req =>
        {
            if (FindChat(req, req.Route("id")) is not { } chat) return Reply.NotFound();
            var v = new Validator(req.Body);
            var (title, model) = (v.String("title"), v.OneOf("model", false, ModelIds));
            if (!v.Has("title") && !v.Has("model")) v.Add("title", "The title field is required when model is not present.");
            if (v.Failed) return Reply.Invalid(v.Errors);
            if (v.Has("title")) chat.Title = title;
            chat.Model = model ?? chat.Model;
            chat.Session.UpdatedAt = DateTimeOffset.UtcNow;
            return Reply.Data(ChatJson(chat));
        }));
        v1.MapPost("chats/{id}/clear-context", Handlers.Auth(store, req =>
        {
            if (FindChat(req, req.Route("id")) is not { } chat) return Reply.NotFound();
            chat.ContextVersion++;
            return Reply.Data(ChatJson(chat));
        }));
        v1.MapDelete("chats/{id}", Handlers.Auth(store, req =>
        {
            if (FindChat(req, req.Route("id")) is not { } chat) return Reply.NotFound();
            chat.Session.Chats.Remove(chat);
            req.Store.Chats.Remove(chat.Id);
            foreach (var d in req.Store.Documents.Values.Where(d => d.ChatId == chat.Id).ToList()) req.Store.Documents.Remove(d.Id);
            return Results.NoContent();
        }));
        v1.MapGet("chats/{id}/messages", Handlers.Auth(store, req =>
            FindChat(req, req.Route("id")) is { } chat ? Reply.Page(req.Http, chat.Messages.ToList(), MessageJson, 15) : Reply.NotFound()));
        v1.MapPost("chats/{id}/messages/stream", Handlers.Auth(store, Stream));
        v1.MapPost("interview-sessions/{id}/attachments", Handlers.AuthAsync(store, UploadAsync));
        v1.MapDelete("attachments/{id}", Handlers.Auth(store, req =>
            req.Store.Attachments.TryGetValue(req.Route("id"), out var a) && a.AccountId == req.Account.Id && req.Store.Attachments.Remove(a.Id)
                ? Results.NoContent() : Reply.NotFound()));
        v1.MapPost("chats/{id}/transcriptions", Handlers.AuthAsync(store, TranscribeAsync));
    }

    internal static Session? FindSession(Req req, string id) => req.Store.Sessions.TryGetValue(id, out var s) && s.AccountId == req.Account.Id ? s : null;

    internal static Chat? FindChat(Req req, string id) => req.Store.Chats.TryGetValue(id, out var c) && c.Session.AccountId == req.Account.Id ? c : null;

    private static Chat AddChat(BackendStore store, Session session, string? title, string model)
    {
        var chat = new Chat(BackendStore.NewId("chat"), session, title, model);
        session.Chats.Add(chat);
        session.UpdatedAt = DateTimeOffset.UtcNow;
        return store.Chats[chat.Id] = chat;
    }

    private static object ChatJson(Chat c) =>
        new { id = c.Id, interview_session_id = c.Session.Id, title = c.Title, model = c.Model, context_version = c.ContextVersion, created_at = c.CreatedAt };

    private static object SessionJson(Session s) => new
    {
        id = s.Id, title = s.Title, vacancy_url = s.VacancyUrl, skill_pack_id = s.SkillPackId, resume_text = s.ResumeText,
        answer_language = s.AnswerLanguage, technologies = s.Technologies, additional_info = s.AdditionalInfo,
        created_at = s.CreatedAt, updated_at = s.UpdatedAt, chats = s.Chats.Select(ChatJson).ToArray()
    };

    private static object MessageJson(Message m) => new
    {
        id = m.Id, role = m.Role, content = m.Content, mode = m.Mode, design_document_id = m.DesignDocumentId,
        design_generation_id = m.DesignGenerationId, context_version = m.ContextVersion, attachment_ids = m.AttachmentIds, created_at = m.CreatedAt
    };

    private static IResult CreateSession(Req req)
    {
        var v = new Validator(req.Body);
        var session = new Session(BackendStore.NewId("ses"), req.Account.Id)
        {
            Title = v.String("title", required: true) ?? "", VacancyUrl = v.String("vacancy_url", max: 2048), SkillPackId = v.String("skill_pack_id"),
            ResumeText = v.String("resume_text", max: 50_000), AnswerLanguage = v.OneOf("answer_language", true, "ru", "en") ?? "",
            Technologies = v.Strings("technologies", 20, 100), AdditionalInfo = v.String("additional_info", max: 5_000)
        };
        if (session.VacancyUrl is { } url && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
        {
            v.Add("vacancy_url", "The vacancy_url field must be a valid URL.");
        }
        if (session.SkillPackId is { } pack && !SkillPacks.Any(p => p.Id == pack)) v.Add("skill_pack_id", "The selected skill_pack_id is invalid.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        req.Store.Sessions[session.Id] = session;
        AddChat(req.Store, session, null, "auto"); // a new session always comes with its first chat
        return Reply.Data(SessionJson(session), 201);
    }

    /// <summary>
    /// POST chats/{id}/messages/stream: started → delta… → completed over text/event-stream. The
    /// Idempotency-Key names the answer: a repeat of a finished one is replayed with "replayed":true.
    /// </summary>
    private static IResult Stream(Req req)
    {
        if (FindChat(req, req.Route("id")) is not { } chat) return Reply.NotFound();
        if (!req.Paid) return Reply.PaymentRequired();
        var key = req.Header("Idempotency-Key");
        var v = new Validator(req.Body);
        var content = v.String("content", max: 8_000);
        var attachmentIds = v.Strings("attachment_ids", 10, 64);
        if (!Guid.TryParse(key, out _)) v.Add("idempotency_key", "The Idempotency-Key header must be a UUID.");
        if (content is null && attachmentIds.Count == 0) v.Add("content", "The content field is required when attachment_ids is empty.");
        for (var i = 0; i < attachmentIds.Count; i++)
        {
            if (!req.Store.Attachments.TryGetValue(attachmentIds[i], out var a) || a.SessionId != chat.Session.Id) v.Add($"attachment_ids.{i}", $"The selected attachment_ids.{i} is invalid.");
        }
        if (v.Failed) return Reply.Invalid(v.Errors);
        var fingerprint = Validator.Fingerprint(req.Body);
        if (chat.Streams.TryGetValue(key!, out var seen))
        {
            return seen.Fingerprint != fingerprint ? Reply.Error(409, "idempotency_conflict", "This Idempotency-Key was used for another request.")
                : seen.Answer is null ? Reply.Error(409, "message_in_progress", "An answer for this request is still being prepared.")
                : new SseReply(seen.AssistantMessageId, seen.Answer.Content, true, null);
        }
        var version = chat.ContextVersion;
        var context = chat.Messages.Where(m => m.ContextVersion == version && m.Mode == "chat").ToList();
        var answer = StandInAi.Answer(chat.Session, content, attachmentIds.Count, context);
        var record = chat.Streams[key!] = new StreamRecord(fingerprint, BackendStore.NewId("msg"));
        chat.Messages.Add(new Message(BackendStore.NewId("msg"), "user", content ?? "", "chat", null, null, version, attachmentIds, DateTimeOffset.UtcNow));
        chat.Session.UpdatedAt = DateTimeOffset.UtcNow;
        if (chat.Title is null && content is not null) chat.Title = content.Length > 60 ? content[..60].TrimEnd() + "…" : content;
        return new SseReply(record.AssistantMessageId, answer, false, () =>
        {
            lock (req.Store.Gate)
            {
                chat.Messages.Add(record.Answer = new Message(record.AssistantMessageId, "assistant", answer, "chat", null, null, version, [], DateTimeOffset.UtcNow));
            }
        });
    }

    /// <summary>Writes the answer as SSE in small word groups; onDone stores it once the last delta is out (or the client left).</summary>
    private sealed class SseReply(string messageId, string answer, bool replayed, Action? onDone) : IResult
    {
        public async Task ExecuteAsync(HttpContext http)
        {
            var response = http.Response;
            response.ContentType = "text/event-stream; charset=utf-8";
            response.Headers.CacheControl = "no-cache";
            await response.StartAsync();
            var token = http.RequestAborted;
            async Task Send(string name, object data)
            {
                await response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data, Reply.Json)}\n\n", token);
                await response.Body.FlushAsync(token);
            }
            try
            {
                await Send("started", new { message_id = messageId, replayed });
                await response.WriteAsync(": ping\n\n", token);
                var words = replayed ? [answer] : answer.Split(' ');
                for (var i = 0; i < words.Length; i += 3)
                {
                    if (!replayed) await Task.Delay(15, token);
                    await Send("delta", new { text = (i == 0 ? "" : " ") + string.Join(' ', words.Skip(i).Take(3)), replayed });
                }
                Finish();
                await Send("completed", new { message_id = messageId, replayed });
            }
            catch (OperationCanceledException)
            {
                // The client went away: the answer is still finished and stored, as the server's own generation would be.
                Finish();
            }
            void Finish() => Interlocked.Exchange(ref onDone, null)?.Invoke();
        }
    }

    private static async Task<IResult> UploadAsync(Req req)
    {
        lock (req.Store.Gate)
        {
            if (FindSession(req, req.Route("id")) is null) return Reply.NotFound();
        }
        var file = req.Http.Request.HasFormContentType ? (await req.Http.Request.ReadFormAsync()).Files.GetFile("file") : null;
        var head = new byte[8];
        if (file is not null) await using (var s = file.OpenReadStream()) await s.ReadAtLeastAsync(head, 8, throwOnEndOfStream: false);
        if (file is null || file.Length == 0) return Reply.Invalid("file", "The file field is required.");
        if (file.Length > 10 * 1024 * 1024) return Reply.Invalid("file", "The file field must not be greater than 10240 kilobytes.");
        if (!head.AsSpan().SequenceEqual((byte[])[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return Reply.Invalid("file", "The file field must be a file of type: png.");
        lock (req.Store.Gate)
        {
            if (FindSession(req, req.Route("id")) is not { } session) return Reply.NotFound();
            var a = new Attachment(BackendStore.NewId("att"), session.Id, req.Account.Id, file.Length, DateTimeOffset.UtcNow);
            req.Store.Attachments[a.Id] = a;
            return Reply.Data(new { id = a.Id, mime_type = "image/png", size = a.Size, created_at = a.CreatedAt }, 201);
        }
    }

    private static async Task<IResult> TranscribeAsync(Req req)
    {
        string sessionLanguage;
        lock (req.Store.Gate)
        {
            if (FindChat(req, req.Route("id")) is not { } chat) return Reply.NotFound();
            if (!req.Paid) return Reply.PaymentRequired();
            sessionLanguage = chat.Session.AnswerLanguage;
        }
        var form = req.Http.Request.HasFormContentType ? await req.Http.Request.ReadFormAsync() : null;
        var audio = form?.Files.GetFile("audio");
        var language = form?["language"].ToString() is { Length: > 0 } l ? l.Trim().ToLowerInvariant() : null;
        if (audio is null || audio.Length == 0) return Reply.Invalid("audio", "The audio field is required.");
        if (audio.Length > 26_214_400) return Reply.Invalid("audio", "The audio field must not be greater than 25600 kilobytes.");
        if (language is not (null or "ru" or "en")) return Reply.Invalid("language", "The selected language is invalid.");
        using var buffer = new MemoryStream();
        await audio.CopyToAsync(buffer);
        return StandInAi.Transcribe(buffer.ToArray(), language ?? sessionLanguage) is { } text
            ? Reply.Data(new { text })
            : Reply.Error(422, "invalid_audio", "The audio must be a 16-bit PCM WAV file.", new Dictionary<string, string[]> { ["audio"] = ["The audio must be a 16-bit PCM WAV file."] });
    }
}
