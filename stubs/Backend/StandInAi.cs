// Stand-in for the product's backend server: its AI model, speech recognition and design
// generator. None of them holds a canned reply: the answer is built from the user's text, the
// chat context and the attachment count; the transcript from the audio's length and level; a
// design from the words of the prompt.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RallaLio.Backend;

internal static partial class StandInAi
{
    [GeneratedRegex(@"[\p{L}\p{Nd}][\p{L}\p{Nd}+#.\-]*")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"\p{IsCyrillic}")]
    private static partial Regex CyrillicPattern();

    private static IEnumerable<string> Words(string? text) =>
        WordPattern().Matches(text ?? "").Select(m => m.Value.TrimEnd('.', '-'));

    private static bool IsRussian(string? text, string fallback) =>
        text is { Length: > 0 } && Words(text).Any() ? CyrillicPattern().IsMatch(text) : fallback == "ru";

    /// <summary>The streamed answer: what was asked, its key terms, the session and the context it lands in.</summary>
    public static string Answer(Session session, string? content, int attachmentCount, IReadOnlyList<Message> context)
    {
        var ru = IsRussian(content, session.AnswerLanguage);
        var terms = Words(content).Where(w => w.Length > 3 && !StopWords.Contains(w)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(w => w.Length).Take(4).ToList();
        var asked = content is null ? null : (content.Length > 120 ? content[..120].TrimEnd() + "…" : content);
        var earlier = context.Count(m => m.Role == "user");
        var stack = session.Technologies.Count > 0 ? string.Join(", ", session.Technologies) : null;
        var parts = new List<string>();
        if (ru)
        {
            parts.Add(asked is null ? $"Разбираю {attachmentCount} снимк(а) экрана без текста вопроса." : $"Вопрос: «{asked}».");
            if (terms.Count > 0) parts.Add($"Ключевые понятия: {string.Join(", ", terms)}; начните с определения {terms[0]}, затем пример и компромиссы.");
            if (stack is not null) parts.Add($"Свяжите ответ со стеком сессии «{session.Title}»: {stack}.");
            if (attachmentCount > 0 && asked is not null) parts.Add($"Учтены вложения: {attachmentCount}.");
            parts.Add(earlier > 0 ? $"Это продолжение: до него в контексте {earlier} вопрос(а)." : "Это первый вопрос в текущем контексте.");
        }
        else
        {
            parts.Add(asked is null ? $"Looking at {attachmentCount} screenshot(s) sent without a question." : $"Question: \"{asked}\".");
            if (terms.Count > 0) parts.Add($"Key terms: {string.Join(", ", terms)}; define {terms[0]} first, then give an example and the trade-offs.");
            if (stack is not null) parts.Add($"Tie the answer to the session \"{session.Title}\" stack: {stack}.");
            if (attachmentCount > 0 && asked is not null) parts.Add($"Attachments considered: {attachmentCount}.");
            parts.Add(earlier > 0 ? $"This follows {earlier} earlier question(s) in this context." : "This is the first question in the current context.");
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// The transcript of a 16-bit PCM WAV: its speech length, phrase count and level. Silence gives
    /// an empty text (nothing recognised); anything that is not PCM WAV gives null.
    /// </summary>
    public static string? Transcribe(byte[] wav, string language)
    {
        if (wav.Length < 44 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        int channels = 0, rate = 0, bits = 0, offset = 12, dataStart = -1, dataLength = 0;
        while (offset + 8 <= wav.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            var size = BitConverter.ToInt32(wav, offset + 4);
            if (size < 0) return null;
            if (id == "fmt " && size >= 16 && offset + 24 <= wav.Length)
            {
                if (BitConverter.ToInt16(wav, offset + 8) != 1) return null;
                channels = BitConverter.ToInt16(wav, offset + 10);
                rate = BitConverter.ToInt32(wav, offset + 12);
                bits = BitConverter.ToInt16(wav, offset + 22);
            }
            else if (id == "data")
            {
                dataStart = offset + 8;
                dataLength = Math.Min(size, wav.Length - dataStart);
                break;
            }
            offset += 8 + size + (size & 1);
        }
        if (dataStart < 0 || channels <= 0 || rate <= 0 || bits != 16) return null;
        var frameSamples = Math.Max(1, rate / 50); // 20 ms frames of the first channel
        var samples = dataLength / (2 * channels);
        var voicedFrames = 0;
        var phrases = 0;
        var silentRun = int.MaxValue;
        double voicedEnergy = 0;
        for (var start = 0; start < samples; start += frameSamples)
        {
            double sum = 0;
            var count = Math.Min(frameSamples, samples - start);
            for (var i = 0; i < count; i++)
            {
                double s = BitConverter.ToInt16(wav, dataStart + (start + i) * 2 * channels) / 32768.0;
                sum += s * s;
            }
            var energy = sum / count;
            if (energy > 1e-4) // about -40 dBFS
            {
                if (silentRun >= 15) phrases++; // 300 ms of silence ends a phrase
                silentRun = 0;
                voicedFrames++;
                voicedEnergy += energy;
            }
            else if (silentRun < int.MaxValue)
            {
                silentRun++;
            }
        }
        var speechSeconds = voicedFrames * frameSamples / (double)rate;
        if (speechSeconds < 0.15) return "";
        var level = 10 * Math.Log10(voicedEnergy / voicedFrames);
        var total = samples / (double)rate;
        var ci = CultureInfo.InvariantCulture;
        return language == "ru"
            ? string.Create(ci, $"Вопрос голосом: {speechSeconds:0.0} с речи из {total:0.0} с записи, фраз: {phrases}, уровень {level:0} дБ.")
            : string.Create(ci, $"Voice question: {speechSeconds:0.0} s of speech in a {total:0.0} s recording, {phrases} phrase(s), level {level:0} dBFS.");
    }

    /// <summary>queued → running (progress 1..3) → completed, each step after a fixed share of about two seconds.</summary>
    public static void AdvanceGeneration(BackendStore store, Generation g, DateTimeOffset now)
    {
        var elapsed = (now - g.CreatedAt).TotalMilliseconds;
        var ru = IsRussian(g.Prompt, "en");
        var steps = new[]
        {
            (At: 300, Phase: "analyzing", Preview: (ru ? "Разбираю запрос: " : "Reading the request: ") + string.Join(' ', Words(g.Prompt).Take(6))),
            (At: 800, Phase: "designing", Preview: (ru ? "Подбираю компоненты: " : "Choosing components: ") + string.Join(", ", Plan(g.Prompt).Select(p => p.Label).Take(4))),
            (At: 1300, Phase: "reviewing", Preview: ru ? $"Проверяю связи: компонентов в запросе {Plan(g.Prompt).Count}" : $"Checking how the {Plan(g.Prompt).Count} requested components connect")
        };
        foreach (var step in steps.Where(s => elapsed >= s.At && g.ProgressSequence < Array.IndexOf(steps, s) + 1))
        {
            g.Status = "running";
            g.StartedAt ??= g.CreatedAt.AddMilliseconds(steps[0].At);
            g.ProgressSequence = Array.IndexOf(steps, step) + 1;
            (g.Phase, g.PreviewText) = (step.Phase, step.Preview);
        }
        if (elapsed >= 1800) Complete(store, g, now, ru);
    }

    private static void Complete(BackendStore store, Generation g, DateTimeOffset now, bool ru)
    {
        var doc = g.Document;
        g.CompletedAt = now;
        doc.ActiveGenerationId = null;
        if (!store.Documents.ContainsKey(doc.Id))
        {
            g.Status = "failed";
            g.Error = new JsonObject { ["code"] = "design_generation_expired", ["message"] = "The design document was deleted.", ["retryable"] = false };
            return;
        }
        g.EffectiveBaseContentRevision = doc.ContentRevision;
        g.RebaseCount = doc.ContentRevision > g.BaseContentRevision ? 1 : 0;
        var content = (JsonObject)doc.Content.DeepClone();
        var changes = g.Intent == "explain" ? new Changes() : Apply(content, g.Prompt, ru);
        string kind;
        if (changes.Nodes.Count + changes.Edges.Count > 0)
        {
            kind = "graph_updated";
            doc.Content = content;
            doc.ContentRevision++;
            doc.Revisions.Add(new Revision(doc.ContentRevision, "ai", g.Id, null, now, (JsonObject)content.DeepClone()));
        }
        else
        {
            kind = "explanation";
        }
        doc.UpdatedAt = now;
        var nodes = doc.Content["nodes"]!.AsArray().Select(n => (string)n!["label"]!).ToList();
        var edges = doc.Content["edges"]!.AsArray().Count;
        var added = changes.Nodes.Select(id => doc.Content["nodes"]!.AsArray().First(n => (string)n!["id"]! == id)!["label"]!.ToString()).ToList();
        var message = ru
            ? $"Схема «{doc.Content["title"]}»: компонентов {nodes.Count}, связей {edges}." + (added.Count > 0 ? $" Добавлено по запросу: {string.Join(", ", added)}." : $" Состав: {string.Join(", ", nodes.DefaultIfEmpty("пусто"))}.")
            : $"Design \"{doc.Content["title"]}\": {nodes.Count} components, {edges} connections." + (added.Count > 0 ? $" Added for this request: {string.Join(", ", added)}." : $" Components: {string.Join(", ", nodes.DefaultIfEmpty("none"))}.");
        g.Status = "completed";
        g.Result = new JsonObject
        {
            ["kind"] = kind,
            ["message"] = message,
            ["assumptions"] = new JsonArray(),
            ["questions"] = new JsonArray(),
            ["content_revision"] = doc.ContentRevision,
            ["layout_revision"] = doc.LayoutRevision,
            ["changed_node_ids"] = new JsonArray(changes.Nodes.Select(id => (JsonNode)id!).ToArray()),
            ["removed_node_ids"] = new JsonArray(),
            ["changed_edge_ids"] = new JsonArray(changes.Edges.Select(id => (JsonNode)id!).ToArray()),
            ["removed_edge_ids"] = new JsonArray(),
            ["document_url"] = g.DocumentUrl,
            ["changed_sections"] = new JsonArray(changes.Sections.Select(s => (JsonNode)s!).ToArray())
        };
        if (doc.ChatId is not null && store.Chats.TryGetValue(doc.ChatId, out var chat) && g.AssistantMessageId is not null)
        {
            chat.Messages.Add(new Message(g.AssistantMessageId, "assistant", message, "system_design", doc.Id, g.Id, chat.ContextVersion, [], now));
        }
    }

    private sealed record Changes
    {
        public List<string> Nodes { get; } = [];
        public List<string> Edges { get; } = [];
        public List<string> Sections { get; } = [];
    }

    private static readonly (string Type, string[] Stems, string En, string Ru)[] Kinds =
    [
        ("cache", ["cache", "caching", "redis", "memcached", "кэш", "кеш"], "Cache", "Кэш"),
        ("queue", ["queue", "kafka", "rabbitmq", "broker", "event", "очеред", "брокер", "событ"], "Message queue", "Очередь сообщений"),
        ("database", ["database", "db", "postgres", "mysql", "mongo", "storage", "баз", "бд", "хранилищ"], "Database", "База данных"),
        ("api_gateway", ["gateway", "api", "шлюз"], "API gateway", "API-шлюз"),
        ("load_balancer", ["balancer", "balancing", "балансир"], "Load balancer", "Балансировщик"),
        ("client", ["client", "mobile", "browser", "frontend", "клиент", "мобильн", "браузер"], "Client", "Клиент"),
        ("external_system", ["payment", "stripe", "email", "sms", "external", "платеж", "платёж", "оплат", "внешн", "почт"], "External system", "Внешняя система")
    ];

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "design", "system", "service", "services", "please", "should", "would", "which", "with", "about", "there", "their", "build",
        "create", "make", "scalable", "simple", "using", "architecture", "component", "components", "where", "every", "users",
        "does", "what", "when", "which", "that", "this", "from", "have", "your", "explain", "describe",
        "какой", "какая", "какие", "когда", "почему", "зачем", "объясни", "расскажи", "спроектируй", "спроектировать", "система", "систему", "системы", "схема", "схему", "сервис", "сервиса", "сервисы", "нужно",
        "добавь", "сделай", "пожалуйста", "который", "которая", "должен", "должна", "чтобы", "архитектуру", "архитектура", "пользователей"
    };

    /// <summary>The components a prompt names: known kinds by stem, other long words as services.</summary>
    private static List<(string Id, string Type, string Label, string? Technology, string Word)> Plan(string prompt)
    {
        var ru = IsRussian(prompt, "en");
        var plan = new List<(string Id, string Type, string Label, string? Technology, string Word)>();
        foreach (var raw in Words(prompt))
        {
            var word = raw.ToLowerInvariant();
            var kind = Kinds.FirstOrDefault(k => k.Stems.Any(s => word.StartsWith(s, StringComparison.Ordinal)));
            if (kind.Type is not null)
            {
                var tech = word is "redis" or "memcached" or "kafka" or "rabbitmq" or "postgres" or "postgresql" or "mysql" or "mongodb" or "stripe" ? raw : null;
                if (plan.All(p => p.Type != kind.Type)) plan.Add(("n-" + kind.Type.Replace('_', '-'), kind.Type, ru ? kind.Ru : kind.En, tech, word));
            }
            else if (word.Length >= 4 && !StopWords.Contains(word) && word.Any(char.IsLetter) && plan.Count(p => p.Type == "service") < 4
                     && plan.All(p => p.Word != word))
            {
                var name = word.Length > 30 ? word[..30] : word;
                plan.Add(("n-svc-" + name, "service", ru ? $"Сервис «{name}»" : $"{char.ToUpperInvariant(name[0])}{name[1..]} service", null, name));
            }
        }
        return plan;
    }

    /// <summary>Adds the planned components (plus the client, gateway and database they hang on) and wires them up.</summary>
    private static Changes Apply(JsonObject content, string prompt, bool ru)
    {
        var changes = new Changes();
        var nodes = content["nodes"]!.AsArray();
        var edges = content["edges"]!.AsArray();
        JsonNode? Node(string type) => nodes.FirstOrDefault(n => (string?)n!["type"] == type);
        var plan = Plan(prompt);
        if (plan.All(p => p.Type != "service") && Node("service") is null)
        {
            plan.Add(("n-svc-core", "service", ru ? "Основной сервис" : "Core service", null, "service"));
        }
        foreach (var type in new[] { "client", "api_gateway", "database" })
        {
            var kind = Kinds.First(k => k.Type == type);
            if (Node(type) is null && plan.All(p => p.Type != type)) plan.Add(("n-" + type.Replace('_', '-'), type, ru ? kind.Ru : kind.En, null, type));
        }
        foreach (var p in plan.Where(p => nodes.All(n => (string?)n!["id"] != p.Id)))
        {
            var description = p.Word == p.Type
                ? (ru ? "Добавлен, чтобы схема была полной." : "Added to complete the design.")
                : (ru ? $"Добавлен по словам запроса «{p.Word}»." : $"Added for \"{p.Word}\" in the request.");
            nodes.Add(new JsonObject
            {
                ["id"] = p.Id, ["type"] = p.Type, ["label"] = p.Label, ["description"] = description,
                ["technology"] = p.Technology, ["parent_id"] = null, ["locked"] = false
            });
            changes.Nodes.Add(p.Id);
        }
        string? Id(string type) => (string?)Node(type)?["id"];
        void Edge(string? source, string? target, string type)
        {
            if (source is null || target is null) return;
            var id = $"e-{source}-{target}";
            if (edges.Any(e => (string?)e!["id"] == id)) return;
            edges.Add(new JsonObject { ["id"] = id, ["source"] = source, ["target"] = target, ["type"] = type, ["label"] = "", ["description"] = "", ["locked"] = false });
            changes.Edges.Add(id);
        }
        var entry = Id("load_balancer") ?? Id("api_gateway");
        Edge(Id("client"), entry, "http");
        if (Id("load_balancer") is { } lb) Edge(lb, Id("api_gateway"), "http");
        var newServices = changes.Nodes.Where(id => (string?)nodes.First(n => (string?)n!["id"] == id)!["type"] == "service").ToList();
        foreach (var service in newServices)
        {
            Edge(Id("api_gateway"), service, "http");
            Edge(service, Id("database"), "data");
            Edge(service, Id("cache"), "data");
            Edge(service, Id("queue"), "async");
            Edge(service, Id("external_system"), "http");
        }
        if (changes.Nodes.Count > 0) changes.Sections.Add("nodes");
        if (changes.Edges.Count > 0) changes.Sections.Add("edges");
        if (newServices.Count > 0) AddDetails(content, nodes, newServices, Id("database"), changes, ru);
        return changes;
    }

    /// <summary>A table and a GET/POST pair of endpoints for each new service.</summary>
    private static void AddDetails(JsonObject content, JsonArray nodes, List<string> services, string? database, Changes changes, bool ru)
    {
        var tables = content["tables"] as JsonArray ?? (JsonArray)(content["tables"] = new JsonArray());
        var endpoints = content["endpoints"] as JsonArray ?? (JsonArray)(content["endpoints"] = new JsonArray());
        foreach (var service in services)
        {
            var name = service["n-svc-".Length..];
            var tableId = "t-" + name;
            if (database is not null && tables.All(t => (string?)t!["id"] != tableId))
            {
                JsonObject Column(string column, string type, bool key) => new()
                {
                    ["name"] = column, ["data_type"] = type, ["nullable"] = false, ["primary_key"] = key, ["unique"] = key, ["description"] = ""
                };
                tables.Add(new JsonObject
                {
                    ["id"] = tableId, ["name"] = name, ["description"] = ru ? $"Данные сервиса «{name}»." : $"Records owned by the {name} service.",
                    ["database_node_id"] = database,
                    ["columns"] = new JsonArray(Column("id", "uuid", true), Column("created_at", "timestamp", false)),
                    ["indexes"] = new JsonArray(), ["locked"] = false
                });
                if (!changes.Sections.Contains("tables")) changes.Sections.Add("tables");
            }
            foreach (var method in new[] { "GET", "POST" })
            {
                var id = $"ep-{method.ToLowerInvariant()}-{name}";
                if (endpoints.Any(e => (string?)e!["id"] == id)) continue;
                endpoints.Add(new JsonObject
                {
                    ["id"] = id, ["service_node_id"] = service, ["method"] = method, ["path"] = "/" + Uri.EscapeDataString(name),
                    ["summary"] = method == "GET" ? (ru ? $"Список: {name}" : $"List {name}") : (ru ? $"Создать: {name}" : $"Create {name}"),
                    ["description"] = "", ["auth"] = "bearer", ["request_fields"] = new JsonArray(),
                    ["responses"] = new JsonArray(new JsonObject { ["status"] = method == "GET" ? 200 : 201, ["description"] = "", ["fields"] = new JsonArray() }),
                    ["table_ids"] = database is null ? new JsonArray() : new JsonArray(tableId), ["locked"] = false
                });
                if (!changes.Sections.Contains("endpoints")) changes.Sections.Add("endpoints");
            }
        }
    }
}
