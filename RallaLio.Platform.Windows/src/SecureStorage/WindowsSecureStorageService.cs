using System.Security.Cryptography;
using System.Text;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.SecureStorage;

/// <summary>
/// Keeps each value as a file encrypted with DPAPI for the current user, under the local
/// application data folder. The file name is a hash of the key, and the key is bound into the
/// encryption as entropy, so a file copied under another name does not decrypt. Blocking work runs
/// on the thread pool.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsSecureStorageService : ISecureStorageService
{
    internal const string ServiceName = "RallaLioAI";
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly string directory;

    public WindowsSecureStorageService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ServiceName, "secure-storage"))
    {
    }

    internal WindowsSecureStorageService(string directory)
    {
        this.directory = directory;
    }

    public ValueTask StoreAsync(string key, string value, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);
        cancellationToken.ThrowIfCancellationRequested();
        return new ValueTask(Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var data = Utf8.GetBytes(value);
            try
            {
                var protectedData = ProtectedData.Protect(data, Entropy(key), DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(directory);
                var path = PathFor(key);
                // Written beside the target and moved over it, so a reader never sees half a value.
                var temporaryPath = path + ".tmp";
                File.WriteAllBytes(temporaryPath, protectedData);
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(data);
            }
        }, cancellationToken));
    }

    public ValueTask<string?> RetrieveAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        cancellationToken.ThrowIfCancellationRequested();
        return new ValueTask<string?>(Task.Run<string?>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] protectedData;
            try
            {
                protectedData = File.ReadAllBytes(PathFor(key));
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing item is the normal "no value" result, not an error.
                return null;
            }

            var data = ProtectedData.Unprotect(protectedData, Entropy(key), DataProtectionScope.CurrentUser);
            try
            {
                return Utf8.GetString(data);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(data);
            }
        }, cancellationToken));
    }

    public ValueTask RemoveAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        cancellationToken.ThrowIfCancellationRequested();
        // Deleting a file that does not exist succeeds, so removal can be repeated.
        return new ValueTask(Task.Run(() => File.Delete(PathFor(key)), cancellationToken));
    }

    private string PathFor(string key) =>
        Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(key))) + ".bin");

    private static byte[] Entropy(string key) => Utf8.GetBytes(ServiceName + '\n' + key);
}
