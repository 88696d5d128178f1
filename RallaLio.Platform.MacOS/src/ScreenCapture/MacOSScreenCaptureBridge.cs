/*
 * Bridges asynchronous native screen capture to managed callbacks keyed by a request id. Begin
 * stores the completion in a process-wide dictionary and starts the native capture with one shared
 * callback; native code later calls Complete with that id, which turns the status and PNG pointer
 * into a capture or an exception. Cancel and Complete both claim the entry with TryRemove, so only
 * one of them gets it, and a native callback arriving after Cancel is ignored.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.ScreenCapture;

internal sealed class MacOSScreenCaptureBridge : IMacOSScreenCaptureBridge
{
    private static readonly ConcurrentDictionary<ulong, Action<RallaLio.Platform.Abstractions.ScreenCapture?, Exception?>> Pending =
        new();
    /// <summary>
    /// Held in a static field so the delegate handed to native code stays reachable for as long as
    /// captures may call back.
    /// </summary>
    private static readonly CaptureCallback Callback = Complete;

    public void Begin(
        ulong id,
        ScreenRegion? region,
        Action<RallaLio.Platform.Abstractions.ScreenCapture?, Exception?> completed)
    {
        MacOSPlatformGuard.EnsureSupported();
        // Registered before the native call so a callback that fires during BeginNative still
        // finds its completion.
        Pending[id] = completed;
        try
        {
            var full = region is null;
            BeginNative(
                id,
                full ? 1 : 0,
                region?.X ?? 0,
                region?.Y ?? 0,
                region?.Width ?? 0,
                region?.Height ?? 0,
                MacOSScreenCaptureService.MaximumImageDimension,
                MacOSScreenCaptureService.MaximumImagePixels,
                Callback);
        }
        catch
        {
            // If the native call throws, the entry is dropped so no completion lingers for a
            // capture that never started.
            Pending.TryRemove(id, out _);
            throw;
        }
    }

    public void Cancel(ulong id)
    {
        if (Pending.TryRemove(id, out _) && OperatingSystem.IsMacOS())
        {
            CancelNative(id);
        }
    }

    private static void Complete(
        ulong id,
        int status,
        IntPtr bytes,
        int length,
        int width,
        int height)
    {
        // A missing entry means Cancel already claimed this id, so the late result is dropped.
        if (!Pending.TryRemove(id, out var completion))
        {
            return;
        }

        try
        {
            // Status 4 becomes OperationCanceledException; any status other than 0, 1, 2 and 4
            // gets the generic IOException.
            Exception? failure = status switch
            {
                0 => null,
                1 => new UnauthorizedAccessException(
                    "Allow Screen Recording for RallaLio AI in macOS System Settings, then try again."),
                2 => new IOException(
                    "No display is available for the selected screen region."),
                4 => new OperationCanceledException(),
                _ => new IOException("Unable to capture the screen. Check Screen Recording permission and try again.")
            };
            if (failure is not null)
            {
                completion(null, failure);
                return;
            }
            // Fewer than 8 bytes cannot hold the PNG signature the service checks later; the upper
            // bound is the same MaximumPngBytes.
            if (bytes == IntPtr.Zero || length < 8 || length > MacOSScreenCaptureService.MaximumPngBytes)
            {
                throw new InvalidDataException("Screen capture returned invalid image data.");
            }
            // The native buffer is copied into a managed array here, so the returned capture does
            // not depend on that pointer after the callback.
            var png = new byte[length];
            Marshal.Copy(bytes, png, 0, length);
            completion(new RallaLio.Platform.Abstractions.ScreenCapture(png, width, height), null);
        }
        catch (Exception exception)
        {
            completion(null, exception);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CaptureCallback(
        ulong id,
        int status,
        IntPtr bytes,
        int length,
        int width,
        int height);

    [DllImport("RallaLioMac", EntryPoint = "IBScreenCapture", CallingConvention = CallingConvention.Cdecl)]
    private static extern void BeginNative(
        ulong id,
        int fullScreen,
        int x,
        int y,
        int width,
        int height,
        int maximumDimension,
        long maximumPixels,
        CaptureCallback callback);

    [DllImport("RallaLioMac", EntryPoint = "IBScreenCancel", CallingConvention = CallingConvention.Cdecl)]
    private static extern void CancelNative(ulong id);
}
