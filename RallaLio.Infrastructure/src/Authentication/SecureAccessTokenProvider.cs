using RallaLio.Application.Authentication;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Infrastructure.Authentication;

/// <summary>
/// Stores the local browser-session token behind the platform secure-storage
/// abstraction. The implementation serializes access because secure-storage
/// backends are not guaranteed to be reentrant.
///
/// The token is a bearer secret: it never enters a log line.
/// </summary>
internal sealed class SecureAccessTokenProvider(ISecureStorageService secureStorage)
    : IAccessTokenProvider, IDisposable
{
    // Single fixed key for the one session-token slot.
    // NEVER log this key, the stored value, or use the value as a log field.
    private const string AccessTokenKey = "access-token";

    /// <summary>
    /// One slot makes every operation below run alone, so read-then-remove sequences cannot
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim synchronization = new(1, 1);

    public async ValueTask<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the slot is taken, so the finally block never
        // releases an unheld slot.
        await synchronization.WaitAsync(cancellationToken);
        try
        {
            return await secureStorage.RetrieveAsync(AccessTokenKey, cancellationToken);
        }
        finally
        {
            synchronization.Release();
        }
    }

    public async ValueTask SetAccessTokenAsync(string token, CancellationToken cancellationToken)
    {
        // Empty or whitespace tokens are rejected before locking, so the store never holds a blank
        // value.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        await synchronization.WaitAsync(cancellationToken);
        try
        {
            // NEVER log the token or AccessTokenKey at any level.
            await secureStorage.StoreAsync(AccessTokenKey, token, cancellationToken);
        }
        finally
        {
            synchronization.Release();
        }
    }

    /// <summary>
    /// Reads and removes the local session token inside one single-flight
    /// critical section.
    /// </summary>
    public async ValueTask<string?> TakeAccessTokenAsync(
        CancellationToken cancellationToken)
    {
        await synchronization.WaitAsync(cancellationToken);
        try
        {
            // NEVER log AccessTokenKey, the stored value, or use the value as
            // a log field.
            var token = await secureStorage.RetrieveAsync(AccessTokenKey, cancellationToken);
            // Removal is skipped for a blank or missing value, and that value is still returned to
            // the caller.
            if (!string.IsNullOrWhiteSpace(token))
            {
                await secureStorage.RemoveAsync(AccessTokenKey, cancellationToken);
            }
            return token;
        }
        finally
        {
            synchronization.Release();
        }
    }

    public async ValueTask ClearAccessTokenAsync(CancellationToken cancellationToken)
    {
        await synchronization.WaitAsync(cancellationToken);
        try
        {
            // NEVER log AccessTokenKey or use it as a log field.
            await secureStorage.RemoveAsync(AccessTokenKey, cancellationToken);
        }
        finally
        {
            synchronization.Release();
        }
    }

    /// <summary>
    /// Clears the token only while it still matches the caller's captured
    /// credential, all inside this provider's single-flight critical section.
    /// Used when the API reports the session gone (401): another caller may
    /// have completed a new consume+store since, and that living replacement
    /// must survive a late 401 from the abandoned request.
    /// </summary>
    /// <returns>True when the captured token was removed; false when the store
    /// holds a different token or is already empty.</returns>
    public async ValueTask<bool> ClearAccessTokenIfMatchesAsync(
        string expectedToken, CancellationToken cancellationToken)
    {
        // A blank expected token could match an empty store, so it is rejected up front.
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedToken);

        await synchronization.WaitAsync(cancellationToken);
        try
        {
            // NEVER log AccessTokenKey, the stored value, or use the value as
            // a log field.
            var current = await secureStorage.RetrieveAsync(AccessTokenKey, cancellationToken);
            // Ordinal comparison keeps matching exact; a null current value never equals the
            // validated expected token.
            if (!string.Equals(current, expectedToken, StringComparison.Ordinal))
            {
                return false;
            }

            await secureStorage.RemoveAsync(AccessTokenKey, cancellationToken);
            return true;
        }
        finally
        {
            synchronization.Release();
        }
    }

    /// <summary>
    /// Disposing while an operation is in flight makes its Release throw, so callers must finish
    /// first.
    /// </summary>
    public void Dispose() => synchronization.Dispose();
}
