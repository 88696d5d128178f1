namespace RallaLio.Platform.Abstractions;

/// <summary>
/// Continuous microphone capture that emits one WAV byte array per detected
/// speech segment.
/// The returned async-sequence runs until <see cref="Stop"/> is called or the
/// session is disposed; cancelling the enumeration ends it.
/// </summary>
public interface IAutomaticAudioCaptureSession : IDisposable, IAsyncDisposable
{
    IAsyncEnumerable<AudioSpeechSegment> ReadSegmentsAsync(
        CancellationToken cancellationToken);

    void Stop();

    /// <summary>
    /// This default makes async disposal call the synchronous Dispose and complete at once, so
    /// implementers need only write Dispose.
    /// </summary>
    ValueTask IAsyncDisposable.DisposeAsync()
    {
        Dispose();
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// ContinuesUtterance is false unless the producer sets it.
/// </summary>
public sealed record AudioSpeechSegment(
    byte[] WavBytes,
    TimeSpan Duration,
    bool ContinuesUtterance = false);
