namespace RallaLio.Application.Contracts;

/// <summary>
/// A fully streamed assistant answer, kept until it is shown so that its presentation can be
/// reported under the operation that asked for it.
/// </summary>
public sealed record CompletedAnswerMetadata(
    Guid OperationId,
    string AssistantMessageId,
    string ChatId,
    string? InterviewSessionId,
    DateTimeOffset CompletedAt,
    Guid? PreviousOperationId,
    InputOrigin InputOrigin);
