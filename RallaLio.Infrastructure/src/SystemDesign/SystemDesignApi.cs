/*
 * Adapts the backend's system design endpoints to ISystemDesignApi. Each call builds a path from
 * percent-escaped ids and sends it through BackendApiClient. The "data" envelope is unwrapped and
 * its shape is checked by a DesignProtocol validator before deserializing. Where the response
 * names the requested resource, its id is compared with the one asked for. A malformed payload, a
 * failed check or an id mismatch all raise the same protocol error from DesignContractRules, and
 * idempotency keys must parse as GUIDs. Document listing follows pages up to last_page, while
 * generation and revision listings return the single page requested.
 */
using System.Globalization;
using System.Text.Json;
using RallaLio.Application.Common;
using RallaLio.Application.SystemDesign;
using RallaLio.Infrastructure.Http;

namespace RallaLio.Infrastructure.SystemDesign;

/// <summary>System Design protocol adapter for the backend API.</summary>
public sealed class SystemDesignApi : ISystemDesignApi
{
    /// <summary>
    /// Built once and shared by every deserialization; it uses web defaults plus the custom
    /// converter for the generation "progress" property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = SystemDesignJson.CreateOptions();

    private readonly BackendApiClient _client;

    public SystemDesignApi(BackendApiClient client)
    {
        _client = client;
    }

    public Task<DesignCapabilities> GetCapabilitiesAsync(CancellationToken token = default)
    {
        return ReadAsync<DesignCapabilities>(HttpMethod.Get, "system-design/capabilities", null, DesignProtocol.Capabilities, token);
    }

    public async Task<DesignDocument?> GetChatDocumentAsync(string chatId, CancellationToken token = default)
    {
        // Sent directly rather than through ReadAsync because a null "data" means the chat has no
        // design document, and must return null instead of failing validation.
        using var response = await _client.SendContractJsonAsync(HttpMethod.Get, "chats/" + Id(chatId) + "/design-document", null, token);
        var data = Data(response);
        if (data.ValueKind == JsonValueKind.Null) return null;
        var document = Validate(Deserialize<DesignDocument>(data, DesignProtocol.Document));
        // A document belonging to a different chat is treated as a broken response rather than
        // returned.
        if (document.ChatId != chatId) throw ProtocolError();
        return document;
    }

    public async Task<DesignDocument> CreateChatDocumentAsync(string chatId, DesignChatCreateRequest body, string idempotencyKey, CancellationToken token = default)
    {
        // Arguments are evaluated before the call, so a non-GUID key or blank chat id throws
        // ArgumentException without any request being sent.
        var document = Validate(await ReadAsync<DesignDocument>(HttpMethod.Post, "chats/" + Id(chatId) + "/design-document", body, DesignProtocol.Document, token, Key(idempotencyKey)));
        if (document.ChatId != chatId) throw ProtocolError();
        return document;
    }

    public async Task<IReadOnlyList<DesignDocument>> ListDocumentsAsync(string sessionId, CancellationToken token = default)
    {
        var result = new List<DesignDocument>();
        // At most 1000 pages of 20 are fetched; if the server still reports more after that, the
        // loop exits and a protocol error is thrown instead of a partial list.
        var page = 1;
        while (page <= 1000)
        {
            using var response = await _client.SendContractJsonAsync(HttpMethod.Get, "interview-sessions/" + Id(sessionId) + "/design-documents" + Page(page), null, token);
            DesignProtocol.Page(response.RootElement);
            foreach (var summary in Data(response).EnumerateArray())
            {
                DesignProtocol.DocumentSummary(summary);
                // Summaries carry only metadata, so the document is assembled by hand with a fixed
                // kind and schema version 1, title-only content and an empty layout; full content
                // and layout come from GetDocumentAsync.
                result.Add(new DesignDocument {
                    Id = summary.GetProperty("id").GetString()!,
                    InterviewSessionId = summary.GetProperty("interview_session_id").GetString()!,
                    ChatId = summary.GetProperty("chat_id").GetString()!,
                    Kind = "system_design",
                    SchemaVersion = 1,
                    ContentRevision = summary.GetProperty("content_revision").GetInt64(),
                    LayoutRevision = summary.GetProperty("layout_revision").GetInt64(),
                    Content = new DesignContent { Title = summary.GetProperty("title").GetString()! },
                    Layout = new DesignLayout(),
                    ActiveGenerationId = summary.GetProperty("active_generation_id").GetString(),
                    CreatedAt = summary.GetProperty("created_at").GetDateTimeOffset(),
                    UpdatedAt = summary.GetProperty("updated_at").GetDateTimeOffset()
                });
            }
            var meta = response.RootElement.GetProperty("meta");
            // The server must echo the requested page; asking for page 3 and getting current_page
            // 2 aborts the whole listing.
            if (meta.GetProperty("current_page").GetInt64() != page) throw ProtocolError();
            // Stops once the requested page reaches last_page; a collection reporting last_page 0
            // or 1 ends after the first request.
            if (page >= meta.GetProperty("last_page").GetInt64()) return result;
            page++;
        }

        throw ProtocolError();
    }

    public async Task<DesignDocument> CreateDocumentAsync(string sessionId, DesignCreateRequest body, string idempotencyKey, CancellationToken token = default)
    {
        return Validate(await ReadAsync<DesignDocument>(HttpMethod.Post, "interview-sessions/" + Id(sessionId) + "/design-documents", body, DesignProtocol.Document, token, Key(idempotencyKey)));
    }

    public async Task<DesignDocument> GetDocumentAsync(string documentId, CancellationToken token = default)
    {
        var document = Validate(await ReadAsync<DesignDocument>(HttpMethod.Get, "design-documents/" + Id(documentId), null, DesignProtocol.Document, token));
        if (document.Id != documentId) throw ProtocolError();
        return document;
    }

    public async Task<DesignDocument> SaveDocumentAsync(string documentId, DesignSaveRequest body, CancellationToken token = default)
    {
        // At least one section must be sent, and each section has a base revision exactly when it
        // is present. Content with BaseContentRevision 4 and no layout and no layout base passes.
        // Content without a base, or a layout base with no layout, throws before any request.
        if ((body.Content is null && body.Layout is null)
            || body.Content is null != !body.BaseContentRevision.HasValue
            || body.Layout is null != !body.BaseLayoutRevision.HasValue)
        {
            throw new ArgumentException("Each complete section must have its own base revision.", nameof(body));
        }
        var document = Validate(await ReadAsync<DesignDocument>(HttpMethod.Patch, "design-documents/" + Id(documentId), body, DesignProtocol.Document, token));
        if (document.Id != documentId) throw ProtocolError();
        return document;
    }

    public Task DeleteDocumentAsync(string documentId, CancellationToken token = default)
    {
        // No payload is read back, so unlike the other calls there is no id check here.
        return _client.SendContractWithoutResponseAsync(HttpMethod.Delete, "design-documents/" + Id(documentId), null, token);
    }

    public async Task<DesignGeneration> CreateGenerationAsync(string documentId, DesignGenerationRequest body, string idempotencyKey, CancellationToken token = default)
    {
        var generation = Validate(await ReadAsync<DesignGeneration>(HttpMethod.Post, "design-documents/" + Id(documentId) + "/generations", body, DesignProtocol.Generation, token, Key(idempotencyKey)));
        if (generation.DocumentId != documentId) throw ProtocolError();
        return generation;
    }

    public async Task<DesignGeneration> GetGenerationAsync(string generationId, CancellationToken token = default)
    {
        var generation = Validate(await ReadAsync<DesignGeneration>(HttpMethod.Get, "design-generations/" + Id(generationId), null, DesignProtocol.Generation, token));
        if (generation.Id != generationId) throw ProtocolError();
        return generation;
    }

    public async Task<DesignGeneration> CancelGenerationAsync(string generationId, CancellationToken token = default)
    {
        // Cancel is posted with an empty object body, and the returned generation must carry the
        // same id.
        var generation = Validate(await ReadAsync<DesignGeneration>(HttpMethod.Post, "design-generations/" + Id(generationId) + "/cancel", new EmptyBody(), DesignProtocol.Generation, token));
        if (generation.Id != generationId) throw ProtocolError();
        return generation;
    }

    public async Task<IReadOnlyList<DesignGeneration>> ListGenerationsAsync(string documentId, int page = 1, CancellationToken token = default)
    {
        // Returns only the one page the caller asks for; Page rejects zero or negative numbers
        // before sending.
        return await ReadPageAsync<DesignGeneration>("design-documents/" + Id(documentId) + "/generations" + Page(page), DesignProtocol.Generation, token);
    }

    public async Task<IReadOnlyList<DesignRevision>> ListRevisionsAsync(string documentId, int page = 1, CancellationToken token = default)
    {
        // List items are checked with the false flag of DesignProtocol.Revision, while
        // GetRevisionAsync uses true, so the two shapes are validated differently.
        return await ReadPageAsync<DesignRevision>("design-documents/" + Id(documentId) + "/revisions" + Page(page), data => DesignProtocol.Revision(data, false), token);
    }

    public Task<DesignRevision> GetRevisionAsync(string documentId, long revision, CancellationToken token = default)
    {
        // Invariant culture keeps the revision as plain digits in the path whatever the current
        // culture.
        return ReadAsync<DesignRevision>(HttpMethod.Get, "design-documents/" + Id(documentId) + "/revisions/" + revision.ToString(CultureInfo.InvariantCulture), null, data => DesignProtocol.Revision(data, true), token);
    }

    public async Task<DesignDocument> RestoreAsync(string documentId, DesignRestoreRequest body, string idempotencyKey, CancellationToken token = default)
    {
        using var response = await _client.SendContractJsonAsync(HttpMethod.Post, "design-documents/" + Id(documentId) + "/restore", body, token, Key(idempotencyKey));
        var data = Data(response);
        // The restore response is only a confirmation, checked for shape and document id. The
        // restored document is fetched with a second GET, which repeats the contract and id
        // checks.
        DesignProtocol.Restore(data);
        if (data.GetProperty("document_id").GetString() != documentId) throw ProtocolError();
        return await GetDocumentAsync(documentId, token);
    }

    /// <summary>
    /// Common single-object path: send, unwrap "data", validate, then deserialize. The response
    /// JsonDocument is disposed once deserialization has finished.
    /// </summary>
    private async Task<T> ReadAsync<T>(HttpMethod method, string path, object? body, Action<JsonElement> validate, CancellationToken token, string? key = null) where T : class
    {
        using var document = await _client.SendContractJsonAsync(method, path, body, token, key);
        return Deserialize<T>(Data(document), validate);
    }

    private async Task<IReadOnlyList<T>> ReadPageAsync<T>(string path, Action<JsonElement> validate, CancellationToken token) where T : class
    {
        using var document = await _client.SendContractJsonAsync(HttpMethod.Get, path, null, token);
        var data = Data(document);
        // The page envelope is validated on the root, while the items come from "data". Each item
        // is validated and deserialized separately, and one bad item fails the whole page.
        DesignProtocol.Page(document.RootElement);
        return data.EnumerateArray().Select(value => Deserialize<T>(value, validate)).ToArray();
    }

    /// <summary>
    /// Every response must be a JSON object with a "data" property; anything else, including a
    /// top-level array, is a protocol error.
    /// </summary>
    private static JsonElement Data(JsonDocument response)
    {
        if (response.RootElement.ValueKind != JsonValueKind.Object || !response.RootElement.TryGetProperty("data", out var data))
        {
            throw ProtocolError();
        }

        return data;
    }

    /// <summary>
    /// validate runs before deserialization. JSON, invalid-operation and format exceptions from
    /// either step, and a null result, all become the single protocol error. Other exception types
    /// pass through unchanged.
    /// </summary>
    private static T Deserialize<T>(JsonElement data, Action<JsonElement> validate) where T : class
    {
        try
        {
            validate(data);
            return JsonSerializer.Deserialize<T>(data, JsonOptions) ?? throw ProtocolError();
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            throw ProtocolError();
        }
    }

    internal static DesignDocument Validate(DesignDocument document) => DesignContractRules.Validate(document);
    internal static DesignGeneration Validate(DesignGeneration generation) => DesignContractRules.Validate(generation);
    internal static ApiException ProtocolError() => DesignContractRules.ProtocolError();

    /// <summary>
    /// Rejects null, empty or whitespace ids and percent-escapes the rest, so an id holding "/" or
    /// "?" stays one path segment.
    /// </summary>
    private static string Id(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return Uri.EscapeDataString(value);
    }

    /// <summary>
    /// Only GUID-parsable keys are accepted, and the value is passed on exactly as given.
    /// </summary>
    private static string Key(string value)
    {
        if (!Guid.TryParse(value, out _)) throw new ArgumentException("Idempotency key must be a UUID.", nameof(value));
        return value;
    }

    /// <summary>
    /// Page size is fixed at 20; page 2 yields "?page=2&amp;per_page=20".
    /// </summary>
    private static string Page(int page)
    {
        if (page <= 0) throw new ArgumentOutOfRangeException(nameof(page));
        return "?page=" + page.ToString(CultureInfo.InvariantCulture) + "&per_page=20";
    }
}
