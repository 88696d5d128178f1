// Stand-in for the product's backend server: its in-memory state (accounts, tokens, sessions,
// chats, messages, attachments, design documents and generations, social sign-in attempts).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RallaLio.Backend;

/// <summary>
/// Everything the stand-in keeps, guarded by Gate. Every account answers unpaid unless a test
/// marks it paid through <see cref="SetPaid"/>.
/// </summary>
public sealed class BackendStore
{
    internal readonly object Gate = new();
    internal readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, Account> Tokens = [];
    internal readonly Dictionary<string, Session> Sessions = [];
    internal readonly Dictionary<string, Chat> Chats = [];
    internal readonly Dictionary<string, Attachment> Attachments = [];
    internal readonly Dictionary<string, DesignDoc> Documents = [];
    internal readonly Dictionary<string, Generation> Generations = [];
    internal readonly Dictionary<string, SocialAttempt> SocialAttempts = [];
    internal readonly Dictionary<string, SocialAttempt> SocialCodes = [];
    /// <summary>Idempotency-Key records: "account|scope|key" → (request fingerprint, result id).</summary>
    internal readonly Dictionary<string, (string Fingerprint, string ResultId)> Idempotency = [];
    private readonly HashSet<string> paidEmails = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Marks the account with this email paid (or unpaid again); the email need not be registered yet.</summary>
    public void SetPaid(string email, bool paid = true)
    {
        lock (Gate)
        {
            if (paid) paidEmails.Add(email.Trim());
            else paidEmails.Remove(email.Trim());
        }
    }

    internal bool IsPaid(Account account) => paidEmails.Contains(account.Email);

    internal static string NewId(string prefix) => prefix + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(10));

    internal static string NewSecret(int bytes = 32) => System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

    internal string IssueToken(Account account)
    {
        var token = account.Id + "|" + NewSecret();
        Tokens[token] = account;
        return token;
    }

    /// <summary>Moves every queued or running generation on as far as the elapsed time allows.</summary>
    internal void Advance(DateTimeOffset now)
    {
        foreach (var g in Generations.Values.Where(g => g.Status is "queued" or "running").ToList()) StandInAi.AdvanceGeneration(this, g, now);
    }
}

internal sealed record Account(string Id, string Email, string Name, byte[] Salt, byte[] PasswordHash)
{
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;

    public static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
}

internal sealed class Session(string id, string accountId)
{
    public string Id = id, AccountId = accountId, Title = "", AnswerLanguage = "ru";
    public string? VacancyUrl, SkillPackId, ResumeText, AdditionalInfo;
    public List<string> Technologies = [];
    public readonly List<Chat> Chats = [];
    public readonly DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;
}

internal sealed class Chat(string id, Session session, string? title, string model)
{
    public readonly string Id = id;
    public readonly Session Session = session;
    public string? Title = title;
    public string Model = model;
    public int ContextVersion;
    public readonly List<Message> Messages = [];
    /// <summary>Message streams by Idempotency-Key; Answer is set once the answer is complete.</summary>
    public readonly Dictionary<string, StreamRecord> Streams = new(StringComparer.OrdinalIgnoreCase);
    public readonly DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
}

internal sealed class StreamRecord(string fingerprint, string assistantMessageId)
{
    public readonly string Fingerprint = fingerprint, AssistantMessageId = assistantMessageId;
    public Message? Answer;
}

internal sealed record Message(
    string Id, string Role, string Content, string Mode, string? DesignDocumentId,
    string? DesignGenerationId, int ContextVersion, IReadOnlyList<string> AttachmentIds, DateTimeOffset CreatedAt);

internal sealed record Attachment(string Id, string SessionId, string AccountId, long Size, DateTimeOffset CreatedAt);

internal sealed class SocialAttempt(string provider, string challenge, string state)
{
    public readonly string RequestId = BackendStore.NewSecret(18), Provider = provider, CodeChallenge = challenge, State = state;
    public readonly DateTimeOffset ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10);
    public string? Code, Email;
}

internal sealed class DesignDoc(string accountId, string sessionId, string? chatId, JsonObject content)
{
    public readonly string Id = BackendStore.NewId("dd"), AccountId = accountId, SessionId = sessionId;
    public readonly string? ChatId = chatId;
    public long ContentRevision = 1, LayoutRevision = 1;
    public JsonObject Content = content, Layout = new() { ["nodes"] = new JsonArray() };
    public string? ActiveGenerationId;
    public readonly List<Revision> Revisions = [];
    public readonly DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;

    /// <summary>Drops layout entries of nodes the content no longer has, as a new layout revision.</summary>
    public void PruneLayout()
    {
        var ids = Content["nodes"]!.AsArray().Select(n => (string?)n!["id"]).ToHashSet();
        var positions = Layout["nodes"]!.AsArray();
        if (positions.All(p => ids.Contains((string?)p!["node_id"]))) return;
        Layout = new JsonObject { ["nodes"] = new JsonArray([.. positions.Where(p => ids.Contains((string?)p!["node_id"])).Select(p => p!.DeepClone())]) };
        LayoutRevision++;
    }
}

internal sealed record Revision(long ContentRevision, string Source, string? GenerationId, long? RestoredFromRevision, DateTimeOffset CreatedAt, JsonObject Content);

internal sealed class Generation(DesignDoc document, string prompt, string intent, long baseRevision, string documentUrl)
{
    public readonly string Id = BackendStore.NewId("dg"), Prompt = prompt, Intent = intent, DocumentUrl = documentUrl;
    public readonly DesignDoc Document = document;
    public string? UserMessageId, AssistantMessageId, Phase, PreviewText;
    public string Status = "queued";
    public IReadOnlyList<string> AttachmentIds = [], SelectedNodeIds = [];
    public readonly long BaseContentRevision = baseRevision;
    public long EffectiveBaseContentRevision = baseRevision, ProgressSequence;
    public int RebaseCount;
    public JsonObject? Result, Error;
    public readonly DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt, CompletedAt;
}
