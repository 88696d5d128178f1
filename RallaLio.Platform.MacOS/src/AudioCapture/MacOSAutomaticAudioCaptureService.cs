/*
 * Runs at most one automatic capture session at a time on top of the native audio layer, creating
 * a fresh speech-probability detector for each session on the thread pool. StartAsync takes a
 * one-slot semaphore, waits for a session that is still stopping, and throws if one is still
 * running. A counter of in-flight starts, guarded by lifetimeGate, lets Dispose run while starts
 * are pending. Whichever of Dispose or the last pending StartAsync sees disposed with no starts
 * left disposes the semaphore.
 */
#nullable enable

using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.AudioCapture;

internal sealed class MacOSAutomaticAudioCaptureService : IAutomaticAudioCaptureService, IDisposable
{
    private readonly IMacOSAudioNative native;
    private readonly Func<ISpeechProbabilityDetector> detectors;
    private readonly TimeProvider clock;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object lifetimeGate = new();
    private MacOSAutomaticAudioCaptureSession? active;
    private bool disposed;
    /// <summary>
    /// Counts StartAsync calls between entry and their finally block; read and written only under
    /// lifetimeGate.
    /// </summary>
    private int starting;

    public MacOSAutomaticAudioCaptureService() : this(
        new MacOSAudioNative(), () => new SileroSpeechProbabilityDetector())
    {
    }

    internal MacOSAutomaticAudioCaptureService(
        IMacOSAudioNative native,
        Func<ISpeechProbabilityDetector> detectors,
        TimeProvider? clock = null)
    {
        this.native = native;
        this.detectors = detectors;
        this.clock = clock ?? TimeProvider.System;
    }

    public async Task<IAutomaticAudioCaptureSession> StartAsync(
        string? outputDeviceId,
        CancellationToken cancellationToken)
    {
        lock (lifetimeGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Counted before waiting so Dispose defers disposing the semaphore this call is about
            // to use.
            ++starting;
        }

        bool entered = false;
        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            entered = true;
            lock (lifetimeGate)
            {
                // Checked again because Dispose may have run during the wait.
                ObjectDisposedException.ThrowIf(disposed, this);
            }
            if (active is not null)
            {
                if (!active.IsStopping)
                {
                    throw new InvalidOperationException(
                        "Automatic audio capture is already active.");
                }
                // A stopping session is awaited before a new one replaces it.
                await active.Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();

            ISpeechProbabilityDetector detector = await Task.Run(
                detectors, cancellationToken).ConfigureAwait(false);
            MacOSAutomaticAudioCaptureSession session;
            lock (lifetimeGate)
            {
                // Dispose may have run while the detector was being built, so the detector is
                // disposed here instead of leaking.
                if (disposed)
                {
                    detector.Dispose();
                    throw new ObjectDisposedException(nameof(MacOSAutomaticAudioCaptureService));
                }
                session = new MacOSAutomaticAudioCaptureSession(
                    native, detector, outputDeviceId, clock);
                // Assigned under lifetimeGate so a concurrent Dispose either sees and disposes
                // this session or this block sees disposed.
                active = session;
            }
            try
            {
                await session.StartAsync(cancellationToken).ConfigureAwait(false);
                return session;
            }
            catch
            {
                session.Stop();
                // Reads the exception of a faulted Completion so it is observed; the start error
                // is rethrown below.
                _ = session.Completion.ContinueWith(
                    static task => task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
                throw;
            }
        }
        finally
        {
            // Cancellation during WaitAsync leaves entered false, and the semaphore was not
            // acquired.
            if (entered)
            {
                gate.Release();
            }
            lock (lifetimeGate)
            {
                --starting;
                // The last pending start after Dispose disposes the semaphore that Dispose left
                // alive.
                if (disposed && starting == 0)
                {
                    gate.Dispose();
                }
            }
        }
    }

    public void Dispose()
    {
        lock (lifetimeGate)
        {
            // A second call does nothing; the first disposes the active session and defers
            // disposing the semaphore while starts are pending.
            if (disposed) return;
            disposed = true;
            active?.Dispose();
            if (starting == 0) gate.Dispose();
        }
    }
}
