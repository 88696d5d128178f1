/*
 * Declares the audio capture result and failure types, and a capture service whose default members
 * all route down to the token-only StartMicrophone, the one member implementers must supply.
 */
namespace RallaLio.Platform.Abstractions;

public sealed record AudioCaptureResult(
    byte[] WavBytes,
    TimeSpan Duration,
    AudioCaptureStopReason StopReason,
    bool HasSpeech);

public sealed class AudioCaptureException : Exception
{
    public AudioCaptureException(
        AudioCaptureFailureReason reason,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Reason = reason;
    }

    public AudioCaptureFailureReason Reason { get; }
}

public interface IAudioCaptureService
{
    IAudioCaptureSession StartMicrophone(CancellationToken cancellationToken);

    /// <summary>
    /// By default the device id is discarded, so an implementation must override this overload for
    /// device selection to take effect.
    /// </summary>
    IAudioCaptureSession StartMicrophone(
        string? inputDeviceId,
        CancellationToken cancellationToken)
    {
        return StartMicrophone(cancellationToken);
    }

    IAudioCaptureSession Start(
        AudioCaptureOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Any source other than Microphone throws unless an implementation overrides Start.
        if (options.Source != AudioCaptureSource.Microphone)
        {
            throw new NotSupportedException(
                "System audio capture is not supported on this platform.");
        }

        return StartMicrophone(options.MicrophoneDeviceId, cancellationToken);
    }

    Task<IAudioCaptureSession> StartAsync(
        AudioCaptureOptions options,
        CancellationToken cancellationToken)
    {
        // Start runs synchronously here, so its exceptions throw directly instead of faulting the
        // returned task.
        return Task.FromResult(Start(options, cancellationToken));
    }
}
