/*
 * Keeps one running copy of the app per user and executable path, and routes authentication
 * callback links from later launches to that copy. The first launch creates a named mutex. It then
 * listens on a named pipe that only the current user can reach. A later launch fails to create
 * that mutex, so it sends its link over the pipe and returns false. Received links go to the
 * single subscribed handler, or wait in a bounded queue until one subscribes. Each link must pass
 * the same URI check on both sides. `Dispose` stops the listener and releases the mutex, deferring
 * that work when it is called while the lock is held.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.Authentication;

public sealed class MacOSSingleInstanceCoordinator : IApplicationActivationCoordinator, IDisposable
{
    /// <summary>
    /// At most 16 links wait for a subscriber, and any beyond that are dropped.
    /// </summary>
    internal const int MaximumPendingActivations = 16;
    /// <summary>
    /// Limit on a link's UTF-8 size, enforced when sending, on the received length header, and
    /// again in validation.
    /// </summary>
    internal const int MaximumActivationBytes = 8192;
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);
    private readonly object gate = new();
    private readonly Mutex lease;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Queue<string> pending = new();
    private readonly string pipeName;
    private readonly Task listener;
    private Action<string>? activationHandler;
    private bool disposed;

    private MacOSSingleInstanceCoordinator(Mutex lease, string name, string initialActivation)
    {
        this.lease = lease;
        pipeName = CreatePipeName(name);
        // A null initial activation, meaning a launch without a link, leaves the queue empty.
        if (initialActivation is not null) pending.Enqueue(initialActivation);
        listener = ListenAsync();
    }

    public static bool TryStart(out MacOSSingleInstanceCoordinator? coordinator) =>
        TryStart([], out coordinator);

    public static bool TryStart(string[] args, out MacOSSingleInstanceCoordinator? coordinator)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        // The name comes from hashing the user name and the full executable path, so copies
        // installed at different paths do not block each other.
        var name = CreateInstanceName(Environment.UserName, Environment.ProcessPath ?? AppContext.BaseDirectory);
        var activation = ExtractActivation(args);
        if (TryAcquire(name, activation, out coordinator)) return true;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // With no link, `activation` is null and an empty message is sent, and the running
            // copy drops it.
            ForwardActivationAsync(name, activation!, timeout.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // The forward failed; this launch still ends, leaving the running copy as it is.
            Console.Error.WriteLine("Не удалось открыть уже запущенное приложение. Откройте его через Dock.");
        }
        return false;
    }

    internal static string CreateInstanceName(string user, string executable)
    {
        var canonical = user + '\n' + Path.GetFullPath(executable);
        // The hex string has 64 characters for a 32-byte SHA-256 digest, and only the first 24 are
        // kept, which covers 12 bytes of the hash.
        return "RallaLioAI.MacOS." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..24];
    }

    /// <summary>
    /// The pipe name is a second hash, taken over the instance name, and is cut to 24 hex
    /// characters in the same way.
    /// </summary>
    internal static string CreatePipeName(string instanceName) =>
        "IB." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instanceName)))[..24];

    internal static bool IsSupportedMacOSPipePath(string temporaryDirectory, string name) =>
        Utf8.GetByteCount(Path.Combine(temporaryDirectory, "CoreFxPipe_" + CreatePipeName(name))) < 104;

    private static void ValidatePipePath(string name)
    {
        if (OperatingSystem.IsMacOS() && !IsSupportedMacOSPipePath(Path.GetTempPath(), name))
        {
            throw new InvalidOperationException("Не удалось подготовить запуск приложения. Откройте его через Finder.");
        }
    }

    internal static bool TryAcquire(string name, out MacOSSingleInstanceCoordinator? coordinator) => TryAcquire(name, null, out coordinator);

    internal static bool TryAcquire(string name, string? initialActivation, out MacOSSingleInstanceCoordinator? coordinator)
    {
        if (!IsValidActivation(initialActivation)) throw new ArgumentException("Invalid activation.", nameof(initialActivation));
        ValidatePipePath(name);
        // The mutex is scoped to the current user but not to the login session.
        var options = new NamedWaitHandleOptions { CurrentUserOnly = true, CurrentSessionOnly = false };
        // `created` is true only for the process that made the mutex, and that process becomes the
        // running copy.
        var mutex = new Mutex(false, name, options, out var created);
        if (created)
        {
            // A null initial activation (a launch without a link) is not queued.
            coordinator = new MacOSSingleInstanceCoordinator(mutex, name, initialActivation!);
            return true;
        }
        mutex.Dispose();
        coordinator = null;
        return false;
    }

    public void Subscribe(Action<string> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Only the first handler is kept, and later `Subscribe` calls return quietly without
            // replacing it.
            if (activationHandler is not null) return;
            activationHandler = handler;
            while (pending.TryDequeue(out var activation)) Deliver(handler, activation);
        }
    }

    public void ReceiveActivation(string activation)
    {
        // Invalid links, including null or empty ones, are ignored before the lock is taken.
        if (!IsValidCallback(activation)) return;
        lock (gate)
        {
            if (disposed) return;
            // The handler runs while `gate` is held, which is why `Dispose` checks
            // `Monitor.IsEntered`.
            if (activationHandler is not null) Deliver(activationHandler, activation);
            else if (pending.Count < MaximumPendingActivations) pending.Enqueue(activation);
        }
    }

    /// <summary>
    /// Only the first argument that is a valid callback link is used.
    /// </summary>
    internal static string? ExtractActivation(IEnumerable<string> args) =>
        args.FirstOrDefault(IsValidCallback);

    internal static bool IsValidActivation(string? activation) => activation is null || IsValidCallback(activation);

    private static bool IsValidCallback(string activation)
    {
        try
        {
        return !string.IsNullOrEmpty(activation)
               && activation.Length <= 4096 && !activation.Any(char.IsControl) && Utf8.GetByteCount(activation) <= MaximumActivationBytes
               && Uri.TryCreate(activation, UriKind.Absolute, out var uri)
               && uri.Scheme.Equals("rallalio", StringComparison.OrdinalIgnoreCase)
               && uri.Host.Equals("auth", StringComparison.OrdinalIgnoreCase)
               && uri.AbsolutePath.Equals("/callback", StringComparison.Ordinal)
               && string.IsNullOrEmpty(uri.UserInfo) && uri.IsDefaultPort && string.IsNullOrEmpty(uri.Fragment);
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    internal static async Task ForwardActivationAsync(string name, string activation, CancellationToken cancellationToken)
    {
        if (!IsValidActivation(activation)) throw new ArgumentException("Invalid activation.", nameof(activation));
        ValidatePipePath(name);
        using var client = new NamedPipeClientStream(".", CreatePipeName(name), PipeDirection.Out,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        var payload = Utf8.GetBytes(activation ?? "");
        try
        {
            // Framing is a 4-byte length in native byte order followed by the UTF-8 bytes, and the
            // reader decodes it with `BitConverter` on the same machine.
            await client.WriteAsync(BitConverter.GetBytes(payload.Length), cancellationToken).ConfigureAwait(false);
            await client.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            await client.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    private async Task ListenAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // After a sender connects, reading its whole message must finish within 5 seconds
                // of the connection, or the read is cancelled.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                var header = new byte[sizeof(int)];
                await server.ReadExactlyAsync(header, timeout.Token).ConfigureAwait(false);
                var length = BitConverter.ToInt32(header);
                // A negative or oversized length ends this connection without reading the payload.
                if (length < 0 || length > MaximumActivationBytes) continue;
                var payload = new byte[length];
                // A zero-length payload becomes null, which validation rejects, so an empty
                // message is dropped.
                try { await server.ReadExactlyAsync(payload, timeout.Token).ConfigureAwait(false); ReceiveActivation(length == 0 ? null! : Utf8.GetString(payload)); }
                finally { CryptographicOperations.ZeroMemory(payload); }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException or DecoderFallbackException)
            {
                // After a failure the loop pauses briefly and then opens a fresh server stream.
                await Task.Delay(25, lifetime.Token).ConfigureAwait(false);
            }
        }
    }

    private static void Deliver(Action<string> handler, string activation)
    {
        // Handler exceptions are swallowed, so one failing handler call cannot break delivery of
        // the rest of the queue or the listener loop.
        try { handler(activation); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // If this thread already holds `gate`, for example inside a handler, waiting here for the
        // listener could block. The listener may be waiting for `gate` in `ReceiveActivation`, so
        // the release runs later instead.
        var deferRelease = Monitor.IsEntered(gate);
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            pending.Clear();
            activationHandler = null;
        }
        lifetime.Cancel();
        if (deferRelease) { _ = ReleaseAfterListenerAsync(); return; }
        // Waiting for the listener to finish before disposing `lifetime` and the mutex keeps it
        // from touching a disposed token source.
        try { listener.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        finally { lifetime.Dispose(); lease.Dispose(); }
    }

    private async Task ReleaseAfterListenerAsync()
    {
        // This is the deferred form of the same wait. It disposes `lifetime` and the mutex once
        // the listener loop has ended.
        try { await listener.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { lifetime.Dispose(); lease.Dispose(); }
    }
}
