/*
 * Starts a native stream in the constructor with Observe as its packet callback, turning each
 * packet into LevelChanged. A completion continuation raises Failed only for a fault that neither
 * Stop nor cancellation caused; the stopped flag links Observe, that continuation and Stop across
 * threads.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS.AudioCapture;

/// <summary>
/// Reports the level of one running native stream: each packet's peak on a -60..0 dB scale mapped
/// to 0..1. Events are raised on the native callback thread; a stream fault raises Failed once.
/// </summary>
internal sealed class MacOSAudioLevelMonitor : IAudioInputLevelMonitorSession
{
    /// <summary>
    /// The floor maps to 0 and 0 dB maps to 1; a peak of 20 is about -64 dB and clamps to 0.
    /// </summary>
    private const double MeterFloorDecibels = -60;
    private readonly IMacOSAudioStream stream;
    private readonly CancellationToken cancellationToken;
    private int stopped;

    internal MacOSAudioLevelMonitor(IMacOSAudioNative native, AudioCaptureOptions options, CancellationToken cancellationToken)
    {
        this.cancellationToken = cancellationToken;
        stream = native.Start(options, Observe, cancellationToken);
        // CancellationToken.None lets the continuation run however the stream ends, and it runs
        // synchronously on the thread that completes the stream.
        _ = stream.Completion.ContinueWith(task =>
        {
            if (task.IsFaulted && Volatile.Read(ref stopped) == 0 && !cancellationToken.IsCancellationRequested)
            {
                var exception = task.Exception!.InnerException!;
                // An AudioCaptureException passes through unchanged; any other fault is wrapped as
                // CaptureFailed with the original as its inner exception.
                Failed?.Invoke(this, new AudioInputLevelMonitoringFailedEventArgs(exception as AudioCaptureException ??
                    new AudioCaptureException(AudioCaptureFailureReason.CaptureFailed, "Audio level monitoring stopped unexpectedly.", exception)));
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    public event EventHandler<AudioInputLevelChangedEventArgs>? LevelChanged;

    public event EventHandler<AudioInputLevelMonitoringFailedEventArgs>? Failed;

    private void Observe(MacOSAudioPacket packet)
    {
        if (Volatile.Read(ref stopped) != 0 || cancellationToken.IsCancellationRequested) return;
        int peak = 0;
        // Widening to int first keeps Math.Abs from overflowing on -32768, which yields 32768 and
        // so a full-scale level of 1.
        foreach (short sample in packet.Samples) peak = Math.Max(peak, Math.Abs((int)sample));
        // A peak of 3277 (0.1) is -20 dB, which gives (−20+60)/60 ≈ 0.67.
        double level = peak == 0 ? 0 : Math.Clamp((20 * Math.Log10(peak / 32768.0) - MeterFloorDecibels) / -MeterFloorDecibels, 0, 1);
        LevelChanged?.Invoke(this, new AudioInputLevelChangedEventArgs(level));
    }

    public void Stop()
    {
        // Only the first call stops the stream; later calls and Dispose do nothing.
        if (Interlocked.Exchange(ref stopped, 1) == 0) stream.Stop();
    }

    public void Dispose() => Stop();
}
