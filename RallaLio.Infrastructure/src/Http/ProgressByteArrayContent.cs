/*
 * Sends a byte array as HTTP request content in 64 KiB writes. It reports fractional progress to
 * an optional IProgress and records bytes written and timing in the shared diagnostics object.
 * Progress starts at 0, is reported between chunks at most every 100 ms, and ends at 1 after the
 * last write.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net;

namespace RallaLio.Infrastructure.Http;

internal sealed class ProgressByteArrayContent(byte[] bytes, IProgress<double>? progress, AttachmentUploadDiagnostics diagnostics) : HttpContent
{
    internal const int ChunkSize = 64 * 1024;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);
    private readonly byte[] _bytes = bytes;
    private readonly IProgress<double>? _progress = progress;
    private readonly AttachmentUploadDiagnostics _diagnostics = diagnostics;

    protected override bool TryComputeLength(out long length)
    {
        // A known length lets HttpClient send Content-Length instead of chunked encoding.
        length = _bytes.Length;
        return true;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        return SerializeToStreamAsync(stream, context, CancellationToken.None);
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _diagnostics.MarkStarted();
        _progress?.Report(0);

        var lastReport = Stopwatch.GetTimestamp();
        var offset = 0;
        while (offset < _bytes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = Math.Min(ChunkSize, _bytes.Length - offset);
            await stream.WriteAsync(_bytes.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
            offset += count;
            _diagnostics.MarkWritten(offset);
            // Skipping the final chunk leaves 1 to the completion report. For example, 200 KiB
            // takes four writes and yields at most three intermediate fractions.
            if (offset < _bytes.Length && Stopwatch.GetElapsedTime(lastReport) >= ProgressInterval)
            {
                _progress?.Report((double)offset / _bytes.Length);
                lastReport = Stopwatch.GetTimestamp();
            }
        }

        // A cancellation here leaves completedAt unset, so diagnostics keep treating the write as
        // in progress.
        cancellationToken.ThrowIfCancellationRequested();
        _diagnostics.MarkCompleted();
        _progress?.Report(1);
    }
}
