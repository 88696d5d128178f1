/*
 * Lists which queue, memory, transcript or backlog-age limit restricted automatic listening.
 */
namespace RallaLio.Application.Audio;

public enum AutomaticListeningLimitReason
{
    AudioQueueCapacity,
    AudioMemoryCapacity,
    AnswerQueueCapacity,
    TranscriptCapacity,
    BacklogExpired
}
