/*
 * Wraps a native macOS audio library through P/Invoke: it lists input devices as a JSON string and
 * runs capture streams that report through one static callback. Start checks the options and
 * builds a NativeStream. The stream pins itself with a GCHandle and passes that handle's pointer
 * to native code as the callback context, and OnNativeEvent turns the pointer back into the
 * stream. Native events are kinds 1 (started), 2 (samples), 3 (error code) and 4 (final). Stop
 * only asks native code to end. The native handle and the GCHandle are released when kind 4
 * arrives, or in the constructor if setup fails.
 */
#nullable enable

using System.Runtime.InteropServices;
using System.Text.Json;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.AudioCapture;

internal sealed class MacOSAudioNative : IMacOSAudioNative
{
    /// <summary>
    /// Start accepts this id, or an empty one, as the system-audio device; any other id is rejected
    /// for every source except Microphone.
    /// </summary>
    internal const string SystemAudioId = "macos:system-audio";
    private const string Library = "RallaLioMac";

    /// <summary>
    /// Upper bound on the sample count of one event; a count of 16001 fails the stream instead of
    /// being copied.
    /// </summary>
    internal const int MaximumPacketSamples = 16_000;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AudioCallback(
        nint context, int kind, nint samples, int count, int source, double endSeconds);

    /// <summary>
    /// Held in a static field so the delegate, and the function pointer native code keeps, is not
    /// collected while streams may still call it.
    /// </summary>
    private static readonly AudioCallback Callback = OnNativeEvent;

    [DllImport(Library, EntryPoint = "ib_audio_inputs", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Inputs();

    [DllImport(Library, EntryPoint = "ib_audio_free_string", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FreeString(nint value);

    [DllImport(Library, EntryPoint = "ib_audio_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Create(
        int mode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? deviceId,
        AudioCallback callback,
        nint context);

    [DllImport(Library, EntryPoint = "ib_audio_start", CallingConvention = CallingConvention.Cdecl)]
    private static extern void Begin(nint handle);

    [DllImport(Library, EntryPoint = "ib_audio_stop", CallingConvention = CallingConvention.Cdecl)]
    private static extern void End(nint handle);

    [DllImport(Library, EntryPoint = "ib_audio_release", CallingConvention = CallingConvention.Cdecl)]
    private static extern void Release(nint handle);

    public IReadOnlyList<AudioInputDevice> GetInputs()
    {
        // Zero means the native call failed; otherwise the string is owned by native code and must
        // go back through FreeString, which the finally block does even if parsing throws.
        nint value = Inputs();
        if (value == 0)
        {
            throw Failure(MacOSAudioResult.SystemFailed);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(Marshal.PtrToStringUTF8(value) ?? "[]");
            return [.. document.RootElement.EnumerateArray().Select(item => new AudioInputDevice(
                item.GetProperty("id").GetString()!,
                item.GetProperty("name").GetString()!,
                item.GetProperty("isDefault").GetBoolean()))];
        }
        finally
        {
            FreeString(value);
        }
    }

    public IMacOSAudioStream Start(
        AudioCaptureOptions options,
        Action<MacOSAudioPacket> packet,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Casting an undefined integer to the enum passes the null check, so it is rejected here.
        if (!Enum.IsDefined(options.Source))
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        // System-device ids are checked only when the source includes system audio, so a
        // microphone-only capture ignores them.
        if (options.Source != AudioCaptureSource.Microphone &&
            !string.IsNullOrEmpty(options.SystemAudioDeviceId) &&
            options.SystemAudioDeviceId != SystemAudioId)
        {
            throw Failure(4);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new NativeStream(options, packet, cancellationToken);
    }

    /// <summary>
    /// Native codes 1, 2 and 4 map to specific reasons; any other code becomes DeviceUnavailable.
    /// Every reason gets the same message.
    /// </summary>
    internal static AudioCaptureException Failure(int code)
    {
        return new AudioCaptureException(code switch
        {
            1 => AudioCaptureFailureReason.PermissionDenied,
            2 => AudioCaptureFailureReason.NoInputDevice,
            4 => AudioCaptureFailureReason.UnsupportedSource,
            _ => AudioCaptureFailureReason.DeviceUnavailable
        },
        "Audio capture is unavailable. Check the selected source and macOS privacy permissions.",
        null);
    }

    /// <summary>
    /// Runs on a native thread, so exceptions must not escape into native code; they are turned
    /// into a stream failure instead.
    /// </summary>
    private static void OnNativeEvent(
        nint context, int kind, nint samples, int count, int source, double endSeconds)
    {
        // The context is the pointer from GCHandle.ToIntPtr in the constructor, which stays valid
        // until kind 4 frees it.
        NativeStream stream = (NativeStream)GCHandle.FromIntPtr(context).Target!;
        try
        {
            stream.OnEvent(kind, samples, count, source, endSeconds);
        }
        catch (Exception exception)
        {
            stream.Fail(exception);
        }
    }

    private sealed class NativeStream : IMacOSAudioStream
    {
        private readonly Action<MacOSAudioPacket> packet;
        /// <summary>
        /// Continuations run asynchronously, so awaiting code never runs inline on the native
        /// callback thread or while gate is held.
        /// </summary>
        private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly object gate = new();
        private GCHandle root;
        private nint handle;
        private CancellationTokenRegistration registration;
        /// <summary>
        /// Only the first failure is kept, and Completion reports it once kind 4 arrives.
        /// </summary>
        private Exception? failure;
        /// <summary>
        /// Set by Stop or by kind 4 under gate; once set, Ready no longer succeeds and sample
        /// events are dropped.
        /// </summary>
        private bool stopping;

        internal NativeStream(
            AudioCaptureOptions options,
            Action<MacOSAudioPacket> packet,
            CancellationToken token)
        {
            this.packet = packet;
            // Allocated before Create because its pointer is the context native code hands back to
            // every callback.
            root = GCHandle.Alloc(this);
            try
            {
                handle = Create((int)options!.Source, options.MicrophoneDeviceId,
                    MacOSAudioNative.Callback, GCHandle.ToIntPtr(root));
                if (handle == 0)
                {
                    throw Failure(MacOSAudioResult.SystemFailed);
                }

                Begin(handle);
                // If the token is already cancelled, Register runs this callback at once, so the
                // stream stops right after Begin.
                registration = token.Register(() =>
                {
                    ready.TrySetCanceled(token);
                    Stop();
                });
                // If kind 4 ran before registration was assigned, its Unregister acted on an empty
                // registration, so the real one is removed here.
                if (completed.Task.IsCompleted)
                {
                    registration.Unregister();
                }
            }
            catch
            {
                // Undoes partial setup before rethrowing, because the caller never gets a stream
                // it could stop.
                if (handle != 0)
                {
                    MacOSAudioNative.Release(handle);
                }
                root.Free();
                throw;
            }
        }

        public Task Ready => ready.Task;
        public Task Completion => completed.Task;

        internal void OnEvent(int kind, nint samples, int count, int source, double endSeconds)
        {
            switch (kind)
            {
                case 1:
                    lock (gate)
                    {
                        if (!stopping) ready.TrySetResult();
                    }
                    break;
                case 2:
                    lock (gate)
                    {
                        // This break leaves the switch, so the packet is dropped once a stop has
                        // been requested.
                        if (stopping) break;
                    }
                    if (samples == 0 || count is < 1 or > MacOSAudioNative.MaximumPacketSamples ||
                        source is not (0 or 1) || !double.IsFinite(endSeconds) || endSeconds < 0)
                    {
                        // Bad pointers, counts outside 1 to 16000, sources other than 0 or 1, and
                        // negative or non-finite end times all fail the stream.
                        Fail(MacOSAudioNative.Failure(MacOSAudioResult.SystemFailed));
                        break;
                    }
                    short[] copy = new short[count];
                    // Copied into a managed array so the packet does not hold the native pointer.
                    Marshal.Copy(samples, copy, 0, count);
                    packet(new MacOSAudioPacket(copy, source, endSeconds));
                    break;
                case 3:
                    // For kind 3 the count argument carries the native error code, mapped by
                    // Failure.
                    Fail(MacOSAudioNative.Failure(count));
                    break;
                case 4:
                    nint value;
                    lock (gate)
                    {
                        // The handle is cleared under gate so a later Stop cannot call End on a
                        // released handle.
                        stopping = true;
                        value = handle;
                        handle = 0;
                    }
                    registration.Unregister();
                    Exception? exception = failure;
                    if (exception is not null)
                    {
                        ready.TrySetException(exception);
                        completed.TrySetException(exception);
                    }
                    else
                    {
                        // Without a recorded failure, a stream that never started ends with Ready
                        // cancelled and Completion successful.
                        ready.TrySetCanceled();
                        completed.TrySetResult();
                    }
                    MacOSAudioNative.Release(value);
                    // After this the context pointer is invalid, so kind 4 must be the last event
                    // for this stream.
                    root.Free();
                    break;
            }
        }

        /// <summary>
        /// Records the failure, faults Ready and requests a stop; Completion faults only when
        /// native code reports kind 4.
        /// </summary>
        internal void Fail(Exception exception)
        {
            Interlocked.CompareExchange(ref failure, exception, null);
            ready.TrySetException(exception);
            Stop();
        }

        /// <summary>
        /// Idempotent: only the first call ends native capture. Release and completion wait for the
        /// native final event.
        /// </summary>
        public void Stop()
        {
            lock (gate)
            {
                if (stopping) return;
                stopping = true;
                ready.TrySetCanceled();
                if (handle != 0) MacOSAudioNative.End(handle);
            }
        }

        public async ValueTask DisposeAsync()
        {
            Stop();
            // Rethrows the recorded failure, if any, once native code has finished.
            await completed.Task.ConfigureAwait(false);
        }
    }
}
