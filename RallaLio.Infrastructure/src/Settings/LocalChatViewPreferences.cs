using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RallaLio.Application.Settings;
using RallaLio.Infrastructure.LocalFiles;

namespace RallaLio.Infrastructure.Settings;

/// <summary>
/// Chat view state in one JSON file, keyed by a hash of the account id and then by chat id. Only
/// the newest chats per account are kept.
/// </summary>
public sealed class LocalChatViewPreferences(string? filePath = null) : IChatViewPreferences, IDisposable
{
    private const int MaximumChatsPerAccount = 500;
    /// <summary>
    /// Kept as a full path, so every read and write goes to the same file.
    /// </summary>
    private readonly string filePath = Path.GetFullPath(filePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RallaLioAI", "chat-view.json"));
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<bool?> ReadSystemDesignModeAsync(string accountId, string chatId,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var accounts = await LoadAsync(cancellationToken).ConfigureAwait(false);
            // Null when the account or the chat has no saved state.
            return accounts.GetValueOrDefault(AccountKey(accountId))?.Find(item => item.ChatId == chatId)?.SystemDesignMode;
        }
        finally { gate.Release(); }
    }

    public async Task WriteSystemDesignModeAsync(string accountId, string chatId, bool isOpen)
    {
        // Takes no cancellation token: once the gate is taken, the write always runs to
        // completion.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var accounts = await LoadAsync(CancellationToken.None).ConfigureAwait(false);
            var key = AccountKey(accountId);
            // The chat moves to the end, so the oldest entries are the ones dropped past the cap.
            var chats = accounts.GetValueOrDefault(key)?.Where(item => item.ChatId != chatId).ToList() ?? [];
            chats.Add(new ChatView(chatId, isOpen));
            // For example, 500 stored chats plus a new one make 501; TakeLast keeps the newest 500
            // and drops the first.
            accounts[key] = chats.TakeLast(MaximumChatsPerAccount).ToList();
            var directory = Path.GetDirectoryName(filePath)!;
            LocalFilePathSafety.CreateDirectory(directory);
            LocalFilePathSafety.ValidateFile(filePath);
            // Written to a uniquely named file and then moved over the target, so a reader never
            // sees a half-written file.
            var temporary = $"{filePath}.{Guid.NewGuid():N}.tmp";
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(accounts)).ConfigureAwait(false);
            File.Move(temporary, filePath, overwrite: true);
        }
        finally { gate.Release(); }
    }

    public void Dispose() => gate.Dispose();

    private async Task<Dictionary<string, List<ChatView>>> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            LocalFilePathSafety.ValidateFile(filePath);
            await using var stream = File.OpenRead(filePath);
            return await JsonSerializer.DeserializeAsync<Dictionary<string, List<ChatView>>>(stream,
                cancellationToken: cancellationToken).ConfigureAwait(false) ?? [];
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException
            or JsonException)
        {
            // A missing or damaged file holds no preferences; the next write replaces it.
            return [];
        }
    }

    /// <summary>
    /// The account id is stored only as a 64-character SHA-256 hex string.
    /// </summary>
    private static string AccountKey(string accountId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountId)));

    private sealed record ChatView(string ChatId, bool SystemDesignMode);
}
