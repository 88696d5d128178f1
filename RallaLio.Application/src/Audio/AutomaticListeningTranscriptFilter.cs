/*
 * Decides whether a finished transcript gets an answer: after trimming spaces and trailing
 * punctuation, empty text or a fixed list of short words is rejected.
 */
namespace RallaLio.Application.Audio;

internal static class AutomaticListeningTranscriptFilter
{
    public static bool ShouldAnswer(string transcript)
    {
        var normalized = transcript.Trim()
            .TrimEnd('.', ',', '!', '?', ':', ';', '…')
            .Trim()
            .ToUpperInvariant();
        return normalized is not ("АГА" or "УГУ" or "ОК" or "OK" or "OKAY" or "ПОНЯТНО" or "СПАСИБО" or "");
    }
}
