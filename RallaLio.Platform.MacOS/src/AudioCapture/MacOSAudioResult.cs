namespace RallaLio.Platform.MacOS.AudioCapture;

/// <summary>
/// Native audio result codes passed to MacOSAudioNative.Failure.
/// </summary>
internal static class MacOSAudioResult
{
    /// <summary>
    /// The generic "audio is unavailable" code.
    /// </summary>
    internal const int SystemFailed = 3;
}
