/*
 * Separates the two kinds of performance attempt: AI responses and voice.
 */
namespace RallaLio.Application.Analytics;

public enum PerformanceAttemptKind
{
    AiResponse,
    Voice
}
