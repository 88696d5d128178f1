// Stand-in for the product's backend server: its AI model, speech recognition and design
// generator. None holds a canned reply: the answer is built from the user's text, the chat
// context and the attachment count; the transcript from the audio's length and level; a design
// from the words of the prompt.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RallaLio.Backend;

internal static partial class StandInAi
{
    [GeneratedRegex(@"[\p{L}\p{Nd}][\p{L}\p{Nd}+#]*")]
    private static partial Regex WordPattern();

    private static IEnumerable<string> Words(string? text) => WordPattern().Matches(text ?? "").Select(m => m.Value);

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "what", "when", "which", "that", "this", "with", "from", "have", "your", "does", "about", "there", "their", "would", "should",
        "please", "explain", "describe", "design", "system", "service", "services", "build", "create", "make", "scalable", "using",
        "architecture", "component", "components", "users", "такое", "какой", "какая", "когда", "почему", "объясни", "расскажи",
        "спроектируй", "система", "систему", "схему", "сервис", "нужно", "добавь", "сделай", "чтобы", "который"
    };

    /// <summary>The streamed answer: what was asked, its key terms, the session and the context it lands in.</summary>
    public static string Answer(Session session, string? content, int attachments, IReadOnlyList<Message> context)
    {
        var terms = Words(content).Where(w => w.Length > 3 && !StopWords.Contains(w)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(w => w.Length).Take(4).ToList();
        var asked = content is null ? null : content.Length > 120 ? content[..120].TrimEnd() + "…" : content;
        var earlier = context.Count(m => m.Role == "user");
        var stack = session.Technologies.Count > 0 ? string.Join(", ", session.Technologies) : null;
        string?[] parts =
        [
            asked is null ? $"Looking at {attachments} screenshot(s) sent without a question." : $"Question: \"{asked}\".",
            terms.Count > 0 ? $"Key terms: {string.Join(", ", terms)}; define {terms[0]} first, then give an example and the trade-offs." : null,
            stack is null ? null : $"Tie the answer to the session \"{session.Title}\" stack: {stack}.",
            attachments > 0 && asked is not null ? $"Attachments considered: {attachments}." : null,
            earlier > 0 ? $"This follows {earlier} earlier question(s) in this context." : "This is the first question in the current context.",
            session.AnswerLanguage == "ru" ? "(Answer language of the session: Russian.)" : null
        ];
        return string.Join(' ', parts.OfType<string>());
    }

    /// <summary>
    /// The transcript of a 16-bit PCM WAV from its speech length and level. Silence
    /// gives an empty text (nothing recognised); anything that is not PCM WAV gives null.
    /// </summary>
    public static string? Transcribe(byte[] wav, string language)
    {
        if (wav.Length < 44 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        int channels = 0, rate = 0, bits = 0, offset = 12, data = -1, length = 0;
        for (int size; offset + 8 <= wav.Length && data < 0; offset += 8 + size + (size & 1))
        {
            size = BitConverter.ToInt32(wav, offset + 4);
            if (size < 0) return null;
            if (wav.AsSpan(offset, 4).SequenceEqual("fmt "u8) && size >= 16 && offset + 24 <= wav.Length)
            {
                if (BitConverter.ToInt16(wav, offset + 8) != 1) return null;
                (channels, rate, bits) = (BitConverter.ToInt16(wav, offset + 10), BitConverter.ToInt32(wav, offset + 12), BitConverter.ToInt16(wav, offset + 22));
            }
            else if (wav.AsSpan(offset, 4).SequenceEqual("data"u8))
            {
                (data, length) = (offset + 8, Math.Min(size, wav.Length - offset - 8));
            }
        }
        if (data < 0 || channels <= 0 || rate <= 0 || bits != 16) return null;
        var samples = length / (2 * channels);
        var voiced = Enumerable.Range(0, samples).Select(i => Math.Pow(BitConverter.ToInt16(wav, data + i * 2 * channels) / 32768.0, 2)).Where(e => e > 1e-4).ToList();
        if (voiced.Count < rate * 0.15) return ""; // under 150 ms above about -40 dBFS: nothing recognised
        return string.Create(CultureInfo.InvariantCulture,
            $"Voice question ({language}): {voiced.Count / (double)rate:0.0} s of speech in a {samples / (double)rate:0.0} s recording, level {10 * Math.Log10(voiced.Average()):0} dBFS.");
    }

    /// <summary>queued → running (progress 1..3) → completed, each step at a fixed point of about two seconds.</summary>
    public static void AdvanceGeneration(BackendStore store, Generation g, DateTimeOffset now)
    {
        var elapsed = (now - g.CreatedAt).TotalMilliseconds;
        var plan = Plan(g.Prompt);
        (int At, string Phase, string Preview)[] steps =
        [
            (300, "analyzing", "Reading the request: " + string.Join(' ', Words(g.Prompt).Take(6))),
            (800, "designing", "Choosing components: " + string.Join(", ", plan.Select(p => p.Label).DefaultIfEmpty("core service"))),
            (1300, "reviewing", $"Connecting {plan.Count} requested component(s) to the existing {g.Document.Content["nodes"]!.AsArray().Count}")
        ];
        for (var i = (int)g.ProgressSequence; i < steps.Length && elapsed >= steps[i].At; i++)
        {
            (g.Status, g.ProgressSequence, g.Phase, g.PreviewText) = ("running", i + 1, steps[i].Phase, steps[i].Preview);
            g.StartedAt ??= g.CreatedAt.AddMilliseconds(steps[0].At);
        }
        if (elapsed >= 1800) Complete(store, g, now);
    }

    private static void Complete(BackendStore store, Generation g, DateTimeOffset now)
    {
        var doc = g.Document;
        (g.CompletedAt, doc.ActiveGenerationId) = (now, null);
        if (!store.Documents.ContainsKey(doc.Id))
        {
            g.Status = "failed";
            g.Error = new JsonObject { ["code"] = "design_generation_expired", ["message"] = "The design document was deleted.", ["retryable"] = false };
            return;
        }
        (g.EffectiveBaseContentRevision, g.RebaseCount) = (doc.ContentRevision, doc.ContentRevision > g.BaseContentRevision ? 1 : 0);
        var content = (JsonObject)doc.Content.DeepClone();
        var (nodes, edges, sections) = g.Intent == "explain" ? (new List<string>(), new List<string>(), new List<string>()) : Apply(content, g.Prompt);
        if (nodes.Count + edges.Count > 0)
        {
            doc.Content = content;
            doc.ContentRevision++;
            doc.Revisions.Add(new Revision(doc.ContentRevision, "ai", g.Id, null, now, (JsonObject)content.DeepClone()));
        }
        doc.UpdatedAt = now;
        var labels = doc.Content["nodes"]!.AsArray().ToDictionary(n => (string)n!["id"]!, n => (string)n!["label"]!);
        var message = $"Design \"{doc.Content["title"]}\": {labels.Count} components, {doc.Content["edges"]!.AsArray().Count} connections. "
            + (nodes.Count > 0 ? $"Added for \"{g.Prompt}\": {string.Join(", ", nodes.Select(id => labels[id]))}." : $"Components: {string.Join(", ", labels.Values.DefaultIfEmpty("none"))}.");
        JsonArray Array(IEnumerable<string> items) => [.. items.Select(s => (JsonNode)s)];
        g.Status = "completed";
        g.Result = new JsonObject
        {
            ["kind"] = nodes.Count + edges.Count > 0 ? "graph_updated" : "explanation", ["message"] = message,
            ["assumptions"] = new JsonArray(), ["questions"] = new JsonArray(),
            ["content_revision"] = doc.ContentRevision, ["layout_revision"] = doc.LayoutRevision,
            ["changed_node_ids"] = Array(nodes), ["removed_node_ids"] = new JsonArray(),
            ["changed_edge_ids"] = Array(edges), ["removed_edge_ids"] = new JsonArray(),
            ["document_url"] = g.DocumentUrl, ["changed_sections"] = Array(sections)
        };
        if (doc.ChatId is not null && store.Chats.TryGetValue(doc.ChatId, out var chat) && g.AssistantMessageId is not null)
        {
            chat.Messages.Add(new Message(g.AssistantMessageId, "assistant", message, "system_design", doc.Id, g.Id, chat.ContextVersion, [], now));
        }
    }

    private static readonly (string Type, string Label, string[] Stems)[] Kinds =
    [
        ("cache", "Cache", ["cache", "caching", "redis", "memcached", "кэш", "кеш"]),
        ("queue", "Message queue", ["queue", "kafka", "rabbitmq", "broker", "event", "очеред", "брокер", "событ"]),
        ("database", "Database", ["database", "db", "postgres", "mysql", "mongo", "storage", "баз", "бд", "хранилищ"]),
        ("api_gateway", "API gateway", ["gateway", "api", "шлюз"]),
        ("load_balancer", "Load balancer", ["balancer", "balancing", "балансир"]),
        ("client", "Client", ["client", "mobile", "browser", "frontend", "клиент", "мобильн", "браузер"]),
        ("external_system", "External system", ["payment", "stripe", "email", "sms", "external", "платеж", "платёж", "оплат", "внешн"])
    ];

    /// <summary>The components a prompt names: known kinds by word stem, other words of 4+ letters as services.</summary>
    private static List<(string Id, string Type, string Label, string? Technology, string Word)> Plan(string prompt)
    {
        var plan = new List<(string Id, string Type, string Label, string? Technology, string Word)>();
        foreach (var raw in Words(prompt))
        {
            var word = raw.ToLowerInvariant();
            var kind = Kinds.FirstOrDefault(k => k.Stems.Any(s => word.StartsWith(s, StringComparison.Ordinal)));
            if (kind.Type is not null && plan.All(p => p.Type != kind.Type))
            {
                var technology = word is "redis" or "memcached" or "kafka" or "rabbitmq" or "postgres" or "postgresql" or "mysql" or "mongodb" or "stripe" ? raw : null;
                plan.Add(("n-" + kind.Type.Replace('_', '-'), kind.Type, kind.Label, technology, raw));
            }
            else if (kind.Type is null && word.Length >= 4 && !StopWords.Contains(word) && word.Any(char.IsLetter)
                     && plan.Count(p => p.Type == "service") < 4 && plan.All(p => p.Word != raw))
            {
                var name = word.Length > 30 ? word[..30] : word;
                plan.Add(("n-svc-" + name, "service", $"{char.ToUpperInvariant(name[0])}{name[1..]} service", null, raw));
            }
        }
        return plan;
    }

    /// <summary>Adds the planned components (and the client, gateway and database they hang on), and wires them.</summary>
    private static (List<string> Nodes, List<string> Edges, List<string> Sections) Apply(JsonObject content, string prompt)
    {
        var (added, wired, sections) = (new List<string>(), new List<string>(), new List<string>());
        var nodes = content["nodes"]!.AsArray();
        var edges = content["edges"]!.AsArray();
        string? Id(string type) => (string?)nodes.FirstOrDefault(n => (string?)n!["type"] == type)?["id"];
        var plan = Plan(prompt);
        if (plan.All(p => p.Type != "service") && Id("service") is null) plan.Add(("n-svc-core", "service", "Core service", null, ""));
        foreach (var kind in Kinds.Where(k => k.Type is "client" or "api_gateway" or "database" && Id(k.Type) is null && plan.All(p => p.Type != k.Type)))
        {
            plan.Add(("n-" + kind.Type.Replace('_', '-'), kind.Type, kind.Label, null, ""));
        }
        foreach (var p in plan.Where(p => nodes.All(n => (string?)n!["id"] != p.Id)))
        {
            nodes.Add(new JsonObject
            {
                ["id"] = p.Id, ["type"] = p.Type, ["label"] = p.Label, ["technology"] = p.Technology, ["parent_id"] = null, ["locked"] = false,
                ["description"] = p.Word.Length > 0 ? $"Asked for as \"{p.Word}\"." : "Added to complete the design."
            });
            added.Add(p.Id);
        }
        void Edge(string? source, string? target, string type)
        {
            var id = $"e-{source}-{target}";
            if (source is null || target is null || edges.Any(e => (string?)e!["id"] == id)) return;
            edges.Add(new JsonObject { ["id"] = id, ["source"] = source, ["target"] = target, ["type"] = type, ["label"] = "", ["description"] = "", ["locked"] = false });
            wired.Add(id);
        }
        Edge(Id("client"), Id("load_balancer") ?? Id("api_gateway"), "http");
        Edge(Id("load_balancer"), Id("api_gateway"), "http");
        var services = added.Where(id => id.StartsWith("n-svc-", StringComparison.Ordinal)).ToList();
        foreach (var service in services)
        {
            Edge(Id("api_gateway"), service, "http");
            Edge(service, Id("database"), "data");
            Edge(service, Id("cache"), "data");
            Edge(service, Id("queue"), "async");
            Edge(service, Id("external_system"), "http");
        }
        foreach (var (section, changed) in new[] { ("nodes", added.Count > 0), ("edges", wired.Count > 0) })
        {
            if (changed) sections.Add(section);
        }
        return (added, wired, sections);
    }
}
