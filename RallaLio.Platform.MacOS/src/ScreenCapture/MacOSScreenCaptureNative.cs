/*
 * Turns the callback-based capture bridge into one awaitable call with a fixed timeout. Each call
 * takes a new process-wide id, starts the bridge with a completion that fills a
 * TaskCompletionSource, and waits under the caller's token linked with a 45-second timer; whatever
 * the outcome, the id is then cancelled on the bridge.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.ScreenCapture;

internal sealed class MacOSScreenCaptureNative : IMacOSScreenCaptureNative
{
    private static long nextRequest;
    private readonly IMacOSScreenCaptureBridge bridge;

    internal MacOSScreenCaptureNative()
        : this(new MacOSScreenCaptureBridge())
    {
    }

    internal MacOSScreenCaptureNative(IMacOSScreenCaptureBridge bridge)
    {
        this.bridge = bridge;
    }

    public async Task<RallaLio.Platform.Abstractions.ScreenCapture> CaptureAsync(
        ScreenRegion? region,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Continuations run asynchronously, so the awaiting code does not continue on the thread
        // that delivers the native callback.
        var completion = new TaskCompletionSource<RallaLio.Platform.Abstractions.ScreenCapture>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var identifier = (ulong)Interlocked.Increment(ref nextRequest);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeout.Token);
        try
        {
            bridge.Begin(identifier, region, (capture, failure) =>
            {
                if (failure is not null)
                {
                    completion.TrySetException(failure);
                }
                else if (capture is not null)
                {
                    completion.TrySetResult(capture);
                }
                else
                {
                    completion.TrySetException(
                        new IOException("Screen capture did not return an image."));
                }
            });
            // WaitAsync ends the wait on cancel or timeout but leaves the native capture running
            // until the finally block cancels it.
            return await completion.Task.WaitAsync(lifetime.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only the timer's expiry becomes IOException; if the caller's own token fired, the
            // OperationCanceledException passes through.
            throw new IOException("Screen capture timed out. Check Screen Recording permission in System Settings.");
        }
        finally
        {
            // Also runs after success; by then Complete has removed the id, so Cancel finds
            // nothing and skips the native call.
            bridge.Cancel(identifier);
        }
    }
}
