/*
 * Asynchronous string store keyed by name, with store, retrieve and remove; the retrieved value's
 * type allows null.
 */
namespace RallaLio.Platform.Abstractions;

public interface ISecureStorageService
{
    ValueTask StoreAsync(
        string key,
        string value,
        CancellationToken cancellationToken);

    ValueTask<string?> RetrieveAsync(string key, CancellationToken cancellationToken);

    ValueTask RemoveAsync(string key, CancellationToken cancellationToken);
}
