using System.Text;
using RallaLio.Application.Contracts;

namespace RallaLio.Infrastructure.Http;

/// <summary>
/// Parses the <c>event</c>, <c>data</c>, and <c>id</c> Server-Sent Event
/// fields. Comment lines and unknown fields are ignored.
/// </summary>
public sealed class SseParser
{
    private readonly Encoding encoding = Encoding.UTF8;

    /// <summary>
    /// Dispatches when a blank line ends the pending event; end of stream also
    /// dispatches a final event so a terminal frame is not lost when the server
    /// closes after writing it.
    /// </summary>
    public async IAsyncEnumerable<SseEvent> ParseAsync(
        Stream stream,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // The caller owns the stream, so leaveOpen keeps it usable after parsing; the BOM flag
        // lets a byte order mark override UTF-8.
        using var reader = new StreamReader(stream, encoding, true, leaveOpen: true);

        string? eventType = null;
        // The id survives blank lines, so a later event without its own id field repeats the last
        // one seen.
        string? identifier = null;
        List<string> data = [];

        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                if (data.Count > 0)
                {
                    yield return new SseEvent(eventType, string.Join('\n', data), identifier);
                }
                yield break;
            }

            // An empty line closes the event; a block with event or id but no data lines yields
            // nothing.
            if (line.Length == 0)
            {
                if (data.Count > 0)
                {
                    yield return new SseEvent(eventType, string.Join('\n', data), identifier);
                }

                // Only the event type and data reset here, while the identifier deliberately
                // carries over.
                eventType = null;
                data.Clear();
                continue;
            }

            if (line.StartsWith(':'))
            {
                continue;
            }

            var separator = line.IndexOf(':');
            // A line with no colon is a field name with an empty value, so a bare "data" adds an
            // empty line.
            var field = separator >= 0 ? line[..separator] : line;
            // Only the one space after the colon is stripped, so "data:  x" yields " x".
            var value = separator >= 0 ? line[(separator + 1)..] : string.Empty;
            value = value.StartsWith(' ') ? value[1..] : value;

            switch (field)
            {
                case "event":
                    eventType = value;
                    break;
                case "data":
                    data.Add(value);
                    break;
                case "id":
                    identifier = value;
                    break;
            }
        }
    }
}
