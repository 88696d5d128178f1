/*
 * Keeps one local draft per account and document, encrypted with AES-GCM under a 32-byte key held
 * in secure storage and created on the first write. The UTF-8 account/document context names the
 * file through its SHA-256 hex and also serves as associated data. A draft copied under another
 * pair's name therefore fails to decrypt. One semaphore serialises reads, writes and removals
 * across all drafts. Reading reports a missing, wrongly sized, undecryptable or unparseable file
 * as no draft rather than an error.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RallaLio.Application.SystemDesign;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Infrastructure.SystemDesign;

/// <summary>Small encrypted draft journal with an account/document corruption boundary.</summary>
public sealed class SystemDesignFileDraftStorage : ISystemDesignDraftStorage, IDisposable
{
    /// <summary>
    /// Cap on the whole file, including the 28-byte nonce and tag header.
    /// </summary>
    private const int MaximumDraftBytes = 2 * 1024 * 1024;
    private readonly ISecureStorageService _secureStorage;
    private readonly string _directory;
    private readonly SemaphoreSlim _gate;

    public SystemDesignFileDraftStorage(ISecureStorageService secureStorage, string? directory = null)
    {
        _secureStorage = secureStorage;
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RallaLioAI", "system-design");
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task<DesignDraft?> ReadAsync(string accountId, string documentId, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var path = PathFor(accountId, documentId);
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            // The file layout is a 12-byte nonce, a 16-byte tag, then the ciphertext. A file under
            // 28 bytes cannot hold that header, and one over the cap is ignored.
            if (info.Length > MaximumDraftBytes || info.Length < 12 + 16) return null;
            // Reads never create a key; without a stored key nothing can be decrypted, so there is
            // no draft.
            var key = await GetKeyAsync(false, token);
            if (key is null) return null;
            try
            {
                var encrypted = await File.ReadAllBytesAsync(path, token);
                var plain = new byte[encrypted.Length - 28];
                using var aes = new AesGcm(key, 16);
                // Decrypt verifies the tag over the ciphertext and context. A wrong key, altered
                // bytes or a different account/document throws CryptographicException, which the
                // outer filter turns into null. Blank ids throw ArgumentException, which is not
                // caught.
                aes.Decrypt(encrypted.AsSpan(0, 12), encrypted.AsSpan(28), encrypted.AsSpan(12, 16), plain, Context(accountId, documentId));
                // The plaintext buffer is cleared whether parsing succeeds or throws.
                try { return JsonSerializer.Deserialize<DesignDraft>(plain); } finally { CryptographicOperations.ZeroMemory(plain); }
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or FormatException) { return null; }
        finally { _gate.Release(); }
    }

    public async Task WriteAsync(string accountId, string documentId, DesignDraft draft, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(draft);
            try
            {
                // The limit leaves room for the 28-byte header, so a written file never exceeds
                // the size ReadAsync accepts.
                if (plain.Length > MaximumDraftBytes - 28) throw new IOException("Локальный черновик слишком большой.");
                var key = await GetKeyAsync(true, token) ?? throw new CryptographicException();
                try
                {
                    var encrypted = new byte[plain.Length + 28];
                    // A fresh random nonce is needed for every write because the same key encrypts
                    // every draft.
                    RandomNumberGenerator.Fill(encrypted.AsSpan(0, 12));
                    using var aes = new AesGcm(key, 16);
                    aes.Encrypt(encrypted.AsSpan(0, 12), plain, encrypted.AsSpan(28), encrypted.AsSpan(12, 16), Context(accountId, documentId));
                    Directory.CreateDirectory(_directory);
                    var path = PathFor(accountId, documentId);
                    var temporary = path + ".tmp";
                    // The write goes to a .tmp sibling that is then moved over the target, so an
                    // interrupted write leaves the previous draft in place rather than a truncated
                    // file.
                    await File.WriteAllBytesAsync(temporary, encrypted, token);
                    File.Move(temporary, path, overwrite: true);
                }
                finally { CryptographicOperations.ZeroMemory(key); }
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally { _gate.Release(); }
    }

    public async Task RemoveAsync(string accountId, string documentId, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        // File.Delete ignores a missing file, so removing a draft that was never written is not an
        // error.
        try { File.Delete(PathFor(accountId, documentId)); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The key is kept under one fixed name as Base64. Passing create as false lets reads look it
    /// up without generating one.
    /// </summary>
    private async Task<byte[]?> GetKeyAsync(bool create, CancellationToken token)
    {
        var existing = await _secureStorage.RetrieveAsync("system-design-draft-key-v1", token);
        if (!string.IsNullOrEmpty(existing)) return Convert.FromBase64String(existing);
        if (!create) return null;
        var key = RandomNumberGenerator.GetBytes(32);
        await _secureStorage.StoreAsync("system-design-draft-key-v1", Convert.ToBase64String(key), token);
        return key;
    }

    /// <summary>
    /// Hashing gives a fixed-length hex name free of characters from the ids, and the same pair
    /// always maps to the same file.
    /// </summary>
    private string PathFor(string accountId, string documentId) => Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Context(accountId, documentId))) + ".draft");

    private static byte[] Context(string accountId, string documentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        // The NUL separator keeps pairs such as ("ab","c") and ("a","bc") from producing the same
        // bytes.
        return Encoding.UTF8.GetBytes(accountId + "\0" + documentId);
    }

    public void Dispose() => _gate.Dispose();
}
