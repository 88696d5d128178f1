using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.VisualTree;

namespace RallaLio.Desktop.Views;

public partial class ShellView : UserControl
{
[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")][ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
{
if (loadXaml) {
AvaloniaXamlLoader.Load(this);
}

ShellHeader = this.FindNameScope()?.Find<Border>("ShellHeader");
    SessionSearchBox = this.FindNameScope()?.Find<TextBox>("SessionSearchBox");
    UpdateButton = this.FindNameScope()?.Find<Button>("UpdateButton");
    MainWindowShortcutWarning = this.FindNameScope()?.Find<Border>("MainWindowShortcutWarning");
    ResumeAnalysisButton = this.FindNameScope()?.Find<Button>("ResumeAnalysisButton");
    CloseApplicationButton = this.FindNameScope()?.Find<Button>("CloseApplicationButton");
    LogoutButton = this.FindNameScope()?.Find<Button>("LogoutButton");
    SessionsPage = this.FindNameScope()?.Find<StackPanel>("SessionsPage");
    SessionsTitle = this.FindNameScope()?.Find<TextBlock>("SessionsTitle");
    SessionsSubtitle = this.FindNameScope()?.Find<TextBlock>("SessionsSubtitle");
    NewSessionCard = this.FindNameScope()?.Find<Border>("NewSessionCard");
    SessionTitleTextBox = this.FindNameScope()?.Find<TextBox>("SessionTitleTextBox");
    VacancyTextBox = this.FindNameScope()?.Find<TextBox>("VacancyTextBox");
    AdvancedSettingsPanel = this.FindNameScope()?.Find<StackPanel>("AdvancedSettingsPanel");
    AnswerLanguageComboBox = this.FindNameScope()?.Find<ComboBox>("AnswerLanguageComboBox");
    SkillHelpButton = this.FindNameScope()?.Find<Border>("SkillHelpButton");
    SkillHelpPopup = this.FindNameScope()?.Find<global::Avalonia.Controls.Primitives.Popup>("SkillHelpPopup");
    SkillHelpHint = this.FindNameScope()?.Find<Border>("SkillHelpHint");
    SkillPackComboBox = this.FindNameScope()?.Find<ComboBox>("SkillPackComboBox");
    ResumeTextBox = this.FindNameScope()?.Find<TextBox>("ResumeTextBox");
    TechnologiesTextBox = this.FindNameScope()?.Find<TextBox>("TechnologiesTextBox");
    AdditionalInfoTextBox = this.FindNameScope()?.Find<TextBox>("AdditionalInfoTextBox");
    AdvancedSettingsButton = this.FindNameScope()?.Find<Button>("AdvancedSettingsButton");
    CreateSessionButton = this.FindNameScope()?.Find<Button>("CreateSessionButton");
    RecentSessionsHeader = this.FindNameScope()?.Find<Grid>("RecentSessionsHeader");
    RecentSessionsCount = this.FindNameScope()?.Find<TextBlock>("RecentSessionsCount");
    SessionsList = this.FindNameScope()?.Find<ItemsControl>("SessionsList");
    ProfilePage = this.FindNameScope()?.Find<StackPanel>("ProfilePage");
    ProfileTitle = this.FindNameScope()?.Find<TextBlock>("ProfileTitle");
    ProfileSubtitle = this.FindNameScope()?.Find<TextBlock>("ProfileSubtitle");
    ProfileAccountCard = this.FindNameScope()?.Find<Border>("ProfileAccountCard");
    ProfileEmailText = this.FindNameScope()?.Find<TextBlock>("ProfileEmailText");
    ProfileSubscriptionCard = this.FindNameScope()?.Find<Border>("ProfileSubscriptionCard");
    SubscriptionPlanText = this.FindNameScope()?.Find<TextBlock>("SubscriptionPlanText");
    RefreshSubscriptionButton = this.FindNameScope()?.Find<Button>("RefreshSubscriptionButton");
    ManageSubscriptionButton = this.FindNameScope()?.Find<Button>("ManageSubscriptionButton");
    SubscriptionStatusText = this.FindNameScope()?.Find<TextBlock>("SubscriptionStatusText");
    SubscriptionPeriodText = this.FindNameScope()?.Find<TextBlock>("SubscriptionPeriodText");
    SubscriptionRefreshMessage = this.FindNameScope()?.Find<TextBlock>("SubscriptionRefreshMessage");
    SettingsPage = this.FindNameScope()?.Find<StackPanel>("SettingsPage");
    PlatformAvailabilityNotice = this.FindNameScope()?.Find<Border>("PlatformAvailabilityNotice");
    UpdateStatusPanel = this.FindNameScope()?.Find<Border>("UpdateStatusPanel");
    UpdateStatusText = this.FindNameScope()?.Find<TextBlock>("UpdateStatusText");
    CheckForUpdatesButton = this.FindNameScope()?.Find<Button>("CheckForUpdatesButton");
    AudioSettingsPanel = this.FindNameScope()?.Find<Border>("AudioSettingsPanel");
    AudioDeviceCards = this.FindNameScope()?.Find<Grid>("AudioDeviceCards");
    MicrophoneSettingsRow = this.FindNameScope()?.Find<Border>("MicrophoneSettingsRow");
    MicrophoneComboBox = this.FindNameScope()?.Find<ComboBox>("MicrophoneComboBox");
    MicrophoneLevelSlider = this.FindNameScope()?.Find<Slider>("MicrophoneLevelSlider");
    MicrophoneSettingsStatus = this.FindNameScope()?.Find<TextBlock>("MicrophoneSettingsStatus");
    SystemAudioSettingsRow = this.FindNameScope()?.Find<Border>("SystemAudioSettingsRow");
    SystemAudioComboBox = this.FindNameScope()?.Find<ComboBox>("SystemAudioComboBox");
    SystemAudioLevelSlider = this.FindNameScope()?.Find<Slider>("SystemAudioLevelSlider");
    SystemAudioSettingsStatus = this.FindNameScope()?.Find<TextBlock>("SystemAudioSettingsStatus");
    AudioSourceComboBox = this.FindNameScope()?.Find<ComboBox>("AudioSourceComboBox");
    AudioSourceDescription = this.FindNameScope()?.Find<TextBlock>("AudioSourceDescription");
    InterfaceLanguageSettingsRow = this.FindNameScope()?.Find<Grid>("InterfaceLanguageSettingsRow");
    InterfaceLanguageComboBox = this.FindNameScope()?.Find<ComboBox>("InterfaceLanguageComboBox");
    LanguageComboBox = this.FindNameScope()?.Find<ComboBox>("LanguageComboBox");
    ModelComboBox = this.FindNameScope()?.Find<ComboBox>("ModelComboBox");
    SessionOpacitySlider = this.FindNameScope()?.Find<Slider>("SessionOpacitySlider");
    SessionOpacityPreview = this.FindNameScope()?.Find<Border>("SessionOpacityPreview");
    SessionOpacityPreviewOverlay = this.FindNameScope()?.Find<Border>("SessionOpacityPreviewOverlay");
    ScreenCapturePrivacyRow = this.FindNameScope()?.Find<Grid>("ScreenCapturePrivacyRow");
    ScreenCapturePrivacyStatus = this.FindNameScope()?.Find<TextBlock>("ScreenCapturePrivacyStatus");
    ScreenCapturePrivacyToggle = this.FindNameScope()?.Find<ToggleSwitch>("ScreenCapturePrivacyToggle");
    MessageFontSizeSlider = this.FindNameScope()?.Find<Slider>("MessageFontSizeSlider");
    MessageFontPreviewText = this.FindNameScope()?.Find<TextBlock>("MessageFontPreviewText");
    HotkeySettingsPanel = this.FindNameScope()?.Find<StackPanel>("HotkeySettingsPanel");
    MoveLeftShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("MoveLeftShortcutEditor");
    MoveRightShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("MoveRightShortcutEditor");
    MoveUpShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("MoveUpShortcutEditor");
    MoveDownShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("MoveDownShortcutEditor");
    ToggleWindowShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("ToggleWindowShortcutEditor");
    CaptureRegionShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("CaptureRegionShortcutEditor");
    CaptureScreenShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("CaptureScreenShortcutEditor");
    ClearContextShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("ClearContextShortcutEditor");
    ToggleChatsShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("ToggleChatsShortcutEditor");
    ToggleVoiceRecordingShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("ToggleVoiceRecordingShortcutEditor");
    SendMessageShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("SendMessageShortcutEditor");
    QuickSayShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("QuickSayShortcutEditor");
    QuickScreenAnalysisShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("QuickScreenAnalysisShortcutEditor");
    QuickSolveTaskShortcutEditor = this.FindNameScope()?.Find<RallaLio.Desktop.Shared.Controls.ShortcutEditor>("QuickSolveTaskShortcutEditor");
    PlatformText = this.FindNameScope()?.Find<TextBlock>("PlatformText");
    LocalFilesPanel = this.FindNameScope()?.Find<Border>("LocalFilesPanel");
    ConfiguredFilesDirectoryBox = this.FindNameScope()?.Find<TextBox>("ConfiguredFilesDirectoryBox");
    ChooseFilesDirectoryButton = this.FindNameScope()?.Find<Button>("ChooseFilesDirectoryButton");
    ClearLocalFilesButton = this.FindNameScope()?.Find<Button>("ClearLocalFilesButton");
    ConfirmClearLocalFilesButton = this.FindNameScope()?.Find<Button>("ConfirmClearLocalFilesButton");
    CancelClearLocalFilesButton = this.FindNameScope()?.Find<Button>("CancelClearLocalFilesButton");
    LocalFilesStatusText = this.FindNameScope()?.Find<TextBlock>("LocalFilesStatusText");
    MandatoryUpdateOverlay = this.FindNameScope()?.Find<Border>("MandatoryUpdateOverlay");
    MandatoryUpdateButton = this.FindNameScope()?.Find<Button>("MandatoryUpdateButton");
}
}
