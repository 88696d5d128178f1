/*
 * Voice input states: idle, recording, or transcribing.
 */
namespace RallaLio.Desktop.Shared.ViewModels;

public enum VoiceInputState
{
    Idle,
    Recording,
    Transcribing
}
