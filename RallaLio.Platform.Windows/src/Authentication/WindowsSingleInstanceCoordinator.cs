using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.Windows.WindowInteraction;

namespace RallaLio.Platform.Windows.Authentication;

/// <summary>
/// Keeps one running copy per user and executable path: the first launch holds a named mutex and
/// listens on a pipe, and later launches (Windows starts a new process for every sign-in link)
/// forward their callback link to it and exit. The wire format and the link rules are those of
/// the macOS coordinator.
/// </summary>
public sealed class WindowsSingleInstanceCoordinator : IApplicationActivationCoordinator, IDisposable
{
    internal const int MaximumPendingActivations = 16;
    internal const int MaximumActivationBytes = 8192;
    /// <summary>ASFW_ANY: any process may bring a window to the foreground once.</summary>
    private const int AnyProcess = -1;
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);
    private readonly Lock gate = new();
    private readonly Mutex lease;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Queue<string> pending = new();
    private readonly string pipeName;
    private readonly Task listener;
    private Action<string>? activationHandler;
    private bool disposed;

    private WindowsSingleInstanceCoordinator(Mutex lease, string name, string initialActivation)
    {
        this.lease = lease;
        pipeName = CreatePipeName(name);
        if (initialActivation is not null) pending.Enqueue(initialActivation);
        listener = ListenAsync();
    }

    public static bool TryStart(string[] args, out WindowsSingleInstanceCoordinator? coordinator)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var name = CreateInstanceName(Environment.UserName, Environment.ProcessPath ?? AppContext.BaseDirectory);
        var activation = ExtractActivation(args);
        if (TryAcquire(name, activation, out coordinator)) return true;
        try
        {
            // The running copy is a background process to Windows; this launch, which the user
            // just started, lets it come to the front.
            User32.AllowSetForegroundWindow(AnyProcess);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // A launch without a link forwards an empty payload, which asks the running copy to
            // show itself.
            ForwardActivationAsync(name, activation, timeout.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            throw new InvalidOperationException("Не удалось открыть уже запущенное приложение. Откройте его через панель задач.");
        }
        return false;
    }

    internal static string CreateInstanceName(string user, string executable)
    {
        // Paths on Windows are case-insensitive, so the same executable always gives one name.
        var canonical = user + '\n' + Path.GetFullPath(executable).ToUpperInvariant();
        return "RallaLioAI.Windows." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..24];
    }

    internal static string CreatePipeName(string instanceName) =>
        "IB." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instanceName)))[..24];

    internal static bool TryAcquire(string name, string? initialActivation, out WindowsSingleInstanceCoordinator? coordinator)
    {
        if (!IsValidActivation(initialActivation)) throw new ArgumentException("Invalid activation.", nameof(initialActivation));
        var options = new NamedWaitHandleOptions { CurrentUserOnly = true, CurrentSessionOnly = false };
        var mutex = new Mutex(false, name, options, out var created);
        if (created)
        {
            // The initial activation may be null; it is queued as is and passed to the first
            // subscriber, as a plain launch that shows the window.
            coordinator = new WindowsSingleInstanceCoordinator(mutex, name, initialActivation!);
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
            // Only the first handler is kept; later calls are ignored.
            if (activationHandler is not null) return;
            activationHandler = handler;
            while (pending.TryDequeue(out var activation)) Deliver(handler, activation);
        }
    }

    /// <summary>A null activation (a launch without a link) is not delivered.</summary>
    internal void ReceiveActivation(string? activation)
    {
        if (activation is null || !IsValidActivation(activation)) return;
        lock (gate)
        {
            if (disposed) return;
            if (activationHandler is not null) Deliver(activationHandler, activation);
            else if (pending.Count < MaximumPendingActivations) pending.Enqueue(activation);
        }
    }

    /// <summary>The first argument that is a sign-in callback link, or null.</summary>
    internal static string? ExtractActivation(IEnumerable<string> args) =>
        args.FirstOrDefault(IsValidCallback);

    internal static bool IsValidActivation(string? activation) => activation is null || IsValidCallback(activation);

    /// <summary>Only rallalio://auth/callback, with an optional query and nothing else, is accepted.</summary>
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

    /// <summary>Sends a native-endian 4-byte length and the UTF-8 link; an empty payload stands for no link.</summary>
    internal static async Task ForwardActivationAsync(string name, string? activation, CancellationToken cancellationToken)
    {
        if (!IsValidActivation(activation)) throw new ArgumentException("Invalid activation.", nameof(activation));
        using var client = new NamedPipeClientStream(".", CreatePipeName(name), PipeDirection.Out,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        var payload = Utf8.GetBytes(activation ?? "");
        try
        {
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
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                var header = new byte[sizeof(int)];
                await server.ReadExactlyAsync(header, timeout.Token).ConfigureAwait(false);
                var length = BitConverter.ToInt32(header);
                // Out-of-range lengths are dropped without reading the payload.
                if (length < 0 || length > MaximumActivationBytes) continue;
                var payload = new byte[length];
                try { await server.ReadExactlyAsync(payload, timeout.Token).ConfigureAwait(false); ReceiveActivation(length == 0 ? null : Utf8.GetString(payload)); }
                finally { CryptographicOperations.ZeroMemory(payload); }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException or DecoderFallbackException)
            {
                // A short pause after a failed connection keeps a misbehaving client from spinning
                // the loop.
                try { await Task.Delay(25, lifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private static void Deliver(Action<string> handler, string activation)
    {
        // Handler exceptions are swallowed so one bad activation cannot stop the listener or
        // Subscribe.
        try { handler(activation); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // Disposing from a handler (inside the lock) must not wait for the listener, so the lease
        // is then released once the listener ends.
        var deferRelease = gate.IsHeldByCurrentThread;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            pending.Clear();
            activationHandler = null;
        }
        lifetime.Cancel();
        if (deferRelease) { _ = ReleaseAfterListenerAsync(); return; }
        try { listener.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        finally { lifetime.Dispose(); lease.Dispose(); }
    }

    private async Task ReleaseAfterListenerAsync()
    {
        try { await listener.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { lifetime.Dispose(); lease.Dispose(); }
    }
}
