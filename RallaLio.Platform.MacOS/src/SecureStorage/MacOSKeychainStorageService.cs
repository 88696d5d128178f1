/*
 * Implements string secure storage on the keychain under the fixed service name RallaLioAI, with
 * the caller's key as the account. Each operation checks its arguments synchronously, then runs
 * the blocking native call on the thread pool, converting between strings and UTF-8 bytes and
 * zeroing those byte arrays afterwards. ItemNotFound means null on read and success on remove, and
 * any other non-success status throws.
 */
using System.Security.Cryptography;
using System.Text;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.SecureStorage;

internal sealed class MacOSKeychainStorageService : ISecureStorageService
{
    internal const string ServiceName = "RallaLioAI";
    /// <summary>
    /// No byte-order mark and throwOnInvalidBytes set, so stored bytes that are not valid UTF-8
    /// throw on read instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly IMacOSKeychainNative native;

    public MacOSKeychainStorageService()
        : this(new MacOSKeychainNative())
    {
    }

    internal MacOSKeychainStorageService(IMacOSKeychainNative native)
    {
        this.native = native;
    }

    public ValueTask StoreAsync(string key, string value, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);
        cancellationToken.ThrowIfCancellationRequested();
        // The token given to Task.Run cancels the task if it has not started; the check inside
        // catches cancellation that arrives before the native call.
        return new ValueTask(Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var data = Utf8.GetBytes(value);
            try
            {
                CheckStatus(native.Store(ServiceName, key, data));
            }
            finally
            {
                // Clears the managed copy of the secret whether or not the store succeeded.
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
            byte[]? data = null;
            try
            {
                var status = native.Retrieve(ServiceName, key, out data);
                // A missing key is an ordinary result, returned as null rather than an error.
                if (status == KeychainStatus.ItemNotFound)
                {
                    return null;
                }

                CheckStatus(status);
                if (data is null)
                {
                    throw new InvalidOperationException("The secure storage returned an invalid value.");
                }
                return Utf8.GetString(data);
            }
            finally
            {
                // The native layer may have allocated data before throwing, so it is cleared
                // whenever it exists.
                if (data is not null)
                {
                    CryptographicOperations.ZeroMemory(data);
                }
            }
        }, cancellationToken));
    }

    public ValueTask RemoveAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        cancellationToken.ThrowIfCancellationRequested();
        return new ValueTask(Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = native.Remove(ServiceName, key);
            // Removing a key that does not exist counts as success.
            if (status != KeychainStatus.ItemNotFound)
            {
                CheckStatus(status);
            }
        }, cancellationToken));
    }

    private static void CheckStatus(int status)
    {
        if (status != KeychainStatus.Success)
        {
            throw new InvalidOperationException($"Secure storage operation failed (OSStatus {status}).");
        }
    }
}
