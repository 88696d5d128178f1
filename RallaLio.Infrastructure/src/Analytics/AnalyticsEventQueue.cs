/*
 * Keeps a per-owner queue of analytics events and records of completed AI answers in memory, and
 * mirrors every change to a JSON file so they survive restarts. One semaphore serializes all
 * public operations. OpenAsync must run first: it loads the file once and binds the queue to an
 * owner key, and owner-scoped calls for any other key return empty or do nothing. Each mutation
 * builds new lists and hands them to CommitAsync, which prunes expired entries, caps sizes, counts
 * dropped events, writes the file atomically and only then swaps the in-memory state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RallaLio.Application.Analytics;
using RallaLio.Application.Contracts;

namespace RallaLio.Infrastructure.Analytics;

public sealed class AnalyticsEventQueue(string? filePath = null, TimeProvider? clock = null) :
    IAnalyticsEventQueue, IDisposable
{
    public const int MaximumEvents = 500;
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);
    public static readonly TimeSpan PerformanceRetention = TimeSpan.FromHours(24);
    /// <summary>
    /// Subtracted, together with a completed probe's elapsed time, from the performance retention.
    /// This makes completed network probes expire slightly earlier than other performance events.
    /// </summary>
    private static readonly TimeSpan ProbeExpirySafetyMargin = TimeSpan.FromMinutes(1);
    private const int MaximumFileBytes = 4 * 1024 * 1024;
    private const int MaximumAnswerRecords = 1000;
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet; PersistAsync creates
    /// the directory before writing.
    /// </summary>
    private readonly string filePath = filePath ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "RallaLioAI", "analytics", "queue.json");
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Null until a file with an owner is loaded or OpenAsync commits one; ClearAsync sets it back
    /// to null, locking out every key.
    /// </summary>
    private string? owner;
    private List<AnalyticsEvent> events = [];
    private List<AnswerRecord> answers = [];
    /// <summary>
    /// Enqueue time per event id, kept apart from OccurredAt so expiry can be measured from when
    /// the event entered the queue.
    /// </summary>
    private Dictionary<Guid, DateTimeOffset> storedAt = [];
    /// <summary>
    /// Set once the file has been read, found missing or rejected, so LoadAsync reads the file at
    /// most once per instance.
    /// </summary>
    private bool loaded;
    private long droppedEventCount;
    /// <summary>
    /// Read without the gate, so writes go through Interlocked to keep the 64-bit value whole.
    /// </summary>
    public long DroppedEventCount => Interlocked.Read(ref droppedEventCount);
    public async Task OpenAsync(string ownerKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerKey);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadAsync(cancellationToken).ConfigureAwait(false);
            // Reopening with the stored owner keeps its data and original enqueue times. A
            // different owner starts empty, which discards the previous owner's events without
            // adding them to the dropped count.
            await CommitAsync(ownerKey,
                owner == ownerKey ? [.. events] : [],
                owner == ownerKey ? [.. answers] : [],
                cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    public async Task EnqueueAsync(string ownerKey, AnalyticsEvent item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Events repeating a ClientEventId already queued are ignored, which also keeps the
            // ids unique for CommitAsync's dictionary.
            if (!Owns(ownerKey) || events.Any(existing => existing.ClientEventId == item.ClientEventId)) return;
            await CommitAsync(ownerKey, [.. events, item], answers, cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    public Task<IReadOnlyList<AnalyticsEvent>> PeekAsync(string ownerKey, int count = 50,
        CancellationToken cancellationToken = default)
        => PeekDeliverableAsync(ownerKey, count, true, cancellationToken);

    public Task<IReadOnlyList<AnalyticsEvent>> PeekDeliverableAsync(string ownerKey, int count,
        bool includeV2, CancellationToken cancellationToken = default)
        => PeekDeliverableAsync(ownerKey, count, includeV2, true, null, cancellationToken);

    public async Task<IReadOnlyList<AnalyticsEvent>> PeekDeliverableAsync(string ownerKey, int count,
        bool includeV2, bool includePerformance, IReadOnlySet<Guid>? excludedIds,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Owns(ownerKey)) return [];
            // Pruning is persisted only when something has actually expired, so a plain peek does
            // not rewrite the file.
            if (events.Any(item => IsEventExpired(item, storedAt.GetValueOrDefault(item.ClientEventId, item.OccurredAt))) ||
                answers.Any(item => IsExpired(item.RecordedAt)))
                await CommitAsync(ownerKey, events, answers, cancellationToken).ConfigureAwait(false);
            // Returns in queue order, oldest first, without removing anything. Count is clamped,
            // so 0 yields one event and 200 yields 50.
            return [.. events
                .Where(item => (includeV2 || item.EventSchemaVersion != 2) &&
                    (includePerformance || !item.IsPerformance) &&
                    excludedIds?.Contains(item.ClientEventId) != true)
                .Take(Math.Clamp(count, 1, 50))];
        }
        finally { gate.Release(); }
    }
    public async Task RemoveAsync(string ownerKey, IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Ids are materialized before waiting on the gate, so the caller's sequence is not
        // enumerated while the lock is held.
        var removed = ids.ToHashSet();
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Owns(ownerKey)) return;
            // Unknown ids are ignored, but the commit still runs and prunes expired entries.
            await CommitAsync(ownerKey, [.. events.Where(item => !removed.Contains(item.ClientEventId))],
                answers, cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    public async Task RemovePerformanceAsync(string ownerKey, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Owns(ownerKey) || !events.Any(item => item.IsPerformance)) return;
            await CommitAsync(ownerKey, [.. events.Where(item => !item.IsPerformance)], answers,
                cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    public async Task RegisterCompletedAnswerAsync(string ownerKey, CompletedAnswerMetadata answer,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(answer);
        // Invalid answers are dropped silently before taking the gate.
        if (!ValidAnswer(answer)) return;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An answer is treated as a duplicate if either its OperationId or its chat and
            // assistant message pair is already recorded.
            if (!Owns(ownerKey) || answers.Any(item => item.Answer.OperationId == answer.OperationId ||
                (item.Answer.ChatId == answer.ChatId && item.Answer.AssistantMessageId == answer.AssistantMessageId))) return;
            await CommitAsync(ownerKey, events, [.. answers, new(answer, clock.GetUtcNow(), null)], cancellationToken)
                .ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    public async Task MarkPresentedAsync(string ownerKey, string chatId, string assistantMessageId,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Owns(ownerKey)) return;
            var binding = answers.FirstOrDefault(item => item.Answer.ChatId == chatId &&
                item.Answer.AssistantMessageId == assistantMessageId);
            // Each answer yields at most one presentation event, and only within the seven-day
            // retention.
            if (binding is null || binding.PresentedEventId is not null || IsExpired(binding.RecordedAt)) return;
            var presentation = AnalyticsEventFactory.AiAnswerPresented(binding.Answer);
            // Only the matched record is replaced by reference. The new event and the updated
            // record are then committed together, so the file never holds one without the other.
            var nextAnswers = answers.Select(item => ReferenceEquals(item, binding)
                ? item with { PresentedEventId = presentation.ClientEventId }
                : item).ToList();
            await CommitAsync(ownerKey, [.. events, presentation], nextAnswers, cancellationToken)
                .ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CommitAsync(null, [], [], cancellationToken).ConfigureAwait(false);
            // Marking as loaded stops a later OpenAsync from reloading the file just written; the
            // dropped count survives the clear.
            loaded = true;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// False before OpenAsync has loaded, so operations on an unopened queue are no-ops.
    /// </summary>
    private bool Owns(string ownerKey) => loaded && owner == ownerKey;
    private bool IsExpired(DateTimeOffset value) => value < clock.GetUtcNow() - Retention;
    /// <summary>
    /// Ordinary events expire seven days after enqueue. Performance events expire 24 hours after
    /// enqueue, or once their own retention has passed since OccurredAt.
    /// </summary>
    private bool IsEventExpired(AnalyticsEvent item, DateTimeOffset enqueuedAt)
    {
        if (!item.IsPerformance) return IsExpired(enqueuedAt);
        var retention = PerformanceRetention;
        // For example, elapsed_ms 5000 gives a retention of 24h − 5s − 1min = 23h58m55s measured
        // from OccurredAt.
        if (item.Event == "network_probe_measured" &&
            item.Properties.GetValueOrDefault("outcome") is "completed")
            retention -= TimeSpan.FromMilliseconds((long)item.Properties["elapsed_ms"])
                + ProbeExpirySafetyMargin;
        var now = clock.GetUtcNow();
        return now - enqueuedAt >= PerformanceRetention || now - item.OccurredAt >= retention;
    }
    /// <summary>
    /// Accepts only user-originated answers with non-empty operation ids, safe chat and session
    /// ids, and an assistant message id of 1 to 128 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    private static bool ValidAnswer(CompletedAnswerMetadata answer)
        => answer.InputOrigin == InputOrigin.User &&
           answer.OperationId != Guid.Empty &&
           answer.PreviousOperationId != Guid.Empty &&
           AnalyticsEventFactory.SafeId(answer.ChatId) is not null &&
           (answer.InterviewSessionId is null || AnalyticsEventFactory.SafeId(answer.InterviewSessionId) is not null) &&
           answer.AssistantMessageId is { Length: > 0 and <= 128 } &&
           answer.AssistantMessageId.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    private async Task CommitAsync(string? ownerKey, List<AnalyticsEvent> items,
        List<AnswerRecord> bindings, CancellationToken token)
    {
        var now = clock.GetUtcNow();
        // Enqueue times carry over only while the owner stays the same; otherwise every event
        // counts as enqueued now. ToDictionary requires unique ClientEventIds.
        var nextStoredAt = items.ToDictionary(item => item.ClientEventId,
            item => ownerKey == owner ? storedAt.GetValueOrDefault(item.ClientEventId, now) : now);
        // TakeLast keeps the newest entries by list order, so overflow drops the oldest first.
        var nextEvents = items.Where(item => !IsEventExpired(item, nextStoredAt[item.ClientEventId]))
            .TakeLast(MaximumEvents).ToList();
        var nextAnswers = bindings.Where(item => !IsExpired(item.RecordedAt))
            .TakeLast(MaximumAnswerRecords).ToList();
        // Both expired and overflowing events count as dropped.
        var dropped = items.Count - nextEvents.Count;
        // Saturating addition: with a current count of long.MaxValue − 2 and 5 dropped,
        // min(MaxValue − 5, MaxValue − 2) + 5 gives exactly long.MaxValue instead of wrapping.
        var nextDropped = Math.Min(long.MaxValue - dropped, droppedEventCount) + dropped;
        var keep = nextEvents.Select(item => item.ClientEventId).ToHashSet();
        nextStoredAt = nextStoredAt.Where(item => keep.Contains(item.Key)).ToDictionary();
        // Persisting before assigning means a failed or cancelled write leaves the in-memory state
        // matching the file on disk.
        await PersistAsync(ownerKey, nextEvents, nextAnswers, nextStoredAt, nextDropped, token).ConfigureAwait(false);
        owner = ownerKey;
        events = nextEvents;
        answers = nextAnswers;
        storedAt = nextStoredAt;
        Interlocked.Exchange(ref droppedEventCount, nextDropped);
    }
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (loaded) return;
        try
        {
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.Asynchronous);
            // An oversized file is not parsed. Owner stays null, so the next commit replaces it.
            if (stream.Length > MaximumFileBytes)
            {
                loaded = true;
                return;
            }
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var root = document.RootElement;
            // A missing owner property throws KeyNotFoundException, and a non-string value throws
            // InvalidOperationException; both fall into the reset branch below.
            owner = root.GetProperty("owner").GetString();
            // Only the first 500 array entries are read. Entries that fail to parse are skipped,
            // and for repeated ids the first one wins.
            events = root.GetProperty("events").EnumerateArray().Take(MaximumEvents)
                .Select(AnalyticsEventJson.Read).OfType<AnalyticsEvent>().DistinctBy(item => item.ClientEventId)
                .ToList();
            storedAt = [];
            if (root.TryGetProperty("stored_at", out var timestamps) && timestamps.ValueKind == JsonValueKind.Object)
                foreach (var item in timestamps.EnumerateObject())
                    if (Guid.TryParse(item.Name, out var id) && item.Value.ValueKind == JsonValueKind.String &&
                        item.Value.TryGetDateTimeOffset(out var value)) storedAt.TryAdd(id, value);
            // Events without a stored timestamp fall back to OccurredAt.
            foreach (var item in events) storedAt.TryAdd(item.ClientEventId, item.OccurredAt);
            // Answers are optional in the file. Records lacking metadata, failing validation or
            // carrying an empty presented id are discarded, and for repeated OperationIds the
            // first one wins.
            answers = root.TryGetProperty("answers", out var values) && values.ValueKind == JsonValueKind.Array
                ? values.EnumerateArray().Take(MaximumAnswerRecords)
                    .Select(ReadAnswer)
                    .OfType<AnswerRecord>()
                    .Where(item => item.Answer is not null && ValidAnswer(item.Answer) &&
                        item.PresentedEventId != Guid.Empty)
                    .DistinctBy(item => item.Answer.OperationId)
                    .ToList()
                : [];
            // A missing, non-numeric or out-of-range count reads as 0, and a negative one is
            // clamped to 0.
            droppedEventCount = root.TryGetProperty("dropped_events", out var dropped) &&
                dropped.ValueKind == JsonValueKind.Number && dropped.TryGetInt64(out var count)
                ? Math.Max(0, count) : 0;
            loaded = true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { loaded = true; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException
            or FormatException)
        {
            // Unreadable content resets everything. Other I/O errors propagate with loaded still
            // false, so the next OpenAsync tries again.
            owner = null; events = []; answers = []; storedAt = []; loaded = true;
        }
    }
    private static AnswerRecord? ReadAnswer(JsonElement value)
    {
        // Uses default serializer options, matching how PersistAsync writes the records.
        try { return JsonSerializer.Deserialize<AnswerRecord>(value); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException)
        { return null; }
    }
    private sealed record AnswerRecord(CompletedAnswerMetadata Answer, DateTimeOffset RecordedAt,
        Guid? PresentedEventId);
    /// <summary>
    /// Writes to a uniquely named temporary file and then moves it over the target, so readers see
    /// either the old file or the complete new one.
    /// </summary>
    private async Task PersistAsync(string? ownerKey, IReadOnlyList<AnalyticsEvent> items,
        IReadOnlyList<AnswerRecord> bindings, Dictionary<Guid, DateTimeOffset> timestamps, long dropped,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        var temporary = $"{filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, new
                {
                    owner = ownerKey, events = items, answers = bindings,
                    stored_at = timestamps, dropped_events = dropped
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // A cancellation arriving after the write still leaves the previous file in place.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. Cleanup errors are
            // swallowed so they cannot hide the original outcome.
            try { File.Delete(temporary); } catch (Exception ex) when
                (ex is IOException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Calls made after disposal fail when they wait on the disposed semaphore.
    /// </summary>
    public void Dispose() => gate.Dispose();
}
