using RallaLio.Application.Contracts;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// One voice input as analytics sees it: its operation, the voice revision, session, chat and
/// sign-in it belongs to, and the source it recorded from. Terminal makes it report only once.
/// </summary>
internal sealed class VoiceTelemetryAttempt(
    RequestOperationContext operation,
    long revision,
    string sessionId,
    string chatId,
    long authenticationOwner,
    AudioCaptureSource source)
{
    public RequestOperationContext Operation { get; } = operation;
    public long Revision { get; } = revision;
    public string SessionId { get; } = sessionId;
    public string ChatId { get; } = chatId;
    public long AuthenticationOwner { get; } = authenticationOwner;
    public AudioCaptureSource Source { get; } = source;
    public bool Terminal { get; set; }
}
