/*
 * Defines the caps for timed background listening, a read-only status snapshot, and an exception
 * that carries a limit reason. Validate checks the caps and throws rather than correcting them.
 */
using System;

namespace RallaLio.Application.Audio;

/// <summary>
/// Hard limits for timed background listening.
/// </summary>
public sealed record AutomaticListeningOptions
{
    public int MaximumAudioQueueLength { get; init; } = 20;

    /// <summary>
    /// The default is 16 * 1024 * 1024 = 16,777,216 bytes, and the property is a long so larger
    /// caps fit.
    /// </summary>
    public long MaximumBufferedAudioBytes { get; init; } = 16 * 1024 * 1024;
    public int MaximumAnswerQueueLength { get; init; } = 5;
    public int MaximumBufferedTranscriptCharacters { get; init; } = 32_000;
    public int MaximumUtteranceCharacters { get; init; } = 12_000;
    public TimeSpan MaximumBacklogAge { get; init; } = TimeSpan.FromMinutes(3);
    public int TranscriptionsPerMinute { get; init; } = 10;

    /// <summary>
    /// Checks run in the order written and stop at the first failure, which throws
    /// ArgumentOutOfRangeException; no value is clamped.
    /// </summary>
    internal void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumAudioQueueLength);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumBufferedAudioBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumAnswerQueueLength);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumBufferedTranscriptCharacters);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumUtteranceCharacters);
        // A zero backlog age is rejected as well as negative ones.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(MaximumBacklogAge, TimeSpan.Zero);
        // The rate must fall within 1 to 10 inclusive, so the default of 10 is already the largest
        // accepted value.
        ArgumentOutOfRangeException.ThrowIfLessThan(TranscriptionsPerMinute, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(TranscriptionsPerMinute, 10);
    }
}

/// <summary>
/// A snapshot of the timed listening state.
/// </summary>
public sealed record AutomaticListeningStatus(
    bool IsListening,
    bool IsTranscribing,
    bool IsAnswering,
    bool IsRateLimited,
    int QueuedAudioSegments,
    int QueuedAnswers);

/// <summary>
/// Fail-closed signal for intentional listening limits.
/// </summary>
public sealed class AutomaticListeningLimitException(
    AutomaticListeningLimitReason reason) : Exception(
        "Automatic listening stopped because its bounded processing capacity was exceeded.")
{
    /// <summary>
    /// The message is the same for every reason, so callers must read Reason to tell which limit
    /// stopped listening.
    /// </summary>
    public AutomaticListeningLimitReason Reason { get; } = reason;
}
