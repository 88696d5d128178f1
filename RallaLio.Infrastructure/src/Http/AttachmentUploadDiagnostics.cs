/*
 * Records byte counts and timing for one attachment upload so another thread can read them while
 * the upload runs. RequestKey lets an instance ride along in a request's options. The content
 * writer calls MarkStarted, then MarkWritten after each chunk, then MarkCompleted. Readers get -1
 * for any phase that has not begun yet.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading;

namespace RallaLio.Infrastructure.Http;

internal sealed class AttachmentUploadDiagnostics(long fileBytes)
{
    internal static readonly HttpRequestOptionsKey<AttachmentUploadDiagnostics> RequestKey = new("RallaLio.AttachmentUploadDiagnostics");
    private long writtenBytes;
    private long startedAt;
    private long completedAt;

    internal long FileBytes { get; } = fileBytes;

    internal long WrittenBytes => Interlocked.Read(ref writtenBytes);

    internal void MarkStarted() => Interlocked.Exchange(ref startedAt, Stopwatch.GetTimestamp());
    internal void MarkWritten(long value) => Interlocked.Exchange(ref writtenBytes, value);
    internal void MarkCompleted() => Interlocked.Exchange(ref completedAt, Stopwatch.GetTimestamp());

    internal double FileWriteMilliseconds
    {
        get
        {
            var started = Interlocked.Read(ref startedAt);
            var completed = Interlocked.Read(ref completedAt);
            // A zero start timestamp means the write never began. While the write is still
            // running, elapsed time is measured up to the current moment.
            return started == 0 ? -1 : Stopwatch.GetElapsedTime(started, completed == 0 ? Stopwatch.GetTimestamp() : completed).TotalMilliseconds;
        }
    }

    internal double AfterFileWriteMilliseconds
    {
        get
        {
            var completed = Interlocked.Read(ref completedAt);
            // Time since the final byte was written, which covers waiting for the server's
            // response.
            return completed == 0 ? -1 : Stopwatch.GetElapsedTime(completed).TotalMilliseconds;
        }
    }
}
