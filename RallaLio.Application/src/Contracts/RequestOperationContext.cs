using RallaLio.Application.Analytics;

namespace RallaLio.Application.Contracts;

/// <summary>
/// One user operation as the backend sees it: its id, the earlier operation it retries and where
/// the input came from. InputMode is "voice" for dictated text, otherwise null.
/// </summary>
public sealed record RequestOperationContext(
    Guid OperationId,
    InputOrigin InputOrigin,
    Guid? PreviousOperationId = null,
    string? InputMode = null)
{
    public PerformanceAttempt? PerformanceAttempt { get; init; }
}
