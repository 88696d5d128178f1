using RallaLio.Platform.Abstractions;

namespace RallaLio.Application.Settings;

/// <summary>
/// The recording source and devices chosen in the settings.
/// </summary>
public interface IRecordingInputPreferences
{
    AudioCaptureSource PreferredRecordingSource { get; }

    string? PreferredMicrophoneInputDeviceId { get; }

    string? PreferredSystemAudioOutputDeviceId { get; }
}

/// <summary>
/// Per account and chat view state kept on this computer; null when nothing was stored.
/// </summary>
public interface IChatViewPreferences
{
    Task<bool?> ReadSystemDesignModeAsync(string accountId, string chatId, CancellationToken cancellationToken);

    Task WriteSystemDesignModeAsync(string accountId, string chatId, bool isOpen);
}
