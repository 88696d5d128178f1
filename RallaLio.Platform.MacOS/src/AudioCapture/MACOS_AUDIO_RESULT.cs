namespace RallaLio.Platform.MacOS.AudioCapture;

/// <summary>
/// Native audio result codes passed to MacOSAudioNative.Failure.
/// </summary>
internal static class MACOS_AUDIO_RESULT
{
    /// <summary>
    /// The generic "audio is unavailable" code.
    /// </summary>
    internal const int SYSTEM_FAILED = 3;
}
