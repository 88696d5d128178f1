// Stand-in for the product's backend server: the system-design API (capabilities, chat and
// session design documents, saves with revision conflicts, generations, revisions, restore).
// Creating calls honour Idempotency-Key; generations answer 402 for an unpaid account.
using System.Text.Json.Nodes;

namespace RallaLio.Backend;

internal static class DesignRoutes
{
    private static readonly string[] NodeTypes = ["client", "load_balancer", "api_gateway", "service", "database", "cache", "queue", "external_system", "group"];

    public static void Map(RouteGroupBuilder v1, BackendStore store)
    {
        v1.MapGet("system-design/capabilities", Handlers.Auth(store, req => Reply.Data(Capabilities(req.Paid))));
        v1.MapGet("chats/{id}/design-document", Handlers.Auth(store, req =>
        {
            if (ChatRoutes.FindChat(req, req.Route("id")) is not { } chat) return Reply.NotFound();
            var doc = req.Store.Documents.Values.FirstOrDefault(d => d.ChatId == chat.Id);
            return Reply.Data(doc is null ? null : DocumentJson(doc));
        }));
        v1.MapPost("chats/{id}/design-document", Handlers.Auth(store, req =>
        {
            if (ChatRoutes.FindChat(req, req.Route("id")) is not { } chat) return Reply.NotFound();
            if (Replay(req, "chat-document:" + chat.Id, out var done) is { } refused) return refused;
            var doc = done is not null && req.Store.Documents.TryGetValue(done, out var d) ? d
                : req.Store.Documents.Values.FirstOrDefault(x => x.ChatId == chat.Id);
            if (doc is not null) return Reply.Data(DocumentJson(doc));
            doc = NewDocument(req, chat.Session, chat.Id, chat.Title ?? chat.Session.Title);
            if (doc is null) return Reply.Invalid(new Validator(req.Body).Errors);
            Remember(req, "chat-document:" + chat.Id, doc.Id);
            return Reply.Data(DocumentJson(doc), 201);
        }));
        v1.MapGet("interview-sessions/{id}/design-documents", Handlers.Auth(store, req =>
            ChatRoutes.FindSession(req, req.Route("id")) is { } session
                ? Reply.Page(req.Http, req.Store.Documents.Values.Where(d => d.SessionId == session.Id).OrderByDescending(d => d.UpdatedAt).ToList(), SummaryJson, 20)
                : Reply.NotFound()));
        v1.MapPost("interview-sessions/{id}/design-documents", Handlers.Auth(store, req =>
        {
            if (ChatRoutes.FindSession(req, req.Route("id")) is not { } session) return Reply.NotFound();
            if (Replay(req, "session-document:" + session.Id, out var done) is { } refused) return refused;
            if (done is not null && req.Store.Documents.TryGetValue(done, out var existing)) return Reply.Data(DocumentJson(existing));
            var v = new Validator(req.Body);
            var title = v.String("title", max: 200);
            var requirements = v.String("requirements", max: 20_000);
            if (v.Failed) return Reply.Invalid(v.Errors);
            var doc = NewDocument(req, session, null, title ?? session.Title, requirements);
            Remember(req, "session-document:" + session.Id, doc!.Id);
            return Reply.Data(DocumentJson(doc), 201);
        }));
        v1.MapGet("design-documents/{id}", Handlers.Auth(store, req => FindDoc(req) is { } doc ? Reply.Data(DocumentJson(doc)) : Reply.NotFound()));
        v1.MapPatch("design-documents/{id}", Handlers.Auth(store, Save));
        v1.MapDelete("design-documents/{id}", Handlers.Auth(store, req =>
            FindDoc(req) is { } doc && req.Store.Documents.Remove(doc.Id) ? Results.NoContent() : Reply.NotFound()));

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
                g.Status = "cancelled";
                g.CompletedAt = DateTimeOffset.UtcNow;
                g.Error = new JsonObject { ["code"] = "design_generation_cancelled", ["message"] = "The generation was cancelled.", ["retryable"] = false };
                g.Document.ActiveGenerationId = null;
            }
            return Reply.Data(GenerationJson(g));
        }));
        v1.MapGet("design-documents/{id}/revisions", Handlers.Auth(store, req => FindDoc(req) is { } doc
            ? Reply.Page(req.Http, doc.Revisions.AsEnumerable().Reverse().ToList(), r => RevisionJson(r, false), 20)
            : Reply.NotFound()));
        v1.MapGet("design-documents/{id}/revisions/{revision}", Handlers.Auth(store, req =>
            FindDoc(req) is { } doc && long.TryParse(req.Route("revision"), out var n) && doc.Revisions.FirstOrDefault(r => r.ContentRevision == n) is { } rev
                ? Reply.Data(RevisionJson(rev, true))
                : Reply.NotFound()));
        v1.MapPost("design-documents/{id}/restore", Handlers.Auth(store, Restore));
    }

    private static object Capabilities(bool paid) => new
    {
        schema_version = 1,
        node_types = NodeTypes,
        edge_types = new[] { "http", "grpc", "async", "data", "dependency" },
        limits = new Dictionary<string, long>
        {
            ["max_nodes"] = 100, ["max_edges"] = 200, ["max_operations"] = 200, ["max_group_depth"] = 3, ["max_title_chars"] = 200,
            ["max_requirements_chars"] = 20_000, ["max_constraints"] = 50, ["max_constraint_chars"] = 500, ["max_decisions"] = 50,
            ["max_decision_chars"] = 1_000, ["max_label_chars"] = 120, ["max_description_chars"] = 2_000, ["max_technology_chars"] = 120,
            ["max_message_chars"] = 8_000, ["max_attachments"] = 4, ["max_selected_nodes"] = 50, ["max_body_bytes"] = 1_048_576,
            ["coordinate_abs_max"] = 100_000, ["max_semantic_rebases"] = 3, ["max_tables"] = 50, ["max_columns_per_table"] = 100,
            ["max_indexes_per_table"] = 20, ["max_table_relations"] = 100, ["max_endpoints"] = 100, ["max_endpoint_fields"] = 50,
            ["max_endpoint_responses"] = 10, ["max_load_estimates"] = 20, ["max_detail_text_chars"] = 2_000
        },
        features = new { data_model = true, api_contracts = true, capacity_estimates = true },
        access = new
        {
            can_generate = paid, reason = paid ? null : "subscription_required", has_active_subscription = paid,
            free_requests_limit = 0, free_requests_used = 0, free_requests_reserved = 0, free_requests_remaining = 0
        }
    };

    private static DesignDoc? FindDoc(Req req) =>
        req.Store.Documents.TryGetValue(req.Route("id"), out var d) && d.AccountId == req.Account.Id ? d : null;

    private static Generation? FindGeneration(Req req) =>
        req.Store.Generations.TryGetValue(req.Route("id"), out var g) && g.Document.AccountId == req.Account.Id ? g : null;

    /// <summary>Checks the Idempotency-Key: a bad key or a key reused for another body is refused; a known one hands back its result id.</summary>
    private static IResult? Replay(Req req, string scope, out string? resultId)
    {
        resultId = null;
        var key = req.Header("Idempotency-Key");
        if (!Guid.TryParse(key, out _))
        {
            return Reply.Invalid(new Dictionary<string, string[]> { ["idempotency_key"] = ["The Idempotency-Key header must be a UUID."] });
        }
        if (!req.Store.Idempotency.TryGetValue($"{req.Account.Id}|{scope}|{key}", out var seen)) return null;
        if (seen.Fingerprint != Validator.Fingerprint(req.Body)) return Reply.Error(409, "idempotency_conflict", "This Idempotency-Key was used for another request.");
        resultId = seen.ResultId;
        return null;
    }

    private static void Remember(Req req, string scope, string resultId) =>
        req.Store.Idempotency[$"{req.Account.Id}|{scope}|{req.Header("Idempotency-Key")}"] = (Validator.Fingerprint(req.Body), resultId);

    private static DesignDoc? NewDocument(Req req, Session session, string? chatId, string fallbackTitle, string? requirements = null)
    {
        var v = new Validator(req.Body);
        var title = v.String("title", max: 200) ?? fallbackTitle;
        requirements ??= v.String("requirements", max: 20_000);
        if (v.Failed) return null;
        var content = new JsonObject
        {
            ["title"] = title.Length > 200 ? title[..200] : title, ["requirements"] = requirements ?? "",
            ["constraints"] = new JsonArray(), ["decisions"] = new JsonArray(), ["nodes"] = new JsonArray(), ["edges"] = new JsonArray()
        };
        var doc = new DesignDoc { Id = BackendStore.NewId("dd"), AccountId = req.Account.Id, SessionId = session.Id, ChatId = chatId, Content = content };
        doc.Revisions.Add(new Revision(1, "initial", null, null, doc.CreatedAt, (JsonObject)content.DeepClone()));
        req.Store.Documents[doc.Id] = doc;
        return doc;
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

    private static object RevisionJson(Revision r, bool withContent) => withContent
        ? new { content_revision = r.ContentRevision, source = r.Source, generation_id = r.GenerationId, restored_from_revision = r.RestoredFromRevision, created_at = r.CreatedAt, content = r.Content }
        : new { content_revision = r.ContentRevision, source = r.Source, generation_id = r.GenerationId, restored_from_revision = r.RestoredFromRevision, created_at = r.CreatedAt };

    private static object GenerationJson(Generation g) => new
    {
        id = g.Id, document_id = g.Document.Id, chat_id = g.Document.ChatId, user_message_id = g.UserMessageId,
        assistant_message_id = g.AssistantMessageId, status = g.Status,
        input = new
        {
            base_content_revision = g.BaseContentRevision, content = g.Prompt, attachment_ids = g.AttachmentIds,
            selected_node_ids = g.SelectedNodeIds, intent = g.Intent
        },
        base_content_revision = g.BaseContentRevision,
        effective_base_content_revision = g.EffectiveBaseContentRevision,
        rebase_count = g.RebaseCount, result = g.Result, error = g.Error,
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
        if (layout is not null) CheckLayout(layout, v);
        if (v.Failed) return Reply.Invalid(v.Errors);
        if ((baseContent is not null && baseContent != doc.ContentRevision) || (baseLayout is not null && baseLayout != doc.LayoutRevision))
        {
            return Reply.Error(409, "design_revision_conflict", "The design document was changed since the base revision.");
        }
        var now = DateTimeOffset.UtcNow;
        if (content is not null)
        {
            doc.Content = (JsonObject)content.DeepClone();
            doc.ContentRevision++;
            doc.Revisions.Add(new Revision(doc.ContentRevision, "manual", null, null, now, (JsonObject)content.DeepClone()));
        }
        if (layout is not null)
        {
            doc.Layout = (JsonObject)layout.DeepClone();
            doc.LayoutRevision++;
        }
        doc.UpdatedAt = now;
        return Reply.Data(DocumentJson(doc));
    }

    /// <summary>Fills the keys a client may leave out and rejects content the reply could not carry.</summary>
    private static void CheckContent(JsonObject content, Validator v)
    {
        if (content["title"] is not JsonValue title || string.IsNullOrWhiteSpace(title.ToString())) v.Add("content.title", "The content title field is required.");
        content["requirements"] ??= "";
        foreach (var key in new[] { "constraints", "decisions", "nodes", "edges" }) content[key] ??= new JsonArray();
        if (content["nodes"] is not JsonArray nodes || content["edges"] is not JsonArray edges || content["decisions"] is not JsonArray)
        {
            v.Add("content", "The content nodes, edges and decisions must be arrays.");
            return;
        }
        if (nodes.Count > 100) v.Add("content.nodes", "The content nodes field must not have more than 100 items.");
        if (edges.Count > 200) v.Add("content.edges", "The content edges field must not have more than 200 items.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < nodes.Count; i++)
        {
            if (nodes[i] is not JsonObject n || string.IsNullOrWhiteSpace((string?)n["id"]) || !NodeTypes.Contains((string?)n["type"])
                || string.IsNullOrWhiteSpace((string?)n["label"]) || !ids.Add((string)n["id"]!))
            {
                v.Add($"content.nodes.{i}", $"The content.nodes.{i} must have a unique id, a known type and a label.");
                continue;
            }
            n["description"] ??= "";
            if (!n.ContainsKey("technology")) n["technology"] = null;
            if (!n.ContainsKey("parent_id")) n["parent_id"] = null;
            n["locked"] ??= false;
        }
        for (var i = 0; i < edges.Count; i++)
        {
            if (edges[i] is not JsonObject e || string.IsNullOrWhiteSpace((string?)e["id"]) || string.IsNullOrWhiteSpace((string?)e["type"])
                || !ids.Contains((string?)e["source"] ?? "") || !ids.Contains((string?)e["target"] ?? ""))
            {
                v.Add($"content.edges.{i}", $"The content.edges.{i} must have an id, a type and existing source and target nodes.");
                continue;
            }
            e["label"] ??= "";
            e["description"] ??= "";
            e["locked"] ??= false;
        }
    }

    private static void CheckLayout(JsonObject layout, Validator v)
    {
        layout["nodes"] ??= new JsonArray();
        if (layout["nodes"] is not JsonArray positions)
        {
            v.Add("layout.nodes", "The layout nodes field must be an array.");
            return;
        }
        for (var i = 0; i < positions.Count; i++)
        {
            if (positions[i] is not JsonObject p || string.IsNullOrWhiteSpace((string?)p["node_id"] ?? (string?)p["nodeId"])
                || !Finite(p["x"]) || !Finite(p["y"]))
            {
                v.Add($"layout.nodes.{i}", $"The layout.nodes.{i} must have a node id and finite x and y.");
            }
        }
        static bool Finite(JsonNode? n) => n is JsonValue value && value.TryGetValue<double>(out var d) && double.IsFinite(d);
    }

    /// <summary>POST generations: 402 when unpaid, 409 while another one runs; the job then advances on its own clock.</summary>
    private static IResult Generate(Req req)
    {
        if (FindDoc(req) is not { } doc) return Reply.NotFound();
        var scope = "generation:" + doc.Id;
        if (Replay(req, scope, out var done) is { } refused) return refused;
        if (done is not null && req.Store.Generations.TryGetValue(done, out var earlier)) return Reply.Data(GenerationJson(earlier));
        if (!req.Paid) return Reply.PaymentRequired();
        if (doc.ActiveGenerationId is not null)
        {
            return Reply.Error(409, "design_generation_in_progress", "A generation is already running for this design document.");
        }
        var v = new Validator(req.Body);
        var prompt = v.String("content", required: true, max: 8_000);
        var intent = v.OneOf("intent", false, "auto", "explain", "edit") ?? "auto";
        var attachmentIds = v.Strings("attachment_ids", 4, 64);
        var selected = v.Strings("selected_node_ids", 50, 200);
        var baseRevision = v.Integer("base_content_revision") ?? doc.ContentRevision;
        if (baseRevision > doc.ContentRevision) v.Add("base_content_revision", "The base content revision does not exist.");
        for (var i = 0; i < attachmentIds.Count; i++)
        {
            if (!req.Store.Attachments.TryGetValue(attachmentIds[i], out var a) || a.SessionId != doc.SessionId)
            {
                v.Add($"attachment_ids.{i}", $"The selected attachment_ids.{i} is invalid.");
            }
        }
        if (v.Failed) return Reply.Invalid(v.Errors);
        var chat = doc.ChatId is not null && req.Store.Chats.TryGetValue(doc.ChatId, out var c) ? c : null;
        var generation = new Generation
        {
            Id = BackendStore.NewId("dg"), Document = doc, Prompt = prompt!, Intent = intent, AttachmentIds = attachmentIds,
            SelectedNodeIds = selected, BaseContentRevision = baseRevision, EffectiveBaseContentRevision = baseRevision,
            UserMessageId = chat is null ? null : BackendStore.NewId("msg"), AssistantMessageId = chat is null ? null : BackendStore.NewId("msg"),
            DocumentUrl = $"{req.Http.Request.Scheme}://{req.Http.Request.Host}/system-design/{doc.Id}"
        };
        chat?.Messages.Add(new Message(generation.UserMessageId!, "user", prompt!, "system_design", doc.Id, generation.Id, chat.ContextVersion, attachmentIds, generation.CreatedAt));
        req.Store.Generations[generation.Id] = generation;
        doc.ActiveGenerationId = generation.Id;
        Remember(req, scope, generation.Id);
        return Reply.Data(GenerationJson(generation), 201);
    }

    private static IResult Restore(Req req)
    {
        if (FindDoc(req) is not { } doc) return Reply.NotFound();
        var scope = "restore:" + doc.Id;
        if (Replay(req, scope, out var done) is { } refused) return refused;
        if (done is not null)
        {
            var parts = done.Split(':').Select(long.Parse).ToArray();
            return Reply.Data(new { document_id = doc.Id, restored_from_revision = parts[0], content_revision = parts[1], layout_revision = parts[2] });
        }
        var v = new Validator(req.Body);
        var target = v.Has("revision") ? v.Integer("revision", required: true)
            : v.Has("restored_from_revision") ? v.Integer("restored_from_revision", required: true)
            : v.Has("target_revision") ? v.Integer("target_revision", required: true)
            : v.Integer("content_revision", required: true);
        var baseRevision = v.Has("base_content_revision") ? v.Integer("base_content_revision") : null;
        var revision = doc.Revisions.FirstOrDefault(r => r.ContentRevision == target);
        if (target is not null && revision is null) v.Add("revision", "The selected revision is invalid.");
        if (v.Failed) return Reply.Invalid(v.Errors);
        if (doc.ActiveGenerationId is not null) return Reply.Error(409, "design_generation_in_progress", "A generation is running for this design document.");
        if (baseRevision is not null && baseRevision != doc.ContentRevision)
        {
            return Reply.Error(409, "design_revision_conflict", "The design document was changed since the base revision.");
        }
        var now = DateTimeOffset.UtcNow;
        doc.Content = (JsonObject)revision!.Content.DeepClone();
        doc.ContentRevision++;
        doc.UpdatedAt = now;
        doc.Revisions.Add(new Revision(doc.ContentRevision, "restore", null, revision.ContentRevision, now, (JsonObject)revision.Content.DeepClone()));
        Remember(req, scope, $"{revision.ContentRevision}:{doc.ContentRevision}:{doc.LayoutRevision}");
        return Reply.Data(new { document_id = doc.Id, restored_from_revision = revision.ContentRevision, content_revision = doc.ContentRevision, layout_revision = doc.LayoutRevision });
    }
}
