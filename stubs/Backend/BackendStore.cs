// Stand-in for the product's backend server: its in-memory state (accounts, tokens, sessions,
// chats, messages, attachments, design documents and generations, social sign-in attempts).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RallaLio.Backend;

/// <summary>
/// Everything the stand-in keeps, guarded by <see cref="Gate"/>. Every account answers unpaid
/// unless a test marks it paid through <see cref="SetPaid"/>.
/// </summary>
public sealed class BackendStore
{
    internal readonly object Gate = new();
    internal readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, Account> Tokens = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, Chat> Chats = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, Attachment> Attachments = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, DesignDoc> Documents = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, Generation> Generations = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, SocialAttempt> SocialAttempts = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, SocialAttempt> SocialCodes = new(StringComparer.Ordinal);
    /// <summary>Idempotency-Key records: "account|scope|key" → (request fingerprint, result id).</summary>
    internal readonly Dictionary<string, (string Fingerprint, string ResultId)> Idempotency = new(StringComparer.Ordinal);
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

    internal static string NewId(string prefix) =>
        prefix + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(10));

    internal static string NewSecret(int bytes = 32) =>
        System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

    internal string IssueToken(Account account)
    {
        var token = account.Id + "|" + NewSecret();
        Tokens[token] = account;
        return token;
    }

    /// <summary>Moves every queued or running generation on as far as the elapsed time allows.</summary>
    internal void Advance(DateTimeOffset now)
    {
        foreach (var generation in Generations.Values.Where(g => g.Status is "queued" or "running").ToList())
        {
            StandInAi.AdvanceGeneration(this, generation, now);
        }
    }
}

internal sealed class Account
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public required string Name { get; init; }
    public byte[] PasswordSalt { get; init; } = [];
    public byte[] PasswordHash { get; init; } = [];
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
}

internal sealed class Session
{
    public required string Id { get; init; }
    public required string AccountId { get; init; }
    public required string Title { get; set; }
    public string? VacancyUrl { get; set; }
    public string? SkillPackId { get; set; }
    public string? ResumeText { get; set; }
    public string AnswerLanguage { get; set; } = "ru";
    public List<string> Technologies { get; set; } = [];
    public string? AdditionalInfo { get; set; }
    public List<Chat> Chats { get; } = [];
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

internal sealed class Chat
{
    public required string Id { get; init; }
    public required Session Session { get; init; }
    public string? Title { get; set; }
    public required string Model { get; set; }
    public int ContextVersion { get; set; }
    public List<Message> Messages { get; } = [];
    /// <summary>Message streams by Idempotency-Key; Done is set once the answer is complete.</summary>
    public Dictionary<string, StreamRecord> Streams { get; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

internal sealed class StreamRecord
{
    public required string Fingerprint { get; init; }
    public required string AssistantMessageId { get; init; }
    public Message? Answer { get; set; }
}

internal sealed record Message(
    string Id, string Role, string Content, string Mode, string? DesignDocumentId,
    string? DesignGenerationId, int ContextVersion, IReadOnlyList<string> AttachmentIds, DateTimeOffset CreatedAt);

internal sealed record Attachment(string Id, string SessionId, string AccountId, long Size, DateTimeOffset CreatedAt);

internal sealed class SocialAttempt
{
    public required string RequestId { get; init; }
    public required string Provider { get; init; }
    public required string CodeChallenge { get; init; }
    public required string State { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public string? Code { get; set; }
    public string? Email { get; set; }
}

internal sealed class DesignDoc
{
    public required string Id { get; init; }
    public required string AccountId { get; init; }
    public required string SessionId { get; init; }
    public string? ChatId { get; init; }
    public long ContentRevision { get; set; } = 1;
    public long LayoutRevision { get; set; } = 1;
    public required JsonObject Content { get; set; }
    public JsonObject Layout { get; set; } = new() { ["nodes"] = new JsonArray() };
    public string? ActiveGenerationId { get; set; }
    public List<Revision> Revisions { get; } = [];
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

internal sealed record Revision(long ContentRevision, string Source, string? GenerationId, long? RestoredFromRevision, DateTimeOffset CreatedAt, JsonObject Content);

internal sealed class Generation
{
    public required string Id { get; init; }
    public required DesignDoc Document { get; init; }
    public string? UserMessageId { get; init; }
    public string? AssistantMessageId { get; init; }
    public string Status { get; set; } = "queued";
    public required string Prompt { get; init; }
    public required string Intent { get; init; }
    public required IReadOnlyList<string> AttachmentIds { get; init; }
    public required IReadOnlyList<string> SelectedNodeIds { get; init; }
    public required long BaseContentRevision { get; init; }
    public long EffectiveBaseContentRevision { get; set; }
    public int RebaseCount { get; set; }
    public required string DocumentUrl { get; init; }
    public JsonObject? Result { get; set; }
    public JsonObject? Error { get; set; }
    public long ProgressSequence { get; set; }
    public string? Phase { get; set; }
    public string? PreviewText { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}
