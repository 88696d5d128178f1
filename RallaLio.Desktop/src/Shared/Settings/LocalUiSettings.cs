using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.Settings;

/// <summary>
/// The locally saved interface settings, written to ui-settings.json by LocalUiSettingsStore.
/// </summary>
public sealed record LocalUiSettings(
    double SessionOpacity,
    double MessageFontSize,
    string MoveLeftShortcut,
    string MoveRightShortcut,
    string MoveUpShortcut,
    string MoveDownShortcut,
    string ToggleWindowShortcut,
    string CaptureRegionShortcut,
    string CaptureScreenShortcut,
    string ClearContextShortcut,
    string ToggleChatsShortcut,
    bool HideApplicationFromScreenCapture,
    string? MicrophoneInputDeviceId,
    string DefaultModel,
    string AnswerLanguage,
    string ToggleVoiceRecordingShortcut,
    AudioCaptureSource RecordingSource,
    string? SystemAudioOutputDeviceId,
    string InterfaceLanguage,
    string SendMessageShortcut,
    string QuickSayShortcut,
    string QuickScreenAnalysisShortcut,
    string QuickSolveTaskShortcut);
