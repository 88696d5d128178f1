using NAudio.Wave;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.AudioCapture;

/// <summary>
/// Listens to what the computer plays (WASAPI loopback) and hands out speech segments, one
/// session at a time. A session that is stopping is waited for, so a restart can follow a stop.
/// </summary>
internal sealed class WindowsAutomaticAudioCaptureService : IAutomaticAudioCaptureService
{
    private readonly IWindowsAudioEndpointProvider endpointProvider;
    private readonly Func<ISpeechProbabilityDetector> detectors;
    private readonly TimeProvider clock;
    private readonly SemaphoreSlim gate = new(1, 1);
    private WindowsAutomaticAudioCaptureSession? active;

    public WindowsAutomaticAudioCaptureService()
        : this(new WindowsAudioEndpointProvider(), () => new SileroSpeechProbabilityDetector())
    {
    }

    internal WindowsAutomaticAudioCaptureService(
        IWindowsAudioEndpointProvider endpointProvider,
        Func<ISpeechProbabilityDetector> detectors,
        TimeProvider? clock = null)
    {
        this.endpointProvider = endpointProvider;
        this.detectors = detectors;
        this.clock = clock ?? TimeProvider.System;
    }

    public async Task<IAutomaticAudioCaptureSession> StartAsync(string? outputDeviceId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (active is not null)
            {
                if (!active.IsStopping)
                {
                    throw new InvalidOperationException("Automatic audio capture is already active.");
                }
                await active.Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            // The model is loaded on the thread pool, so a slow load does not block the caller; the
            // capture is made there too, so no UI synchronization context is captured by it.
            var detector = await Task.Run(detectors, cancellationToken).ConfigureAwait(false);
            IWaveIn capture;
            try
            {
                capture = endpointProvider.CreateLoopbackCapture(outputDeviceId);
            }
            catch (Exception exception)
            {
                detector.Dispose();
                throw WindowsAudioCaptureService.MapException(exception);
            }

            var session = new WindowsAutomaticAudioCaptureSession(capture, detector, clock);
            active = session;
            session.Start(cancellationToken);
            return session;
        }
        finally
        {
            gate.Release();
        }
    }
}
