// Stand-in for the product's backend server: interview sessions, skill packs, the model catalog,
// chats, message history, the SSE answer stream, screenshot attachments and voice transcription.
// The AI endpoints (stream, transcription) answer 402 subscription_required for an unpaid account.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RallaLio.Backend;

internal static class ChatRoutes
{
    private const long MaxAttachmentBytes = 10 * 1024 * 1024;
    private const long MaxAudioBytes = 26_214_400;

    internal static readonly (string Id, string Name, string Provider)[] Models =
    [
        ("auto", "Auto", "rallalio"),
        ("gpt-5.6-sol", "GPT-5.6 Sol", "openai"), ("gpt-5.6-terra", "GPT-5.6 Terra", "openai"), ("gpt-5.6-luna", "GPT-5.6 Luna", "openai"),
        ("claude-haiku-4-5", "Claude Haiku 4.5", "anthropic"), ("claude-sonnet-5", "Claude Sonnet 5", "anthropic"), ("claude-opus-5", "Claude Opus 5", "anthropic"),
        ("deepseek-v4-flash", "DeepSeek V4 Flash", "deepseek"), ("deepseek-v4-pro", "DeepSeek V4 Pro", "deepseek"),
        ("grok-4.3", "Grok 4.3", "xai"), ("grok-4.5", "Grok 4.5", "xai")
    ];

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
            var title = v.String("title");
            var model = v.OneOf("model", false, Models.Select(m => m.Id).ToArray()) ?? "auto";
            if (v.Failed) return Reply.Invalid(v.Errors);
            return Reply.Data(ChatJson(AddChat(req.Store, session, title, model)), 201);
        }));
        v1.MapPatch("chats/{id}", Handlers.Auth(store, req =>
        {
            if (FindChat(req, req.Route("id")) is not { } chat) return Reply.NotFound();
            var v = new Validator(req.Body);
            var title = v.String("title");
            var model = v.OneOf("model", false, Models.Select(m => m.Id).ToArray());
            if (!v.Has("title") && !v.Has("model")) v.Add("title", "The title field is required when model is not present.");
            if (v.Failed) return Reply.Invalid(v.Errors);
            if (v.Has("title")) chat.Title = title;
            if (model is not null) chat.Model = model;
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
        v1.MapGet("chats/{id}/messages", Handlers.Auth(store, req => FindChat(req, req.Route("id")) is { } chat
            ? Reply.Page(req.Http, chat.Messages.ToList(), MessageJson, 15)
            : Reply.NotFound()));
        v1.MapPost("chats/{id}/messages/stream", Handlers.AuthAsync(store, StreamAsync));
        v1.MapPost("interview-sessions/{id}/attachments", Handlers.AuthAsync(store, UploadAsync));
        v1.MapDelete("attachments/{id}", Handlers.Auth(store, req =>
            req.Store.Attachments.TryGetValue(req.Route("id"), out var a) && a.AccountId == req.Account.Id && req.Store.Attachments.Remove(a.Id)
                ? Results.NoContent()
                : Reply.NotFound()));
        v1.MapPost("chats/{id}/transcriptions", Handlers.AuthAsync(store, TranscribeAsync));
    }

    internal static Session? FindSession(Req req, string id) =>
        req.Store.Sessions.TryGetValue(id, out var s) && s.AccountId == req.Account.Id ? s : null;

    internal static Chat? FindChat(Req req, string id) =>
        req.Store.Chats.TryGetValue(id, out var c) && c.Session.AccountId == req.Account.Id ? c : null;

    private static Chat AddChat(BackendStore store, Session session, string? title, string model)
    {
        var chat = new Chat { Id = BackendStore.NewId("chat"), Session = session, Title = title, Model = model };
        session.Chats.Add(chat);
        session.UpdatedAt = DateTimeOffset.UtcNow;
        store.Chats[chat.Id] = chat;
        return chat;
    }

    internal static object ChatJson(Chat c) => new
    {
        id = c.Id, interview_session_id = c.Session.Id, title = c.Title, model = c.Model, context_version = c.ContextVersion, created_at = c.CreatedAt
    };

    private static object SessionJson(Session s) => new
    {
        id = s.Id, title = s.Title, vacancy_url = s.VacancyUrl, skill_pack_id = s.SkillPackId, resume_text = s.ResumeText,
        answer_language = s.AnswerLanguage, technologies = s.Technologies, additional_info = s.AdditionalInfo,
        created_at = s.CreatedAt, updated_at = s.UpdatedAt, chats = s.Chats.Select(ChatJson).ToArray()
    };

    internal static object MessageJson(Message m) => new
    {
        id = m.Id, role = m.Role, content = m.Content, mode = m.Mode, design_document_id = m.DesignDocumentId,
        design_generation_id = m.DesignGenerationId, context_version = m.ContextVersion, attachment_ids = m.AttachmentIds, created_at = m.CreatedAt
    };

    private static IResult CreateSession(Req req)
    {
        var v = new Validator(req.Body);
        var title = v.String("title", required: true);
        var vacancy = v.String("vacancy_url", max: 2048);
        var skillPack = v.String("skill_pack_id");
        var resume = v.String("resume_text", max: 50_000);
        var language = v.OneOf("answer_language", true, "ru", "en");
        var technologies = v.Strings("technologies", 20, 100);
        var info = v.String("additional_info", max: 5_000);
        if (vacancy is not null && !(Uri.TryCreate(vacancy, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
        {
            v.Add("vacancy_url", "The vacancy url field must be a valid URL.");
        }
        if (skillPack is not null && !SkillPacks.Any(p => p.Id == skillPack)) v.Add("skill_pack_id", "The selected skill pack id is invalid.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        var session = new Session
        {
            Id = BackendStore.NewId("ses"), AccountId = req.Account.Id, Title = title!, VacancyUrl = vacancy, SkillPackId = skillPack,
            ResumeText = resume, AnswerLanguage = language!, Technologies = technologies, AdditionalInfo = info
        };
        req.Store.Sessions[session.Id] = session;
        // A new session always comes with its first chat.
        AddChat(req.Store, session, null, "auto");
        return Reply.Data(SessionJson(session), 201);
    }

    /// <summary>
    /// POST chats/{id}/messages/stream: started → delta… → completed over text/event-stream. The
    /// Idempotency-Key names the answer: a repeat of a finished one is replayed with "replayed":true.
    /// </summary>
    private static async Task<IResult> StreamAsync(Req req)
    {
        StreamRecord record;
        Chat chat;
        string answer;
        int contextVersion;
        lock (req.Store.Gate)
        {
            if (FindChat(req, req.Route("id")) is not { } found) return Reply.NotFound();
            chat = found;
            if (!req.Paid) return Reply.PaymentRequired();
            var key = req.Header("Idempotency-Key");
            var v = new Validator(req.Body);
            var content = v.String("content", max: 8_000);
            var attachmentIds = v.Strings("attachment_ids", 10, 64);
            if (!Guid.TryParse(key, out _)) v.Add("idempotency_key", "The Idempotency-Key header must be a UUID.");
            if (content is null && attachmentIds.Count == 0) v.Add("content", "The content field is required when attachment ids is empty.");
            for (var i = 0; i < attachmentIds.Count; i++)
            {
                if (!req.Store.Attachments.TryGetValue(attachmentIds[i], out var a) || a.SessionId != chat.Session.Id)
                {
                    v.Add($"attachment_ids.{i}", $"The selected attachment_ids.{i} is invalid.");
                }
            }
            if (v.Failed) return Reply.Invalid(v.Errors);
            var fingerprint = Validator.Fingerprint(req.Body);
            if (chat.Streams.TryGetValue(key!, out var existing))
            {
                if (existing.Fingerprint != fingerprint) return Reply.Error(409, "idempotency_conflict", "This Idempotency-Key was used for another request.");
                if (existing.Answer is null) return Reply.Error(409, "message_in_progress", "An answer for this request is still being prepared.");
                return new SseReply(existing.AssistantMessageId, existing.Answer.Content, replayed: true, onDone: null);
            }
            contextVersion = chat.ContextVersion;
            var context = chat.Messages.Where(m => m.ContextVersion == contextVersion && m.Mode == "chat").ToList();
            answer = StandInAi.Answer(chat.Session, content, attachmentIds.Count, context);
            record = new StreamRecord { Fingerprint = fingerprint, AssistantMessageId = BackendStore.NewId("msg") };
            chat.Streams[key!] = record;
            chat.Messages.Add(new Message(BackendStore.NewId("msg"), "user", content ?? "", "chat", null, null, contextVersion, attachmentIds, DateTimeOffset.UtcNow));
            chat.Session.UpdatedAt = DateTimeOffset.UtcNow;
            if (chat.Title is null && content is not null) chat.Title = content.Length > 60 ? content[..60].TrimEnd() + "…" : content;
        }
        await Task.CompletedTask;
        return new SseReply(record.AssistantMessageId, answer, replayed: false, onDone: () =>
        {
            lock (req.Store.Gate)
            {
                record.Answer = new Message(record.AssistantMessageId, "assistant", answer, "chat", null, null, contextVersion, [], DateTimeOffset.UtcNow);
                chat.Messages.Add(record.Answer);
            }
        });
    }

    /// <summary>Writes the answer as SSE in small word groups; onDone runs once the last delta is out.</summary>
    private sealed class SseReply(string messageId, string answer, bool replayed, Action? onDone) : IResult
    {
        public async Task ExecuteAsync(HttpContext http)
        {
            var response = http.Response;
            response.StatusCode = 200;
            response.ContentType = "text/event-stream; charset=utf-8";
            response.Headers.CacheControl = "no-cache";
            await response.StartAsync();
            var token = http.RequestAborted;
            async Task Send(string name, object data)
            {
                var json = JsonSerializer.Serialize(data, Reply.Json);
                await response.WriteAsync($"event: {name}\ndata: {json}\n\n", Encoding.UTF8, token);
                await response.Body.FlushAsync(token);
            }
            try
            {
                await Send("started", replayed ? new { message_id = messageId, replayed } : new { message_id = messageId });
                if (replayed)
                {
                    await Send("delta", new { text = answer, replayed });
                }
                else
                {
                    await response.WriteAsync(": ping\n\n", token);
                    var words = answer.Split(' ');
                    for (var i = 0; i < words.Length; i += 3)
                    {
                        await Task.Delay(15, token);
                        await Send("delta", new { text = (i == 0 ? "" : " ") + string.Join(' ', words.Skip(i).Take(3)) });
                    }
                    onDone?.Invoke();
                }
                await Send("completed", replayed ? new { message_id = messageId, replayed } : new { message_id = messageId });
            }
            catch (OperationCanceledException)
            {
                // The client went away: the answer is not stored, and a retry under the same key starts over.
            }
        }
    }

    private static async Task<IResult> UploadAsync(Req req)
    {
        lock (req.Store.Gate)
        {
            if (FindSession(req, req.Route("id")) is null) return Reply.NotFound();
        }
        var file = req.Http.Request.HasFormContentType ? (await req.Http.Request.ReadFormAsync()).Files.GetFile("file") : null;
        var errors = new Dictionary<string, string[]>();
        if (file is null || file.Length == 0) errors["file"] = ["The file field is required."];
        else if (file.Length > MaxAttachmentBytes) errors["file"] = ["The file field must not be greater than 10240 kilobytes."];
        else if (!await IsPngAsync(file)) errors["file"] = ["The file field must be a file of type: png."];
        if (errors.Count > 0) return Reply.Invalid(errors);
        lock (req.Store.Gate)
        {
            if (FindSession(req, req.Route("id")) is not { } session) return Reply.NotFound();
            var attachment = new Attachment(BackendStore.NewId("att"), session.Id, req.Account.Id, file!.Length, DateTimeOffset.UtcNow);
            req.Store.Attachments[attachment.Id] = attachment;
            return Reply.Data(new { id = attachment.Id, mime_type = "image/png", size = attachment.Size, created_at = attachment.CreatedAt }, 201);
        }
    }

    private static async Task<bool> IsPngAsync(IFormFile file)
    {
        var head = new byte[8];
        await using var stream = file.OpenReadStream();
        return await stream.ReadAtLeastAsync(head, 8, throwOnEndOfStream: false) == 8
            && head.AsSpan().SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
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
        var errors = new Dictionary<string, string[]>();
        if (audio is null || audio.Length == 0) errors["audio"] = ["The audio field is required."];
        else if (audio.Length > MaxAudioBytes) errors["audio"] = ["The audio field must not be greater than 25600 kilobytes."];
        if (language is not null and not ("ru" or "en")) errors["language"] = ["The selected language is invalid."];
        if (errors.Count > 0) return Reply.Invalid(errors);
        using var buffer = new MemoryStream();
        await audio!.CopyToAsync(buffer);
        var text = StandInAi.Transcribe(buffer.ToArray(), language ?? sessionLanguage);
        return text is null
            ? Reply.Error(422, "invalid_audio", "The audio could not be decoded as PCM WAV.",
                new Dictionary<string, string[]> { ["audio"] = ["The audio must be a 16-bit PCM WAV file."] })
            : Reply.Data(new { text });
    }
}
