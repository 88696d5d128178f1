using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.ViewModels;

namespace RallaLio.Desktop.Views;

/// <summary>
/// ShellView.axaml is kept out of the Avalonia name generator because ShellView.axaml.cs holds its
/// own InitializeComponent; its named controls are declared here.
/// </summary>
public partial class ShellView
{
    /// <summary>
    /// Each field name must match a control name in ShellView.axaml. The constructor dereferences
    /// several of them right after InitializeComponent.
    /// </summary>
    internal Border? ShellHeader;
    internal TextBox? SessionSearchBox;
    internal Button? UpdateButton;
    internal Border? MainWindowShortcutWarning;
    internal Button? ResumeAnalysisButton;
    internal Button? CloseApplicationButton;
    internal Button? LogoutButton;
    internal StackPanel? SessionsPage;
    internal TextBlock? SessionsTitle;
    internal TextBlock? SessionsSubtitle;
    internal Border? NewSessionCard;
    internal TextBox? SessionTitleTextBox;
    internal TextBox? VacancyTextBox;
    internal StackPanel? AdvancedSettingsPanel;
    internal ComboBox? AnswerLanguageComboBox;
    internal Border? SkillHelpButton;
    internal global::Avalonia.Controls.Primitives.Popup? SkillHelpPopup;
    internal Border? SkillHelpHint;
    internal ComboBox? SkillPackComboBox;
    internal TextBox? ResumeTextBox;
    internal TextBox? TechnologiesTextBox;
    internal TextBox? AdditionalInfoTextBox;
    internal Button? AdvancedSettingsButton;
    internal Button? CreateSessionButton;
    internal Grid? RecentSessionsHeader;
    internal TextBlock? RecentSessionsCount;
    internal ItemsControl? SessionsList;
    internal StackPanel? ProfilePage;
    internal TextBlock? ProfileTitle;
    internal TextBlock? ProfileSubtitle;
    internal Border? ProfileAccountCard;
    internal TextBlock? ProfileEmailText;
    internal Border? ProfileSubscriptionCard;
    internal TextBlock? SubscriptionPlanText;
    internal Button? RefreshSubscriptionButton;
    internal Button? ManageSubscriptionButton;
    internal TextBlock? SubscriptionStatusText;
    internal TextBlock? SubscriptionPeriodText;
    internal TextBlock? SubscriptionRefreshMessage;
    internal StackPanel? SettingsPage;
    internal Border? PlatformAvailabilityNotice;
    internal Border? UpdateStatusPanel;
    internal TextBlock? UpdateStatusText;
    internal Button? CheckForUpdatesButton;
    internal Border? AudioSettingsPanel;
    internal Grid? AudioDeviceCards;
    internal Border? MicrophoneSettingsRow;
    internal ComboBox? MicrophoneComboBox;
    internal Slider? MicrophoneLevelSlider;
    internal TextBlock? MicrophoneSettingsStatus;
    internal Border? SystemAudioSettingsRow;
    internal ComboBox? SystemAudioComboBox;
    internal Slider? SystemAudioLevelSlider;
    internal TextBlock? SystemAudioSettingsStatus;
    internal ComboBox? AudioSourceComboBox;
    internal TextBlock? AudioSourceDescription;
    internal Grid? InterfaceLanguageSettingsRow;
    internal ComboBox? InterfaceLanguageComboBox;
    internal ComboBox? LanguageComboBox;
    internal ComboBox? ModelComboBox;
    internal Slider? SessionOpacitySlider;
    internal Border? SessionOpacityPreview;
    internal Border? SessionOpacityPreviewOverlay;
    internal Grid? ScreenCapturePrivacyRow;
    internal TextBlock? ScreenCapturePrivacyStatus;
    internal ToggleSwitch? ScreenCapturePrivacyToggle;
    internal Slider? MessageFontSizeSlider;
    internal TextBlock? MessageFontPreviewText;
    internal StackPanel? HotkeySettingsPanel;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? MoveLeftShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? MoveRightShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? MoveUpShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? MoveDownShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? ToggleWindowShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? CaptureRegionShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? CaptureScreenShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? ClearContextShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? ToggleChatsShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? ToggleVoiceRecordingShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? SendMessageShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? QuickSayShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? QuickScreenAnalysisShortcutEditor;
    internal RallaLio.Desktop.Shared.Controls.ShortcutEditor? QuickSolveTaskShortcutEditor;
    internal TextBlock? PlatformText;
    internal Border? LocalFilesPanel;
    internal TextBox? ConfiguredFilesDirectoryBox;
    internal Button? ChooseFilesDirectoryButton;
    internal Button? ClearLocalFilesButton;
    internal Button? ConfirmClearLocalFilesButton;
    internal Button? CancelClearLocalFilesButton;
    internal TextBlock? LocalFilesStatusText;
    internal Border? MandatoryUpdateOverlay;
    internal Button? MandatoryUpdateButton;

    public ShellView()
    {
        // Must run before any field below is read.
        InitializeComponent();
        // The session row and the answer-language item come from the compiled template builders;
        // they get the parent stack their resource lookups expect.
        var xaml = new XamlContext(this);
        // The template builds a new control for each item, all sharing one XAML context.
        SessionsList!.ItemTemplate = new FuncDataTemplate<SessionListItem>((_, _) => (Control)TemplateBuilders.BuildSessionRow(xaml));
        AnswerLanguageComboBox!.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)TemplateBuilders.BuildAnswerLanguageItem(xaml));
        // The interface language list shows its items the same way as the answer language list.
        LanguageComboBox!.ItemTemplate = AnswerLanguageComboBox.ItemTemplate;
        SkillPackComboBox!.ItemTemplate = new FuncDataTemplate<string>((_, _) =>
        {
            var text = new TextBlock();
            // An empty Binding targets the item itself, so each pack name is passed through
            // ChoiceExtension with the SkillPack kind.
            text.Bind(TextBlock.TextProperty, (BindingBase)new ChoiceExtension { Value = new Binding(), Kind = "SkillPack" }.ProvideValue(xaml));
            return text;
        });
        // Each press flips the popup, so a second press on the button closes it.
        SkillHelpButton!.PointerPressed += (_, _) => SkillHelpPopup!.IsOpen = !SkillHelpPopup.IsOpen;
        // The model list is filled after the saved default model was bound; the picker takes the
        // saved model up again whenever the list changes.
        ModelComboBox!.Items.CollectionChanged += (_, _) =>
            BindingOperations.GetBindingExpressionBase(ModelComboBox, ComboBox.SelectedItemProperty)?.UpdateTarget();
        // The bound setting may refuse the change; the switch shows the state in force.
        ScreenCapturePrivacyToggle!.PropertyChanged += (_, args) =>
        {
            // Only IsChecked changes re-read the source; other property changes are ignored.
            if (args.Property == ToggleSwitch.IsCheckedProperty)
            {
                BindingOperations.GetBindingExpressionBase(ScreenCapturePrivacyToggle, args.Property)?.UpdateTarget();
            }
        };
    }

    /// <summary>
    /// The XAML context a compiled template builder reads: the view, then the application, as the
    /// parents whose resources StaticResource searches.
    /// </summary>
    private sealed class XamlContext(ShellView view) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        /// <summary>
        /// The view comes first, so its own resources are searched before the application's.
        /// </summary>
        public IEnumerable<object> Parents
        {
            get
            {
                yield return view;
                // With no current application, the stack holds only the view.
                if (global::Avalonia.Application.Current is { } application)
                {
                    yield return application;
                }
            }
        }

        /// <summary>
        /// Answers for every interface this class implements, including the parent stack provider,
        /// and returns null for any other service.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
