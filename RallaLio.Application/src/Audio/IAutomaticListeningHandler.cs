/*
 * One call turns an audio speech segment into transcript text and another answers a transcript;
 * both take a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Application.Audio;

public interface IAutomaticListeningHandler
{
    Task<string> TranscribeAsync(AudioSpeechSegment segment, CancellationToken cancellationToken);

    Task AnswerAsync(string transcript, CancellationToken cancellationToken);
}
