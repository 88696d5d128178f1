/*
 * Exposes the settings model's values on the shell as pass-through properties, so bindings against
 * the shell read and write the one SettingsViewModel instance. Change notifications flow the other
 * way. OnSettingsPropertyChanged, subscribed in the constructor, re-raises each settings property
 * name on the shell. It then raises the derived tooltip properties whose text embeds a shortcut.
 * Tooltips add the shortcut in parentheses only when the platform reports global hotkeys. A change
 * of the default model or answer language while the Settings page is open resynchronizes the
 * language picker.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using RallaLio.Desktop.Shared.Localization;

namespace RallaLio.Desktop.Shared.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Either supplied to the constructor or built there from the local store and device services;
    /// the shell unsubscribes from it and disposes it in Dispose.
    /// </summary>
    public SettingsViewModel Settings { get; }

    public ObservableCollection<MicrophoneListItem> Microphones => Settings.Microphones;

    public double SessionOpacity
    {
        get => Settings.SessionOpacity;
        set => Settings.SessionOpacity = value;
    }

    public double MessageFontSize
    {
        get => Settings.MessageFontSize;
        set => Settings.MessageFontSize = value;
    }
    public string MoveLeftShortcut
    {
        get => Settings.MoveLeftShortcut;
        set => Settings.MoveLeftShortcut = value;
    }

    public string MoveRightShortcut
    {
        get => Settings.MoveRightShortcut;
        set => Settings.MoveRightShortcut = value;
    }

    public string MoveUpShortcut
    {
        get => Settings.MoveUpShortcut;
        set => Settings.MoveUpShortcut = value;
    }

    public string MoveDownShortcut
    {
        get => Settings.MoveDownShortcut;
        set => Settings.MoveDownShortcut = value;
    }

    public string ToggleWindowShortcut
    {
        get => Settings.ToggleWindowShortcut;
        set => Settings.ToggleWindowShortcut = value;
    }

    public string CaptureRegionShortcut
    {
        get => Settings.CaptureRegionShortcut;
        set => Settings.CaptureRegionShortcut = value;
    }

    public string CaptureScreenShortcut
    {
        get => Settings.CaptureScreenShortcut;
        set => Settings.CaptureScreenShortcut = value;
    }

    public string ClearContextShortcut
    {
        get => Settings.ClearContextShortcut;
        set => Settings.ClearContextShortcut = value;
    }

    public string ToggleChatsShortcut
    {
        get => Settings.ToggleChatsShortcut;
        set => Settings.ToggleChatsShortcut = value;
    }

    public string ToggleVoiceRecordingShortcut
    {
        get => Settings.ToggleVoiceRecordingShortcut;
        set => Settings.ToggleVoiceRecordingShortcut = value;
    }

    public string SendMessageShortcut
    {
        get => Settings.SendMessageShortcut;
        set => Settings.SendMessageShortcut = value;
    }

    public string QuickSayShortcut
    {
        get => Settings.QuickSayShortcut;
        set => Settings.QuickSayShortcut = value;
    }

    public string QuickScreenAnalysisShortcut
    {
        get => Settings.QuickScreenAnalysisShortcut;
        set => Settings.QuickScreenAnalysisShortcut = value;
    }

    public string QuickSolveTaskShortcut
    {
        get => Settings.QuickSolveTaskShortcut;
        set => Settings.QuickSolveTaskShortcut = value;
    }

    /// <summary>
    /// When the platform reports no global hotkeys only the localized label is shown; otherwise the
    /// label is followed by the current shortcut text in parentheses. The three quick-action
    /// tooltips below follow the same rule.
    /// </summary>
    public string SendMessageTooltip => Capabilities.GlobalHotkeys
        ? UiText.Get("Отправить запрос") + " (" + SendMessageShortcut + ")"
        : UiText.Get("Отправить запрос");

    public string QuickSayTooltip => Capabilities.GlobalHotkeys
        ? UiText.Get("Отправить: Подскажи, что сказать?") + " (" + QuickSayShortcut + ")"
        : UiText.Get("Отправить: Подскажи, что сказать?");

    public string QuickScreenAnalysisTooltip => Capabilities.GlobalHotkeys
        ? UiText.Get("Отправить: Подскажи") + " (" + QuickScreenAnalysisShortcut + ")"
        : UiText.Get("Отправить: Подскажи");

    public string QuickSolveTaskTooltip => Capabilities.GlobalHotkeys
        ? UiText.Get("Отправить: Как решить задачу?") + " (" + QuickSolveTaskShortcut + ")"
        : UiText.Get("Отправить: Как решить задачу?");

    public bool HideApplicationFromScreenCapture
    {
        get => Settings.HideApplicationFromScreenCapture;
        set => Settings.HideApplicationFromScreenCapture = value;
    }

    public string PrivacyStatusMessage
    {
        get => Settings.PrivacyStatusMessage;
        set => Settings.PrivacyStatusMessage = value;
    }

    public MicrophoneListItem? SelectedMicrophone
    {
        get => Settings.SelectedMicrophone;
        set => Settings.SelectedMicrophone = value;
    }

    public double MicrophoneLevel
    {
        get => Settings.MicrophoneLevel;
        set => Settings.MicrophoneLevel = value;
    }

    public bool IsLoadingMicrophones
    {
        get => Settings.IsLoadingMicrophones;
        set => Settings.IsLoadingMicrophones = value;
    }

    public bool CanSelectMicrophone
    {
        get => Settings.CanSelectMicrophone;
        set => Settings.CanSelectMicrophone = value;
    }

    public string MicrophoneSettingsMessage
    {
        get => Settings.MicrophoneSettingsMessage;
        set => Settings.MicrophoneSettingsMessage = value;
    }
    /// <summary>
    /// Relays first, then adds dependents. The shell's pass-through properties carry the same names
    /// as the settings properties, so raising args.PropertyName refreshes them. The switch then
    /// raises each tooltip computed from the changed shortcut, because no settings property carries
    /// that tooltip's name.
    /// </summary>
    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        OnPropertyChanged(args.PropertyName);

        switch (args.PropertyName)
        {
            case nameof(SettingsViewModel.CaptureRegionShortcut):
                OnPropertyChanged(nameof(CaptureRegionTooltip));
                break;
            case nameof(SettingsViewModel.CaptureScreenShortcut):
                OnPropertyChanged(nameof(CaptureScreenTooltip));
                break;
            case nameof(SettingsViewModel.ClearContextShortcut):
                OnPropertyChanged(nameof(ClearContextTooltip));
                break;
            case nameof(SettingsViewModel.ToggleChatsShortcut):
                OnPropertyChanged(nameof(ToggleChatsTooltip));
                break;
            case nameof(SettingsViewModel.ToggleVoiceRecordingShortcut):
                // The voice tooltip embeds ToggleVoiceRecordingShortcut, so it must be raised here
                // as well as for audio source changes below.
                OnPropertyChanged(nameof(VoiceInputTooltip));
                break;
            case nameof(SettingsViewModel.SendMessageShortcut):
                OnPropertyChanged(nameof(SendMessageTooltip));
                break;
            case nameof(SettingsViewModel.QuickSayShortcut):
                OnPropertyChanged(nameof(QuickSayTooltip));
                break;
            case nameof(SettingsViewModel.QuickScreenAnalysisShortcut):
                OnPropertyChanged(nameof(QuickScreenAnalysisTooltip));
                break;
            case nameof(SettingsViewModel.QuickSolveTaskShortcut):
                OnPropertyChanged(nameof(QuickSolveTaskTooltip));
                break;
            // An audio source change also refreshes VoiceInputTooltip, whose base text comes from
            // the chat model.
            case nameof(SettingsViewModel.SelectedAudioSource):
                OnPropertyChanged(nameof(VoiceInputTooltip));
                break;
            // Only on the Settings page: RestoreDefaultsForPage rewrites SelectedLanguage from
            // Settings.AnswerLanguage under its guard flag, so the picker follows the stored value
            // without writing it back.
            case nameof(SettingsViewModel.DefaultModel)
                or nameof(SettingsViewModel.AnswerLanguage):
                if (IsSettings)
                {
                    RestoreDefaultsForPage(Page);
                }
                break;
        }
    }

    /// <summary>
    /// Forwards to the settings model; the shell keeps no capture-protection state of its own
    /// beyond the pass-through properties above.
    /// </summary>
    internal void ReportCaptureProtectionRegistrationFailure()
        => Settings.ReportCaptureProtectionRegistrationFailure();
}
