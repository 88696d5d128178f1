// Stand-in for the product's backend server: the system-design API (capabilities, chat and
// session design documents, saves with revision conflicts, generations, revisions, restore).
// Creating calls honour Idempotency-Key; generations answer 402 for an unpaid account.
using System.Text.Json.Nodes;

namespace RallaLio.Backend;

internal static class DesignRoutes
{
    private static readonly string[] NodeTypes = ["client", "load_balancer", "api_gateway", "service", "database", "cache", "queue", "external_system", "group"];

    private static readonly Dictionary<string, long> Limits = new()
    {
        ["max_nodes"] = 100, ["max_edges"] = 200, ["max_operations"] = 200, ["max_group_depth"] = 3, ["max_title_chars"] = 200,
        ["max_requirements_chars"] = 20_000, ["max_constraints"] = 50, ["max_constraint_chars"] = 500, ["max_decisions"] = 50,
        ["max_decision_chars"] = 1_000, ["max_label_chars"] = 120, ["max_description_chars"] = 2_000, ["max_technology_chars"] = 120,
        ["max_message_chars"] = 8_000, ["max_attachments"] = 4, ["max_selected_nodes"] = 50, ["max_body_bytes"] = 1_048_576,
        ["coordinate_abs_max"] = 100_000, ["max_semantic_rebases"] = 3
    };

    public static void Map(RouteGroupBuilder v1, BackendStore store)
    {
        v1.MapGet("system-design/capabilities", Handlers.Auth(store, req => Reply.Data(new
        {
            schema_version = 1, node_types = NodeTypes, edge_types = new[] { "http", "grpc", "async", "data", "dependency" }, limits = Limits,
            features = new { data_model = true, api_contracts = true, capacity_estimates = true },
            access = new
            {
                can_generate = req.Paid, reason = req.Paid ? null : "subscription_required", has_active_subscription = req.Paid,
                free_requests_limit = 0, free_requests_used = 0, free_requests_reserved = 0, free_requests_remaining = 0
            }
        })));
        v1.MapGet("chats/{id}/design-document", Handlers.Auth(store, req => ChatRoutes.FindChat(req, req.Route("id")) is { } chat
            ? Reply.Data(req.Store.Documents.Values.FirstOrDefault(d => d.ChatId == chat.Id) is { } doc ? DocumentJson(doc) : null)
            : Reply.NotFound()));
        v1.MapPost("chats/{id}/design-document", Handlers.Auth(store, req => ChatRoutes.FindChat(req, req.Route("id")) is { } chat
            ? Create(req, chat.Session, chat, "chat-document:" + chat.Id) : Reply.NotFound()));
        v1.MapGet("interview-sessions/{id}/design-documents", Handlers.Auth(store, req => ChatRoutes.FindSession(req, req.Route("id")) is { } session
            ? Reply.Page(req.Http, req.Store.Documents.Values.Where(d => d.SessionId == session.Id).OrderByDescending(d => d.UpdatedAt).ToList(), SummaryJson, 20)
            : Reply.NotFound()));
        v1.MapPost("interview-sessions/{id}/design-documents", Handlers.Auth(store, req => ChatRoutes.FindSession(req, req.Route("id")) is { } session
            ? Create(req, session, null, "session-document:" + session.Id) : Reply.NotFound()));
        v1.MapGet("design-documents/{id}", Handlers.Auth(store, req => FindDoc(req) is { } doc ? Reply.Data(DocumentJson(doc)) : Reply.NotFound()));
        v1.MapPatch("design-documents/{id}", Handlers.Auth(store, Save));
        v1.MapDelete("design-documents/{id}", Handlers.Auth(store, req => FindDoc(req) is { } doc && req.Store.Documents.Remove(doc.Id) ? Results.NoContent() : Reply.NotFound()));
        v1.MapPost("design-documents/{id}/generations", Handlers.Auth(store, Generate));
        v1.MapGet("design-documents/{id}/generations", Handlers.Auth(store, req => FindDoc(req) is { } doc
            ? Reply.Page(req.Http, req.Store.Generations.Values.Where(g => g.Document == doc).OrderByDescending(g => g.CreatedAt).ToList(), GenerationJson, 20)
            : Reply.NotFound()));
        v1.MapGet("design-generations/{id}", Handlers.Auth(store, req => FindGeneration(req) is { } g ? Reply.Data(GenerationJson(g)) : Reply.NotFound()));
        v1.MapPost("design-generations/{id}/cancel", Handlers.Auth(store, req =>
        {
            if (FindGeneration(req) is not { } g) return Reply.NotFound();
            if (g.Status is "queued" or "running")
            {
                (g.Status, g.CompletedAt, g.Document.ActiveGenerationId) = ("cancelled", DateTimeOffset.UtcNow, null);
                g.Error = new JsonObject { ["code"] = "design_generation_cancelled", ["message"] = "The generation was cancelled.", ["retryable"] = false };
            }
            return Reply.Data(GenerationJson(g));
        }));
        v1.MapGet("design-documents/{id}/revisions", Handlers.Auth(store, req => FindDoc(req) is { } doc
            ? Reply.Page(req.Http, doc.Revisions.AsEnumerable().Reverse().ToList(), r => RevisionJson(r, false), 20)
            : Reply.NotFound()));
        v1.MapGet("design-documents/{id}/revisions/{revision}", Handlers.Auth(store, req =>
            FindDoc(req)?.Revisions.FirstOrDefault(r => r.ContentRevision.ToString() == req.Route("revision")) is { } rev ? Reply.Data(RevisionJson(rev, true)) : Reply.NotFound()));
        v1.MapPost("design-documents/{id}/restore", Handlers.Auth(store, Restore));
    }

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static DesignDoc? FindDoc(Req req) => req.Store.Documents.TryGetValue(req.Route("id"), out var d) && d.AccountId == req.Account.Id ? d : null;

    private static Generation? FindGeneration(Req req) =>
        req.Store.Generations.TryGetValue(req.Route("id"), out var g) && g.Document.AccountId == req.Account.Id ? g : null;

    /// <summary>Checks the Idempotency-Key: a bad key or one reused for another body is refused; a known one hands back its result id.</summary>
    private static IResult? Replay(Req req, string scope, out string? resultId)
    {
        resultId = null;
        var key = req.Header("Idempotency-Key");
        if (!Guid.TryParse(key, out _)) return Reply.Invalid("idempotency_key", "The Idempotency-Key header must be a UUID.");
        if (!req.Store.Idempotency.TryGetValue($"{req.Account.Id}|{scope}|{key}", out var seen)) return null;
        if (seen.Fingerprint != Validator.Fingerprint(req.Body)) return Reply.Error(409, "idempotency_conflict", "This Idempotency-Key was used for another request.");
        resultId = seen.ResultId;
        return null;
    }

    private static void Remember(Req req, string scope, string resultId) =>
        req.Store.Idempotency[$"{req.Account.Id}|{scope}|{req.Header("Idempotency-Key")}"] = (Validator.Fingerprint(req.Body), resultId);

    /// <summary>POST of a chat's document (one per chat: an existing one is returned) or of a session's document.</summary>
    private static IResult Create(Req req, Session session, Chat? chat, string scope)
    {
        if (Replay(req, scope, out var done) is { } refused) return refused;
        var existing = done is not null ? req.Store.Documents.GetValueOrDefault(done) : null;
        existing ??= chat is null ? null : req.Store.Documents.Values.FirstOrDefault(d => d.ChatId == chat.Id);
        if (existing is not null) return Reply.Data(DocumentJson(existing));
        var v = new Validator(req.Body);
        var title = v.String("title", max: 200) ?? chat?.Title ?? session.Title;
        var requirements = v.String("requirements", max: 20_000) ?? "";
        if (v.Failed) return Reply.Invalid(v.Errors);
        var content = new JsonObject
        {
            ["title"] = title.Length > 200 ? title[..200] : title, ["requirements"] = requirements,
            ["constraints"] = new JsonArray(), ["decisions"] = new JsonArray(), ["nodes"] = new JsonArray(), ["edges"] = new JsonArray()
        };
        var doc = new DesignDoc(req.Account.Id, session.Id, chat?.Id, content);
        doc.Revisions.Add(new Revision(1, "initial", null, null, doc.CreatedAt, (JsonObject)content.DeepClone()));
        req.Store.Documents[doc.Id] = doc;
        Remember(req, scope, doc.Id);
        return Reply.Data(DocumentJson(doc), 201);
    }

    private static object DocumentJson(DesignDoc d) => new
    {
        id = d.Id, interview_session_id = d.SessionId, chat_id = d.ChatId, kind = "system_design", schema_version = 1,
        content_revision = d.ContentRevision, layout_revision = d.LayoutRevision, content = d.Content, layout = d.Layout,
        active_generation_id = d.ActiveGenerationId, created_at = d.CreatedAt, updated_at = d.UpdatedAt
    };

    private static object SummaryJson(DesignDoc d) => new
    {
        id = d.Id, title = (string?)d.Content["title"], interview_session_id = d.SessionId, chat_id = d.ChatId, content_revision = d.ContentRevision,
        layout_revision = d.LayoutRevision, active_generation_id = d.ActiveGenerationId, created_at = d.CreatedAt, updated_at = d.UpdatedAt
    };

    private static object RevisionJson(Revision r, bool withContent)
    {
        var json = new JsonObject
        {
            ["content_revision"] = r.ContentRevision, ["source"] = r.Source, ["generation_id"] = r.GenerationId,
            ["restored_from_revision"] = r.RestoredFromRevision, ["created_at"] = r.CreatedAt
        };
        if (withContent) json["content"] = r.Content.DeepClone();
        return json;
    }

    private static object GenerationJson(Generation g) => new
    {
        id = g.Id, document_id = g.Document.Id, chat_id = g.Document.ChatId, user_message_id = g.UserMessageId, assistant_message_id = g.AssistantMessageId,
        status = g.Status,
        input = new { base_content_revision = g.BaseContentRevision, content = g.Prompt, attachment_ids = g.AttachmentIds, selected_node_ids = g.SelectedNodeIds, intent = g.Intent },
        base_content_revision = g.BaseContentRevision, effective_base_content_revision = g.EffectiveBaseContentRevision, rebase_count = g.RebaseCount,
        result = g.Result, error = g.Error,
        progress = g.Phase is null ? null : new { sequence = g.ProgressSequence, phase = g.Phase, preview_text = g.PreviewText },
        created_at = g.CreatedAt, started_at = g.StartedAt, completed_at = g.CompletedAt
    };

    /// <summary>PATCH: content and/or layout, each against its base revision (409 design_revision_conflict when stale).</summary>
    private static IResult Save(Req req)
    {
        if (FindDoc(req) is not { } doc) return Reply.NotFound();
        var v = new Validator(req.Body);
        var content = Validator.Find(req.Body, "content") as JsonObject;
        var layout = Validator.Find(req.Body, "layout") as JsonObject;
        var baseContent = content is null ? null : v.Integer("base_content_revision", required: true);
        var baseLayout = layout is null ? null : v.Integer("base_layout_revision", required: true);
        if (content is null && layout is null) v.Add("content", "The content field is required when layout is not present.");
        if (content is not null) CheckContent(content, v);
        var positions = layout?["nodes"] as JsonArray;
        if (layout is not null && (positions is null || positions.Any(p => p is not JsonObject o || string.IsNullOrWhiteSpace(Text(o["node_id"])) || !Finite(o["x"]) || !Finite(o["y"]))))
        {
            v.Add("layout.nodes", "The layout.nodes field must list node_id with finite x and y.");
        }
        if (v.Failed) return Reply.Invalid(v.Errors);
        if ((baseContent is not null && baseContent != doc.ContentRevision) || (baseLayout is not null && baseLayout != doc.LayoutRevision))
        {
            return Reply.Error(409, "design_revision_conflict", "The design document was changed since the base revision.");
        }
        doc.UpdatedAt = DateTimeOffset.UtcNow;
        if (content is not null)
        {
            doc.Content = (JsonObject)content.DeepClone();
            doc.Revisions.Add(new Revision(++doc.ContentRevision, "manual", null, null, doc.UpdatedAt, (JsonObject)content.DeepClone()));
        }
        if (layout is not null) (doc.Layout, doc.LayoutRevision) = ((JsonObject)layout.DeepClone(), doc.LayoutRevision + 1);
        doc.PruneLayout();
        return Reply.Data(DocumentJson(doc));

        static bool Finite(JsonNode? n) => n is JsonValue value && value.TryGetValue<double>(out var d) && double.IsFinite(d);
    }

    /// <summary>Rejects content the strict document reply could not carry (the client sends every key of each record).</summary>
    private static void CheckContent(JsonObject content, Validator v)
    {
        if (string.IsNullOrWhiteSpace(Text(content["title"]))) v.Add("content.title", "The content.title field is required.");
        if (content["nodes"] is not JsonArray nodes || content["edges"] is not JsonArray edges || nodes.Count > 100 || edges.Count > 200)
        {
            v.Add("content", "The content nodes and edges must be arrays of at most 100 and 200 items.");
            return;
        }
        var ids = new HashSet<string>();
        for (var i = 0; i < nodes.Count; i++)
        {
            if (nodes[i] is not JsonObject n || string.IsNullOrWhiteSpace(Text(n["label"])) || !NodeTypes.Contains(Text(n["type"])) || Text(n["id"]) is not { Length: > 0 } id || !ids.Add(id))
            {
                v.Add($"content.nodes.{i}", $"The content.nodes.{i} must have a unique id, a known type and a label.");
            }
        }
        for (var i = 0; i < edges.Count; i++)
        {
            if (edges[i] is not JsonObject e || string.IsNullOrWhiteSpace(Text(e["id"])) || string.IsNullOrWhiteSpace(Text(e["type"]))
                || !ids.Contains(Text(e["source"]) ?? "") || !ids.Contains(Text(e["target"]) ?? ""))
            {
                v.Add($"content.edges.{i}", $"The content.edges.{i} must have an id, a type and existing source and target nodes.");
            }
        }
    }

    /// <summary>POST generations: 402 when unpaid, 409 while another one runs; the job then advances on its own clock.</summary>
    private static IResult Generate(Req req)
    {
        if (FindDoc(req) is not { } doc) return Reply.NotFound();
        var scope = "generation:" + doc.Id;
        if (Replay(req, scope, out var done) is { } refused) return refused;
        if (done is not null && req.Store.Generations.TryGetValue(done, out var earlier)) return Reply.Data(GenerationJson(earlier));
        if (!req.Paid) return Reply.PaymentRequired();
        if (doc.ActiveGenerationId is not null) return Reply.Error(409, "design_generation_in_progress", "A generation is already running for this design document.");
        var v = new Validator(req.Body);
        var prompt = v.String("content", required: true, max: 8_000);
        var intent = v.OneOf("intent", false, "auto", "explain", "edit") ?? "auto";
        var attachmentIds = v.Strings("attachment_ids", 4, 64);
        var selected = v.Strings("selected_node_ids", 50, 200);
        var baseRevision = v.Integer("base_content_revision") ?? doc.ContentRevision;
        if (baseRevision > doc.ContentRevision) v.Add("base_content_revision", "The base_content_revision does not exist.");
        for (var i = 0; i < attachmentIds.Count; i++)
        {
            if (!req.Store.Attachments.TryGetValue(attachmentIds[i], out var a) || a.SessionId != doc.SessionId) v.Add($"attachment_ids.{i}", $"The selected attachment_ids.{i} is invalid.");
        }
        if (v.Failed) return Reply.Invalid(v.Errors);
        var chat = doc.ChatId is null ? null : req.Store.Chats.GetValueOrDefault(doc.ChatId);
        var g = new Generation(doc, prompt!, intent, baseRevision, $"{req.Http.Request.Scheme}://{req.Http.Request.Host}/system-design/{doc.Id}")
        {
            AttachmentIds = attachmentIds, SelectedNodeIds = selected,
            UserMessageId = chat is null ? null : BackendStore.NewId("msg"), AssistantMessageId = chat is null ? null : BackendStore.NewId("msg")
        };
        chat?.Messages.Add(new Message(g.UserMessageId!, "user", prompt!, "system_design", doc.Id, g.Id, chat.ContextVersion, attachmentIds, g.CreatedAt));
        req.Store.Generations[g.Id] = g;
        doc.ActiveGenerationId = g.Id;
        Remember(req, scope, g.Id);
        return Reply.Data(GenerationJson(g), 201);
    }

    /// <summary>POST restore: copies an earlier revision's content into a new revision (source "restore").</summary>
    private static IResult Restore(Req req)
    {
        if (FindDoc(req) is not { } doc) return Reply.NotFound();
        var scope = "restore:" + doc.Id;
        if (Replay(req, scope, out var done) is { } refused) return refused;
        long[] result;
        if (done is not null)
        {
            result = done.Split(':').Select(long.Parse).ToArray();
        }
        else
        {
            var v = new Validator(req.Body);
            var key = v.Has("revision") ? "revision" : "content_revision";
            var target = v.Integer(key, required: true);
            var baseRevision = v.Integer("base_content_revision");
            var revision = doc.Revisions.FirstOrDefault(r => r.ContentRevision == target);
            if (target is not null && revision is null) v.Add(key, $"The selected {key} is invalid.");
            if (v.Failed) return Reply.Invalid(v.Errors);
            if (doc.ActiveGenerationId is not null) return Reply.Error(409, "design_generation_in_progress", "A generation is running for this design document.");
            if (baseRevision is not null && baseRevision != doc.ContentRevision) return Reply.Error(409, "design_revision_conflict", "The design document was changed since the base revision.");
            (doc.Content, doc.UpdatedAt) = ((JsonObject)revision!.Content.DeepClone(), DateTimeOffset.UtcNow);
            doc.Revisions.Add(new Revision(++doc.ContentRevision, "restore", null, revision.ContentRevision, doc.UpdatedAt, (JsonObject)revision.Content.DeepClone()));
            doc.PruneLayout();
            result = [revision.ContentRevision, doc.ContentRevision, doc.LayoutRevision];
            Remember(req, scope, string.Join(':', result));
        }
        return Reply.Data(new { document_id = doc.Id, restored_from_revision = result[0], content_revision = result[1], layout_revision = result[2] });
    }
}
