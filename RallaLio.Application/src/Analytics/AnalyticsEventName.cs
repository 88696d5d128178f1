/*
 * Holds event names as constants; every value begins with a lowercase letter and uses only
 * lowercase letters and underscores, so each one passes the factory's name rule and can be used
 * with Simple or Error.
 */
namespace RallaLio.Application.Analytics;

/// <summary>
/// Names of the plain product events.
/// </summary>
public static class AnalyticsEventName
{
    public const string BillingPageOpened = "billing_page_opened";
    public const string ChatOpened = "chat_opened";
    public const string OperationFailed = "operation_failed";
    public const string ScreenCaptureCompleted = "screen_capture_completed";
    public const string ScreenCaptureStarted = "screen_capture_started";
    public const string ScreenshotAdded = "screenshot_added";
    public const string ScreenshotStarted = "screenshot_started";
    /// <summary>
    /// Same string that the factory's SessionCreationCancelled builder writes, so both denote one
    /// event.
    /// </summary>
    public const string SessionCreationCancelled = "session_creation_cancelled";
    public const string SessionCreationStarted = "session_creation_started";
    public const string SettingsPageOpened = "settings_page_opened";
    public const string TranscriptionFailed = "transcription_failed";
    public const string VoiceRecordingStarted = "voice_recording_started";
    public const string VoiceTranscriptionCompleted = "voice_transcription_completed";
}
