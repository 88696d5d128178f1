/*
 * Test doubles shared by the infrastructure tests: an in-memory ISecureStorageService, an
 * HttpMessageHandler that answers from a test-supplied function and records every request, and a
 * temporary directory that is removed on dispose.
 */
using System.Collections.Concurrent;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Tests.Infrastructure;

/// <summary>In-memory secure storage, standing in for the platform keychain or credential store.</summary>
internal sealed class MemorySecureStorage : ISecureStorageService
{
    /// <summary>
    /// The dictionary is public so tests can inspect or seed values, and its concurrent type lets
    /// parallel calls store and remove entries without a lock.
    /// </summary>
    public ConcurrentDictionary<string, string> Items { get; } = new();

    public ValueTask StoreAsync(string key, string value, CancellationToken cancellationToken)
    {
        Items[key] = value;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A missing key gives null.
    /// </summary>
    public ValueTask<string?> RetrieveAsync(string key, CancellationToken cancellationToken) =>
        ValueTask.FromResult(Items.TryGetValue(key, out var value) ? value : null);

    public ValueTask RemoveAsync(string key, CancellationToken cancellationToken)
    {
        // Removing a key that is not there does nothing.
        Items.TryRemove(key, out _);
        return ValueTask.CompletedTask;
    }
}

/// <summary>Answers each request with the response the test builds for it.</summary>
internal sealed class ReplyHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        var response = reply(request);
        // RequestMessage is set only when the test's response has none, so client code that reads
        // response.RequestMessage sees the request.
        response.RequestMessage ??= request;
        return Task.FromResult(response);
    }
}

internal sealed class TemporaryDirectory : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named directory under the system temp folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("rallalio-tests-").FullName;

    public void Dispose()
    {
        // An IOException, such as one from a file that is still open, is swallowed so cleanup
        // never fails a test; other exceptions still propagate.
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
    }
}
