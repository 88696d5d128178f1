namespace RallaLio.Application.Authentication;

/// <summary>
/// The stored bearer token of the signed-in account.
/// </summary>
public interface IAccessTokenProvider
{
    ValueTask<string?> GetAccessTokenAsync(CancellationToken cancellationToken);

    ValueTask SetAccessTokenAsync(string token, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the stored token and returns what was stored.
    /// </summary>
    ValueTask<string?> TakeAccessTokenAsync(CancellationToken cancellationToken);

    ValueTask ClearAccessTokenAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Clears the token only while it still equals expectedToken; true when it was cleared.
    /// </summary>
    ValueTask<bool> ClearAccessTokenIfMatchesAsync(string expectedToken, CancellationToken cancellationToken);
}
