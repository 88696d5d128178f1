/*
 * Queues log entries from any thread into a bounded channel, and a single background task appends
 * them to one file per UTC day. Each FileLogger filters by level and passes the formatted message
 * to Write. When 2,048 entries are waiting, the oldest is dropped. The writer task opens a new
 * file when the entry date changes, pruning old logs at that point, and discards a writer after an
 * I/O failure. Dispose completes the channel and waits up to two seconds for the queue to drain.
 */
using RallaLio.Infrastructure.LocalFiles;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Threading.Channels;

namespace RallaLio.Desktop.Shared.Diagnostics;

/// <summary>
/// Captures bounded offline diagnostics in daily rolling log files.
/// </summary>
internal sealed class RollingFileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// With DropOldest, a full queue evicts its oldest entry instead of blocking the caller of
    /// Write.
    /// </summary>
    private const int MaximumQueuedEntries = 2_048;
    /// <summary>
    /// Number of newest matching log files kept whenever a writer is opened.
    /// </summary>
    private const int RetainedLogFiles = 7;

    private readonly Channel<LogEntry> entries;
    private readonly string logDirectory;
    private readonly Task writerTask;
    /// <summary>
    /// 0 while active and 1 after Dispose, held as an int so Interlocked and Volatile can operate
    /// on it.
    /// </summary>
    private int isDisposed;

    public RollingFileLoggerProvider()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RallaLioAI",
            "logs"))
    {
    }

    internal RollingFileLoggerProvider(string logDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);

        // Resolved once here, so a relative path is fixed against the current directory at
        // construction.
        this.logDirectory = Path.GetFullPath(logDirectory);
        entries = Channel.CreateBounded<LogEntry>(new BoundedChannelOptions(MaximumQueuedEntries)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
        // The writer loop starts at once and is the only reader, which matches SingleReader.
        writerTask = Task.Run(WriteEntriesAsync);
    }

    internal string LogDirectory => logDirectory;

    internal Task Completion => writerTask;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Only Information, Warning, Error and Critical pass; None sorts above Critical, so it needs
    /// its own exclusion.
    /// </summary>
    internal static bool IsEnabled(LogLevel logLevel) =>
        logLevel >= LogLevel.Information && logLevel != LogLevel.None;

    internal void Write(LogLevel logLevel, string category, EventId eventId, string message, Exception? exception)
    {
        // Skips queuing after Dispose, when the completed channel would reject the entry anyway.
        if (Volatile.Read(ref isDisposed) != 0 || !IsEnabled(logLevel))
        {
            return;
        }

        // The timestamp is taken at call time, so the file is chosen by when the entry was logged,
        // not when it is written.
        entries.Writer.TryWrite(new LogEntry(
            DateTimeOffset.UtcNow,
            logLevel,
            category,
            eventId,
            message,
            exception));
    }

    public void Dispose()
    {
        // Only the first Dispose completes the channel and waits.
        if (Interlocked.Exchange(ref isDisposed, 1) != 0)
        {
            return;
        }

        entries.Writer.TryComplete();
        try
        {
            // If the drain takes longer than two seconds, the remaining entries are lost.
            writerTask.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // Logging is best-effort and must never turn application shutdown into a fault.
        }
    }

    private async Task WriteEntriesAsync()
    {
        StreamWriter? writer = null;
        DateOnly? writerDate = null;

        try
        {
            // Ends once the channel is completed and emptied.
            await foreach (var entry in entries.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                var date = DateOnly.FromDateTime(entry.Timestamp.UtcDateTime);

                // For example, an entry at 23:59 UTC goes to one day's file, and an entry at 00:00
                // UTC opens the next day's file.
                if (writer is null || writerDate != date)
                {
                    writer?.Dispose();
                    writer = TryOpenWriter(date);
                    writerDate = date;
                }

                // Opening failed, so this entry is dropped; the null writer makes the next entry
                // retry the open.
                if (writer is null)
                {
                    continue;
                }

                try
                {
                    await writer.WriteLineAsync(Format(entry)).ConfigureAwait(false);
                    // Flushing after each line limits a crash to losing the line in progress.
                    await writer.FlushAsync().ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // A failed writer is discarded so the next entry reopens the file.
                    writer.Dispose();
                    writer = null;
                }
                catch (UnauthorizedAccessException)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
        finally
        {
            writer?.Dispose();
        }
    }

    private StreamWriter? TryOpenWriter(DateOnly date)
    {
        try
        {
            LocalFilePathSafety.CreateDirectory(logDirectory);
            // Retention runs only when a writer opens, before today's file is created or appended.
            DeleteExpiredLogs();
            var path = Path.Combine(logDirectory, $"rallalio-{date:yyyyMMdd}.log");
            LocalFilePathSafety.ValidateFile(path);
            // Append keeps earlier same-day entries across restarts, and ReadWrite sharing lets
            // others read the file meanwhile.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, useAsync: true);
            // No byte order mark, so appending to an existing file never inserts one mid-file.
            return new StreamWriter(stream, new UTF8Encoding(false));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void DeleteExpiredLogs()
    {
        try
        {
            LocalFilePathSafety.ValidateDirectory(logDirectory);
            // Newest first by last write time; past the first seven, the rest are deleted, so ten
            // files lose the three oldest.
            var files = Directory.EnumerateFiles(logDirectory, "rallalio-*.log", SearchOption.TopDirectoryOnly)
                .Where(path => LocalFilePathSafety.IsOwnedLogFileName(Path.GetFileName(path)))
                .Where(IsSafeLogFile)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Skip(RetainedLogFiles);

            foreach (var file in files)
            {
                LocalFilePathSafety.ValidateFile(file);
                File.Delete(file);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Retention failures must not prevent the current entry from being captured.
        }
    }

    /// <summary>
    /// Turns a validation failure into exclusion, so one rejected file does not abort retention of
    /// the others.
    /// </summary>
    private static bool IsSafeLogFile(string path)
    {
        try
        {
            LocalFilePathSafety.ValidateFile(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string Format(LogEntry entry)
    {
        // An event id of 0 adds nothing; any other id adds "[id:name]".
        var eventName = entry.EventId.Id == 0 ? string.Empty : $" [{entry.EventId.Id}:{entry.EventId.Name}]";
        // The level is left-aligned in 11 characters so messages line up, and the timestamp uses
        // round-trip format.
        var line = $"{entry.Timestamp:O} {entry.Level,-11} {entry.Category}{eventName} {entry.Message}";

        return entry.Exception is null
            ? line
            : $"{line}{Environment.NewLine}{entry.Exception}";
    }

    private sealed class FileLogger(RollingFileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are accepted but never recorded.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

        public bool IsEnabled(LogLevel logLevel) => RollingFileLoggerProvider.IsEnabled(logLevel);

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            ArgumentNullException.ThrowIfNull(formatter);
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The formatter runs on the caller's thread; Write then rechecks disposal before
            // queuing.
            provider.Write(logLevel, category, eventId, formatter(state, exception), exception);
        }
    }

    private sealed class NullScope : IDisposable
    {
        public static NullScope Instance { get; } = new();
        public void Dispose()
        {
        }
    }

    private sealed record LogEntry(
        DateTimeOffset Timestamp,
        LogLevel Level,
        string Category,
        EventId EventId,
        string Message,
        Exception? Exception);
}
