/*
 * Coordinates the desktop shell: page navigation, the session list, subscription display and app
 * updates, while forwarding most chat, authentication and settings members to child view models
 * created in the constructor. AuthenticationViewModel drives sign-in and calls back through
 * IAuthenticationWorkspace to activate the account, load the workspace and reset it on sign-out.
 * DesktopSessionContext, shared with the children, holds busy state, errors and an authentication
 * revision. Async commands capture that revision before awaiting and discard their outcome when it
 * has changed, so a response from an earlier sign-in never updates the current one. Child
 * PropertyChanged events are re-raised on the shell under the same names.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application;
using RallaLio.Application.Analytics;
using RallaLio.Application.Authentication;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Application.Updates;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.Navigation;
using RallaLio.Desktop.Shared.Settings;
using RallaLio.Application.Settings;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RallaLio.Desktop.Shared.ViewModels;

public partial class ShellViewModel : LocalizedObservableObject, IAuthenticationWorkspace, IDisposable
{
    /// <summary>
    /// Current page name; OnPageChanged raises the Is* page flags, switches login mode in the
    /// authentication model and deactivates settings. Values compared in this class are Login,
    /// Sessions, CreateSession, Chat, Profile and Settings.
    /// </summary>
    [ObservableProperty]
    public partial string Page { get; set; } = "Login";

    public AuthenticationViewModel? Authentication { get; private set; }

    [ObservableProperty]
    public partial string SessionTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Vacancy { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ResumeText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Technologies { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AdditionalInfo { get; set; } = string.Empty;

    /// <summary>
    /// Holds one of the Languages display names; mapped to ru or en when a session is created, and
    /// written to settings only while the Settings page is open.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedLanguage { get; set; } = "Русский";

    /// <summary>
    /// Holds a skill pack display name; the placeholder equals the first SkillPacks entry and has
    /// no id in skillPackIds, so it sends no skill pack.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedSkillPack { get; set; } = "Не выбран";

    [ObservableProperty]
    public partial string SearchQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ShowAdvancedSettings { get; set; }

    [ObservableProperty]
    public partial string SubscriptionStatus { get; set; } = UiText.Get("Загрузка…");

    [ObservableProperty]
    public partial string SubscriptionPlan { get; set; } = "—";

    [ObservableProperty]
    public partial string SubscriptionPeriod { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool CanUseAi { get; set; }

    /// <summary>
    /// Also re-evaluates RefreshSubscriptionCommand, whose CanExecute is the negation of this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshSubscriptionCommand))]
    public partial bool IsRefreshingSubscription { get; set; }

    [ObservableProperty]
    public partial string SubscriptionRefreshMessage { get; set; } = string.Empty;

    /// <summary>
    /// Checking and downloading each disable both update commands while true, so a check cannot
    /// start during a download or vice versa.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateApplicationCommand))]
    public partial bool IsCheckingForUpdates { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateApplicationCommand))]
    public partial bool IsDownloadingUpdate { get; set; }

    [ObservableProperty]
    public partial int UpdateDownloadProgress { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateApplicationCommand))]
    public partial bool IsUpdateAvailable { get; set; }

    /// <summary>
    /// Latched: the check path only ever sets it to true or re-assigns false when it is already
    /// false, so once a mandatory update is found it stays. It also lets UpdateApplicationCommand
    /// run while busy or generating.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateApplicationCommand))]
    public partial bool IsMandatoryUpdateRequired { get; set; }

    [ObservableProperty]
    public partial string UpdateStatusMessage { get; set; } = UiText.Get("Проверка обновлений ещё не выполнялась.");

    /// <summary>
    /// Assigned only through InitializeProductModules; null disables tracking, and every call site
    /// tolerates null.
    /// </summary>
    private Application.Analytics.IAnalyticsService? analytics;
    private readonly ILogger<ShellViewModel> logger;
    private readonly ClientErrorPresenter errors;
    private Application.SystemDesign.ISystemDesignStore? systemDesign;
    /// <summary>
    /// Cancelled once by StopProductModules during Dispose; feature detection sources are linked to
    /// it, so disposal cancels them too.
    /// </summary>
    private readonly CancellationTokenSource productModuleLifetime = new();
    /// <summary>
    /// Replaced on each account activation, after cancelling and disposing the previous source;
    /// ResetProductModules only cancels it.
    /// </summary>
    private CancellationTokenSource? featureDetectionCancellation;
    /// <summary>
    /// Set by ActivateAccountAsync and read by ActivateProductModulesAsync to identify the account
    /// to analytics; cleared on workspace reset.
    /// </summary>
    private string? authenticatedAccountId;
    /// <summary>
    /// Session-creation funnel state: whether tracking is active, the operation context (created
    /// only with activation v2 analytics), and the authentication revision at which tracking began,
    /// so a funnel opened under another sign-in is not reported with a later request.
    /// </summary>
    private bool sessionCreationTracked;
    private RequestOperationContext? sessionCreationOperation;
    private long sessionCreationAuthenticationOwner;
    /// <summary>
    /// True while RestoreDefaultsForPage assigns SelectedLanguage, so OnSelectedLanguageChanged
    /// does not write the value back into Settings.
    /// </summary>
    private bool restoringDefaultSelection;
    /// <summary>
    /// Read by OnLanguageChanged, which may run after disposal; volatile makes the write in Dispose
    /// visible across threads.
    /// </summary>
    private volatile bool isDisposed;

    /// <summary>
    /// Resynchronizes the language picker from Settings.AnswerLanguage on the pages that show it;
    /// any stored value other than en maps to Русский. Runs on every tracked navigation and on
    /// settings changes.
    /// </summary>
    private void RestoreDefaultsForPage(string pageName)
    {
        if (pageName is not "Settings" and not "Sessions" and not "CreateSession")
        {
            return;
        }

        // The flag must be set before the assignment because the generated setter calls
        // OnSelectedLanguageChanged synchronously; finally clears it even if a handler throws.
        restoringDefaultSelection = true;
        try
        {
            SelectedLanguage = Settings.AnswerLanguage == "en" ? "English" : "Русский";
        }
        finally
        {
            restoringDefaultSelection = false;
        }
    }

    private readonly ApplicationState applicationState;
    private readonly IBackendApiClient backendApiClient;
    private readonly IWindowCoordinator windowCoordinator;
    private readonly IExternalBrowserService externalBrowserService;
    private readonly IAppUpdateService appUpdateService;
    private readonly IAppInstallerLauncher appInstallerLauncher;
    private readonly Application.LocalFiles.ILocalFileStorage? localFiles;
    private AppUpdateInfo? availableUpdate;

    /// <summary>
    /// Only the first twelve parameters are required. Capabilities default to the Windows set, the
    /// logger to a no-op logger and settings to a new SettingsViewModel. Order matters:
    /// Capabilities first because the children receive it, Settings before Chat because Chat takes
    /// it, and Authentication last because it receives CurrentVersion and this shell.
    /// </summary>
    public ShellViewModel(
        ApplicationState applicationState,
        IPlatformInformationService platformInformation,
        IBackendApiClient backendApiClient,
        IWindowCoordinator windowCoordinator,
        IScreenCaptureService screenCaptureService,
        IAudioCaptureService audioCaptureService,
        IAudioInputDeviceService audioInputDeviceService,
        IExternalBrowserService externalBrowserService,
        IAppUpdateService appUpdateService,
        IAppInstallerLauncher appInstallerLauncher,
        LocalUiSettingsStore localSettingsStore,
        IWindowPrivacyService windowPrivacyService,
        ILogger<ShellViewModel>? logger = null,
        IAnalyticsService? analytics = null,
        ISocialAuthService? socialAuth = null,
        Application.SystemDesign.ISystemDesignStore? systemDesign = null,
        SystemDesignViewModel? chatDesign = null,
        TimeProvider? socialAuthTimeProvider = null,
        SettingsViewModel? settings = null,
        Application.LocalFiles.ILocalFileStorage? localFiles = null,
        IChatViewPreferences? chatViewPreferences = null,
        Application.Analytics.IPerformanceTelemetryPolicy? performanceTelemetry = null,
        IAudioOutputDeviceService? audioOutputDeviceService = null,
        IAutomaticAudioCaptureService? automaticAudioCaptureService = null,
        IPlatformCapabilities? platformCapabilities = null)
    {
        Capabilities = platformCapabilities ?? PlatformCapabilities.Windows;
        this.applicationState = applicationState;
        this.backendApiClient = backendApiClient;
        this.windowCoordinator = windowCoordinator;
        this.externalBrowserService = externalBrowserService;
        this.appUpdateService = appUpdateService;
        this.appInstallerLauncher = appInstallerLauncher;
        this.localFiles = localFiles;
        this.logger = logger ?? NullLogger<ShellViewModel>.Instance;
        errors = new ClientErrorPresenter(analytics);
        Settings = settings ?? new SettingsViewModel(
            localSettingsStore,
            audioInputDeviceService,
            windowPrivacyService,
            analytics,
            null,
            localFiles,
            null,
            audioOutputDeviceService,
            Capabilities);
        Chat = new ChatViewModel(
            SessionContext,
            Settings,
            backendApiClient,
            screenCaptureService,
            audioCaptureService,
            windowCoordinator,
            analytics,
            chatDesign,
            this.logger,
            localFiles,
            chatViewPreferences,
            performanceTelemetry,
            automaticAudioCaptureService,
            Capabilities);
        // These subscriptions are removed again in Dispose before each child is disposed.
        Chat.PropertyChanged += HandleChatPropertyChanged;
        Chat.SessionSnapshotChanged += HandleChatSessionSnapshotChanged;
        Chat.ChatOpened += HandleChatOpened;
        SessionContext.PropertyChanged += HandleSessionContextChanged;
        InitializeProductModules(analytics, systemDesign);
        // Subscribed after Chat exists; SelectedModel forwards to Chat.SelectedModel, so this
        // assignment seeds the chat with the stored default model.
        Settings.PropertyChanged += OnSettingsPropertyChanged;
        SelectedModel = Settings.DefaultModel;
        // OnSelectedLanguageChanged ignores this assignment because Page is still Login, so
        // nothing is written back to settings.
        SelectedLanguage = Settings.AnswerLanguage == "en" ? "English" : "Русский";
        Platform = platformInformation.OperatingSystem + " · " + platformInformation.Architecture;
        // Must complete in the constructor: every authentication pass-through below dereferences
        // Authentication with the null-forgiving operator.
        InitializeAuthentication(socialAuth, socialAuthTimeProvider);
    }

    [RelayCommand]
    private void CloseApplication()
    {
        windowCoordinator.ShutdownApplication();
    }

    private void InitializeAuthentication(
        ISocialAuthService? socialAuth,
        TimeProvider? clock)
    {
        Authentication = new AuthenticationViewModel(
            SessionContext,
            backendApiClient,
            this,
            externalBrowserService,
            errors,
            logger,
            socialAuth,
            CurrentVersion,
            clock,
            Capabilities);
        Authentication.PropertyChanged += HandleAuthenticationPropertyChanged;
    }

    /// <summary>
    /// The shell has its own IsLogin (from Page) and its own IsBusy and ErrorMessage (from
    /// SessionContext), so those names are not relayed; every other authentication property name is
    /// re-raised for the pass-throughs below.
    /// </summary>
    private void HandleAuthenticationPropertyChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(AuthenticationViewModel.IsLogin)
            or nameof(AuthenticationViewModel.IsBusy) or nameof(AuthenticationViewModel.ErrorMessage))
        {
            return;
        }

        OnPropertyChanged(args.PropertyName);
    }

    public string Email
    {
        get => Authentication!.Email;
        set => Authentication!.Email = value;
    }

    public string Password
    {
        get => Authentication!.Password;
        set => Authentication!.Password = value;
    }

    public bool IsPasswordVisible
    {
        get => Authentication!.IsPasswordVisible;
        set => Authentication!.IsPasswordVisible = value;
    }

    public char LoginPasswordChar => Authentication!.LoginPasswordChar;

    public string LoginPasswordToggleHint => Authentication!.LoginPasswordToggleHint;

    public string AuthTitle => Authentication!.AuthTitle;

    public string AuthSubtitle => Authentication!.AuthSubtitle;

    public string AuthAction => Authentication!.AuthAction;

    public string AuthSwitchText => Authentication!.AuthSwitchText;

    public bool IsSocialAuthPending
    {
        get => Authentication!.IsSocialAuthPending;
        set => Authentication!.IsSocialAuthPending = value;
    }

    public bool IsLoadingSocialProviders
    {
        get => Authentication!.IsLoadingSocialProviders;
        set => Authentication!.IsLoadingSocialProviders = value;
    }

    public bool IsSocialAuthRateLimited
    {
        get => Authentication!.IsSocialAuthRateLimited;
        set => Authentication!.IsSocialAuthRateLimited = value;
    }

    public string? SocialAuthMessage
    {
        get => Authentication!.SocialAuthMessage;
        set => Authentication!.SocialAuthMessage = value;
    }

    public string? SocialAuthRetryMessage
    {
        get => Authentication!.SocialAuthRetryMessage;
        set => Authentication!.SocialAuthRetryMessage = value;
    }

    public bool IsBrowserReturnConfigured
    {
        get => Authentication!.IsBrowserReturnConfigured;
        set => Authentication!.IsBrowserReturnConfigured = value;
    }

    public bool NeedsBrowserReturnSetup => Authentication!.NeedsBrowserReturnSetup;

    public bool CanCancelSocialAuth => Authentication!.CanCancelSocialAuth;

    public bool CanUsePasswordLogin => Authentication!.CanUsePasswordLogin;

    public ObservableCollection<SocialProvider> SocialProviders => Authentication!.SocialProviders;

    public bool HasSocialProviders => Authentication!.HasSocialProviders;

    public IAsyncRelayCommand SubmitAuthCommand => Authentication!.SubmitAuthCommand;

    public IAsyncRelayCommand LogoutCommand => Authentication!.LogoutCommand;

    public IAsyncRelayCommand<SocialProvider> StartSocialAuthCommand
        => Authentication!.StartSocialAuthCommand;

    public IAsyncRelayCommand CancelSocialAuthCommand => Authentication!.CancelSocialAuthCommand;

    public IRelayCommand EnableBrowserReturnCommand => Authentication!.EnableBrowserReturnCommand;

    public IRelayCommand TogglePasswordVisibilityCommand
        => Authentication!.TogglePasswordVisibilityCommand;

    public IRelayCommand OpenPasswordRecoveryCommand => Authentication!.OpenPasswordRecoveryCommand;

    public IRelayCommand OpenHelpCommand => Authentication!.OpenHelpCommand;

    public IRelayCommand OpenRegistrationCommand => Authentication!.OpenRegistrationCommand;

    public Task RestoreSessionAsync(CancellationToken cancellationToken = default)
        => Authentication!.RestoreSessionAsync(cancellationToken);

    public Task LoadSocialProvidersAsync(CancellationToken cancellationToken = default)
        => Authentication!.LoadSocialProvidersAsync(cancellationToken);

    public Task HandleAuthCallbackAsync(string callback)
        => Authentication!.HandleAuthCallbackAsync(callback);

    internal Task RefreshSocialAuthWaitStateAsync()
        => Authentication!.RefreshSocialAuthWaitStateAsync();

    /// <summary>
    /// Stores the account for analytics identification and scopes chat data to it before product
    /// modules are activated with the same revision owner.
    /// </summary>
    async Task IAuthenticationWorkspace.ActivateAccountAsync(
        string accountId,
        bool loginCompleted,
        long owner,
        CancellationToken token)
    {
        authenticatedAccountId = accountId;
        Chat.SetAccount(accountId);
        await ActivateProductModulesAsync(loginCompleted, owner, token);
    }

    Task<bool> IAuthenticationWorkspace.LoadWorkspaceAsync(long owner, CancellationToken token)
        => LoadWorkspaceAsync(owner, token);

    void IAuthenticationWorkspace.NavigateToLogin()
    {
        Page = "Login";
    }

    void IAuthenticationWorkspace.NavigateToSessions()
    {
        Page = "Sessions";
    }

    /// <summary>
    /// Sign-out waits for the window coordinator to prepare closing the design window; its bool
    /// result goes back to the authentication model.
    /// </summary>
    Task<bool> IAuthenticationWorkspace.PrepareSignOutAsync()
        => windowCoordinator.PrepareSystemDesignCloseAsync();

    /// <summary>
    /// Same relay rule as for authentication: IsBusy and ErrorMessage come from SessionContext
    /// instead. IsGenerating also feeds CanUpdateApplication, so the update command's CanExecute is
    /// re-evaluated.
    /// </summary>
    private void HandleChatPropertyChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(ChatViewModel.IsBusy)
            or nameof(ChatViewModel.ErrorMessage))
        {
            return;
        }

        OnPropertyChanged(args.PropertyName);

        if (args.PropertyName == nameof(ChatViewModel.IsGenerating))
        {
            UpdateApplicationCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The shell's IsBusy and ErrorMessage read SessionContext, so relaying the name refreshes
    /// bindings. Busy changes re-evaluate the update command and error changes feed analytics
    /// through OnErrorMessageChanged.
    /// </summary>
    private void HandleSessionContextChanged(object? sender, PropertyChangedEventArgs args)
    {
        OnPropertyChanged(args.PropertyName);
        if (args.PropertyName == nameof(DesktopSessionContext.IsBusy))
        {
            UpdateApplicationCommand.NotifyCanExecuteChanged();
        }
        if (args.PropertyName == nameof(DesktopSessionContext.ErrorMessage))
        {
            OnErrorMessageChanged(ErrorMessage);
        }
    }

    /// <summary>
    /// Shared with Chat and Authentication; holds busy state, the error message and the
    /// authentication revision compared by IsCurrentAuthentication.
    /// </summary>
    public DesktopSessionContext SessionContext { get; } = new();

    /// <summary>
    /// Chat reports a changed session snapshot; the matching row in Sessions is rebuilt from the
    /// chat list.
    /// </summary>
    private void HandleChatSessionSnapshotChanged(object? sender, EventArgs args)
    {
        SynchronizeActiveSessionSnapshot();
    }

    /// <summary>
    /// Passes userCanceled: false for cancellations started by the shell itself (session creation
    /// and deletion); ReturnToSessionsAsync passes true.
    /// </summary>
    internal void CancelVoiceInput()
    {
        Chat.CancelVoiceInput(userCanceled: false);
    }

    private Task CancelSettleAndInvalidateChatOperationsAsync()
        => Chat.CancelSettleAndInvalidateChatOperationsAsync();

    private Task DeleteEmptyActiveChatAsync(CancellationToken token)
        => Chat.DeleteEmptyActiveChatAsync(token);

    private void DiscardSessionDrafts(string sessionId)
    {
        Chat.DiscardSessionDrafts(sessionId);
    }

    private void SetChats(IEnumerable<ChatDto> chats)
        => Chat.SetChats(chats);

    private void StopGeneration()
    {
        Chat.StopGeneration();
    }

    public void SetDesignWindowVisible(bool visible)
    {
        Chat.SetDesignWindowVisible(visible);
    }

    public SystemDesignViewModel ChatDesign => Chat.ChatDesign;

    public bool IsSystemDesignMode
    {
        get => Chat.IsSystemDesignMode;
        set => Chat.IsSystemDesignMode = value;
    }

    public bool IsDesignLoading
    {
        get => Chat.IsDesignLoading;
        set => Chat.IsDesignLoading = value;
    }

    public bool IsDesignSubmitting
    {
        get => Chat.IsDesignSubmitting;
        set => Chat.IsDesignSubmitting = value;
    }

    public bool IsDesignOperationVisible => Chat.IsDesignOperationVisible;

    public bool IsDesignCheckAvailable => Chat.IsDesignCheckAvailable;

    public bool IsDesignGenerating => Chat.IsDesignGenerating;

    public bool IsAnyGenerationActive => Chat.IsAnyGenerationActive;

    public bool IsDesignRetryRequired => Chat.IsDesignRetryRequired;

    public string DesignStatusMessage => Chat.DesignStatusMessage;

    public IAsyncRelayCommand ToggleSystemDesignCommand => Chat.ToggleSystemDesignCommand;

    public IAsyncRelayCommand CheckDesignOperationCommand => Chat.CheckDesignOperationCommand;

    public IAsyncRelayCommand RetryDesignOperationCommand => Chat.RetryDesignOperationCommand;

    public ObservableCollection<AiModelOption> ModelOptions => Chat.ModelOptions;

    public IReadOnlyDictionary<string, string> ModelDisplayNames => Chat.ModelDisplayNames;

    public string SelectedModelDisplayName => Chat.SelectedModelDisplayName;

    public string SelectedModelProvider => Chat.SelectedModelProvider;

    public AiModelSelection SelectedModelChecks => Chat.SelectedModelChecks;

    public ObservableCollection<ChatMessage> Messages => Chat.Messages;

    public ObservableCollection<AttachmentPreview> PendingAttachments => Chat.PendingAttachments;

    public ObservableCollection<ChatListItem> Chats => Chat.Chats;

    public ObservableCollection<string> Models => Chat.Models;

    public string SelectedModel
    {
        get => Chat.SelectedModel;
        set => Chat.SelectedModel = value;
    }

    public string MessageText
    {
        get => Chat.MessageText;
        set => Chat.MessageText = value;
    }

    public string? ActiveChatId
    {
        get => Chat.ActiveChatId;
        set => Chat.ActiveChatId = value;
    }

    public string? ActiveSessionId
    {
        get => Chat.ActiveSessionId;
        set => Chat.ActiveSessionId = value;
    }

    public string ActiveSessionTitle
    {
        get => Chat.ActiveSessionTitle;
        set => Chat.ActiveSessionTitle = value;
    }

    public bool IsLoadingHistory
    {
        get => Chat.IsLoadingHistory;
        set => Chat.IsLoadingHistory = value;
    }

    public string ChatStatus
    {
        get => Chat.ChatStatus;
        set => Chat.ChatStatus = value;
    }

    public string AttachmentStatus
    {
        get => Chat.AttachmentStatus;
        set => Chat.AttachmentStatus = value;
    }

    public bool IsChatSidebarExpanded
    {
        get => Chat.IsChatSidebarExpanded;
        set => Chat.IsChatSidebarExpanded = value;
    }

    public int ActiveContextVersion
    {
        get => Chat.ActiveContextVersion;
        set => Chat.ActiveContextVersion = value;
    }

    public bool IsGenerating
    {
        get => Chat.IsGenerating;
        set => Chat.IsGenerating = value;
    }

    public VoiceInputState CurrentVoiceInputState
    {
        get => Chat.CurrentVoiceInputState;
        set => Chat.CurrentVoiceInputState = value;
    }

    public bool IsVoiceRecording => Chat.IsVoiceRecording;

    public bool IsVoiceTranscribing => Chat.IsVoiceTranscribing;

    public bool IsVoiceInputBusy => Chat.IsVoiceInputBusy;

    public int VoiceRecordingModeIndex
    {
        get => Chat.VoiceRecordingModeIndex;
        set => Chat.VoiceRecordingModeIndex = value;
    }

    public bool CanChangeVoiceRecordingMode => Chat.CanChangeVoiceRecordingMode;

    public bool IsAutomaticVoiceMode => Chat.IsAutomaticVoiceMode;

    public bool IsManualVoiceMode => Chat.IsManualVoiceMode;

    public bool IsAutomaticListening => Chat.IsAutomaticListening;

    public string AutomaticListeningStatusText => Chat.AutomaticListeningStatusText;

    public string AutomaticListeningUnansweredQuestion => Chat.AutomaticListeningUnansweredQuestion;

    public bool HasAutomaticListeningUnansweredQuestion => Chat.HasAutomaticListeningUnansweredQuestion;

    public IRelayCommand ClearAutomaticListeningRecoveryCommand => Chat.ClearAutomaticListeningRecoveryCommand;

    public string VoiceModeDescription => Chat.VoiceModeDescription;

    public string VoiceInputStatus => Chat.VoiceInputStatus;

    /// <summary>
    /// Appends the voice shortcut except while transcribing; OnSettingsPropertyChanged raises it
    /// again on shortcut or audio source changes.
    /// </summary>
    public string VoiceInputTooltip => IsVoiceTranscribing
        ? Chat.VoiceInputTooltip
        : Chat.VoiceInputTooltip + " (" + ToggleVoiceRecordingShortcut + ")";

    public IAsyncRelayCommand<SessionListItem> OpenSessionCommand => Chat.OpenSessionCommand;

    public IRelayCommand ToggleChatSidebarCommand => Chat.ToggleChatSidebarCommand;

    public IAsyncRelayCommand<string> SelectModelCommand => Chat.SelectModelCommand;

    public IAsyncRelayCommand<ChatListItem> SelectChatCommand => Chat.SelectChatCommand;

    public IAsyncRelayCommand CreateChatCommand => Chat.CreateChatCommand;

    public IAsyncRelayCommand ToggleVoiceRecordingCommand => Chat.ToggleVoiceRecordingCommand;

    public IAsyncRelayCommand SendMessageCommand => Chat.SendMessageCommand;

    public IRelayCommand StopGenerationCommand => Chat.StopGenerationCommand;

    public IAsyncRelayCommand ClearContextCommand => Chat.ClearContextCommand;

    public IAsyncRelayCommand CaptureScreenCommand => Chat.CaptureScreenCommand;

    public IAsyncRelayCommand CaptureRegionCommand => Chat.CaptureRegionCommand;

    public IAsyncRelayCommand<AttachmentPreview> RemoveAttachmentCommand => Chat.RemoveAttachmentCommand;

    private static string SubscriptionRequiredMessage => ClientErrorPresenter.SubscriptionRequiredMessage;

    private static string ServiceConnectionMessage => ClientErrorPresenter.ServiceConnectionMessage;

    public ChatViewModel Chat { get; }

    public ObservableCollection<SessionListItem> Sessions { get; } = [];
    public ObservableCollection<SessionListItem> FilteredSessions { get; } = [];
    /// <summary>
    /// The placeholder is always the first entry; LoadWorkspaceAsync re-adds it before the catalog
    /// names.
    /// </summary>
    public ObservableCollection<string> SkillPacks { get; } = ["Не выбран"];
    /// <summary>
    /// Maps display name to id with ordinal comparison; if two packs share a name, the later one's
    /// id wins.
    /// </summary>
    private readonly Dictionary<string, string> skillPackIds = new(StringComparer.Ordinal);
    public string[] Languages { get; } = ["Русский", "English"];
    /// <summary>
    /// Model list used only when the model catalog request fails; LoadWorkspaceAsync prepends auto
    /// to it.
    /// </summary>
    private static readonly string[] AdditionalModelIds =
    [
        "claude-haiku-4-5", "claude-sonnet-5", "claude-opus-5",
        "deepseek-v4-flash", "deepseek-v4-pro",
        "grok-4.3", "grok-4.5"
    ];
    public string ProductName => applicationState.ProductName;
    public IPlatformCapabilities Capabilities { get; }
    /// <summary>
    /// Requires both capture protection and global hotkeys.
    /// </summary>
    public bool ShowCapturePrivacyFeature => Capabilities.CaptureProtection && Capabilities.GlobalHotkeys;
    /// <summary>
    /// True when any one of the six listed capabilities is missing.
    /// </summary>
    public bool HasUnavailablePlatformFeatures => !Capabilities.ScreenCapture
        || !Capabilities.AudioCapture || !Capabilities.GlobalHotkeys || !Capabilities.CaptureProtection
        || !Capabilities.AppUpdates || !Capabilities.BrowserAuthentication;
    public string Platform { get; }
    /// <summary>
    /// Resolved once when the shell is constructed.
    /// </summary>
    public string CurrentVersion { get; } = ResolveCurrentVersion();

    public bool IsBusy
    {
        get => SessionContext.IsBusy;
        set => SessionContext.IsBusy = value;
    }

    public string? ErrorMessage
    {
        get => SessionContext.ErrorMessage;
        set => SessionContext.ErrorMessage = value;
    }

    /// <summary>
    /// Ordinal match against the presenter's subscription message; OnErrorMessageChanged raises it
    /// whenever the error changes.
    /// </summary>
    public bool IsSubscriptionRequired => string.Equals(
        ErrorMessage,
        SubscriptionRequiredMessage,
        StringComparison.Ordinal);

    /// <summary>
    /// Unlike the other tooltips, the region and screen capture captions always include their
    /// shortcut, whatever the hotkey capability.
    /// </summary>
    public string CaptureRegionTooltip => UiText.Format($"Снимок выбранной области ({CaptureRegionShortcut})");
    public string CaptureScreenTooltip => UiText.Format($"Скриншот всего экрана ({CaptureScreenShortcut})");
    public string ClearContextTooltip => Capabilities.GlobalHotkeys
        ? UiText.Format($"Очистить контекст ({ClearContextShortcut})")
        : UiText.Get("Очистить контекст");
    public string ToggleChatsTooltip => Capabilities.GlobalHotkeys
        ? UiText.Format($"Свернуть или открыть список чатов ({ToggleChatsShortcut})")
        : UiText.Get("Свернуть список чатов");
    /// <summary>
    /// While downloading shows the percentage, e.g. progress 42 gives a 42% label; the partial
    /// hooks below raise this when either input changes.
    /// </summary>
    public string UpdateButtonText => IsDownloadingUpdate
        ? UiText.Format($"Загрузка {UpdateDownloadProgress}%")
        : UiText.Get("Обновить", "InstallUpdate");

    /// <summary>
    /// IsSessions covers both the list and the create page, so the sessions layout stays visible
    /// while a session is being created.
    /// </summary>
    public bool IsLogin => Page == "Login";
    public bool IsSessions => Page is "Sessions" or "CreateSession";
    public bool IsCreateSession => Page == "CreateSession";
    public bool IsChat => Page == "Chat";
    public bool IsProfile => Page == "Profile";
    public bool IsSettings => Page == "Settings";
    public bool ShowShell => !IsLogin;

    // Single-line texts for compact cards: the open session, the analytics state, a build trace
    // and the signed-in account.
    public string CurrentCardText => ActiveSessionTitle;
    /// <summary>
    /// Reflects only whether an analytics service was supplied.
    /// </summary>
    public string TelemetryText => UiText.Get(analytics is null ? "Аналитика отключена" : "Аналитика включена");
    public string DevelopmentTraceText => $"{ProductName} {CurrentVersion} · {Platform}";
    public string AccountText => Email;

    /// <summary>
    /// Runs only when Page actually changes. Telemetry is recorded before the page flags are
    /// raised. Settings.Deactivate runs for every page except Settings, and Navigate calls Activate
    /// after the assignment.
    /// </summary>
    partial void OnPageChanged(string value)
    {
        Authentication!.SetLoginPage(value == "Login");
        TrackPageNavigation(value);
        OnPropertyChanged(nameof(IsLogin));
        OnPropertyChanged(nameof(IsSessions));
        OnPropertyChanged(nameof(IsCreateSession));
        OnPropertyChanged(nameof(IsChat));
        OnPropertyChanged(nameof(IsProfile));
        OnPropertyChanged(nameof(IsSettings));
        OnPropertyChanged(nameof(ShowShell));
        if (!string.Equals(value, "Settings", StringComparison.Ordinal))
        {
            Settings.Deactivate();
        }
    }

    /// <summary>
    /// Writes through to Settings only for a user edit on the Settings page; assignments made
    /// during restore, edits on other pages and unknown values are ignored.
    /// </summary>
    partial void OnSelectedLanguageChanged(string value)
    {
        if (!IsSettings || restoringDefaultSelection || value is not ("English" or "Русский"))
        {
            return;
        }

        Settings.AnswerLanguage = value == "English" ? "en" : "ru";
    }

    /// <summary>
    /// Every change of the query rebuilds FilteredSessions.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        RefreshSessionFilter();
    }

    partial void OnIsDownloadingUpdateChanged(bool value)
    {
        OnPropertyChanged(nameof(UpdateButtonText));
    }

    partial void OnUpdateDownloadProgressChanged(int value)
    {
        OnPropertyChanged(nameof(UpdateButtonText));
    }

    /// <summary>
    /// Called from the SessionContext relay, since ErrorMessage lives there. Any non-blank error
    /// counts as one failed operation; the subscription message also records a paywall event.
    /// </summary>
    private void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(IsSubscriptionRequired));
        if (!string.IsNullOrWhiteSpace(value))
        {
            analytics?.Track(AnalyticsEventFactory.Error(AnalyticsEventName.OperationFailed, "operation_failed", "ui"));
            if (IsSubscriptionRequired)
            {
                analytics?.Track(AnalyticsEventFactory.Paywall("subscription_required"));
            }
        }
    }

    [RelayCommand]
    private void OpenAccount()
    {
        externalBrowserService.Open(ProductEndpoints.Account);
    }

    [RelayCommand]
    private void OpenResumeAnalysis()
    {
        // Chooses the endpoint by the current UI language, not by the answer language.
        externalBrowserService.Open(UiText.Language == "en"
            ? ProductEndpoints.EnglishResumeAnalysis : ProductEndpoints.ResumeAnalysis);
    }

    /// <summary>
    /// User-started check that shows progress text and reports failures; the background variant
    /// stays silent on failures and on an unconfigured update server.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    public Task CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        return CheckForUpdatesCoreAsync(isBackground: false, cancellationToken);
    }

    internal Task CheckForUpdatesInBackgroundAsync(CancellationToken cancellationToken = default)
    {
        return CheckForUpdatesCoreAsync(isBackground: true, cancellationToken);
    }

    /// <summary>
    /// Merges each result into a latched state: a mandatory update once found stays offered, and
    /// later results replace it only with another mandatory update. Returns immediately when
    /// updates are unsupported or a check or download is already running.
    /// </summary>
    private async Task CheckForUpdatesCoreAsync(bool isBackground, CancellationToken cancellationToken)
    {
        if (!CanCheckForUpdates())
        {
            return;
        }

        IsCheckingForUpdates = true;
        if (!isBackground)
        {
            UpdateStatusMessage = UiText.Get("Проверяем наличие обновлений…");
        }

        try
        {
            var result = await appUpdateService.CheckForUpdateAsync(CurrentVersion, cancellationToken);
            // Background checks leave the UI untouched when the update server is not configured.
            if (isBackground && result.Status == AppUpdateCheckStatus.NotConfigured)
            {
                return;
            }

            // Trace: with mandatory 2.0 held, a result offering optional 2.1 fails this test and
            // skips the next two branches, so 2.0 stays and the message below still names it.
            if (result.Status == AppUpdateCheckStatus.UpdateAvailable && result.Update!=null
                && (!IsMandatoryUpdateRequired || result.Update.Mandatory))
            {
                availableUpdate = result.Update;
                IsUpdateAvailable = true;
                IsMandatoryUpdateRequired |= availableUpdate.Mandatory;
            }
            else if (result.Status == AppUpdateCheckStatus.UpToDate && !IsMandatoryUpdateRequired)
            {
                availableUpdate = null;
                IsUpdateAvailable = false;
                IsMandatoryUpdateRequired = false;
            }
            else if (!IsMandatoryUpdateRequired)
            {
                availableUpdate = null;
                IsUpdateAvailable = false;
            }

            // Mandatory status wins whenever a mandatory update is held, even on UpToDate or
            // NotConfigured results; any other status falls back to the no-data message.
            UpdateStatusMessage = result.Status switch
            {
                AppUpdateCheckStatus.UpdateAvailable when availableUpdate?.Mandatory == true
                    => UiText.Format($"Необходимо обновить приложение до версии {availableUpdate.Version}."),
                AppUpdateCheckStatus.UpdateAvailable
                    => UiText.Format($"Доступна версия {availableUpdate!.Version}."),
                AppUpdateCheckStatus.UpToDate when IsMandatoryUpdateRequired && availableUpdate is not null
                    => UiText.Format($"Необходимо обновить приложение до версии {availableUpdate.Version}."),
                AppUpdateCheckStatus.UpToDate => UiText.Get("Установлена актуальная версия."),
                AppUpdateCheckStatus.NotConfigured when IsMandatoryUpdateRequired && availableUpdate is not null
                    => UiText.Format($"Необходимо обновить приложение до версии {availableUpdate.Version}."),
                AppUpdateCheckStatus.NotConfigured
                    => UiText.Get("Не получили данные от сервера обновлений."),
                _ => UiText.Get("Не получили данные от сервера обновлений.")
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation is silent; a cancellation from any other source
            // falls to the general handler below.
            return;
        }
        catch (Exception exception)
        {
            LogOperationFailure(logger, exception, "check-for-updates", null, null);
            // Background failures are only logged; the held state and message stay as they were.
            if (isBackground)
            {
                return;
            }

            if (!IsMandatoryUpdateRequired)
            {
                availableUpdate = null;
                IsUpdateAvailable = false;
            }

            // A held mandatory update keeps its message instead of being replaced by the no-data
            // text.
            if (!IsMandatoryUpdateRequired || availableUpdate is null)
            {
                UpdateStatusMessage = UiText.Get("Не получили данные от сервера обновлений.");
            }
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
    }

    private bool CanCheckForUpdates()
    {
        return Capabilities.AppUpdates && !IsCheckingForUpdates && !IsDownloadingUpdate;
    }

    /// <summary>
    /// Order matters: download, ask the window coordinator to save and prepare shutdown, launch the
    /// installer with this process id, then complete shutdown. shutdownPrepared marks the span
    /// between prepare and complete, so finally rolls shutdown back when launching fails, throws or
    /// is cancelled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateApplication))]
    private async Task UpdateApplicationAsync(CancellationToken cancellationToken)
    {
        // Snapshot taken before the awaits; the rest of the method uses this copy.
        var update = availableUpdate;
        if (update is null || !CanUpdateApplication())
        {
            return;
        }

        // A mandatory update may run while a reply is generating, so the generation is stopped
        // first.
        if (IsMandatoryUpdateRequired && IsGenerating)
        {
            StopGeneration();
        }

        IsDownloadingUpdate = true;
        UpdateDownloadProgress = 0;
        UpdateStatusMessage = UiText.Format($"Загружаем версию {update.Version}…");
        var shutdownPrepared = false;
        try
        {
            // With no local file storage there is nothing to hold; otherwise the protection is
            // disposed when the try block exits, before finally runs.
            using var updateProtection = localFiles is null
                ? null
                : await localFiles.ProtectUpdateFilesAsync(cancellationToken);

            // Progress<T> posts reports to the synchronization context captured here; values are
            // clamped, e.g. 130 becomes 100 and -5 becomes 0.
            var progress = new Progress<int>(value =>
            {
                UpdateDownloadProgress = Math.Clamp(value, 0, 100);
            });
            var installerPath = await appUpdateService.DownloadInstallerAsync(update, progress, cancellationToken);
            UpdateStatusMessage = UiText.Get("Сохраняем изменения перед обновлением…");
            if (!await windowCoordinator.PrepareApplicationShutdownAsync(cancellationToken))
            {
                UpdateStatusMessage = UiText.Get(
                    "Не удалось сохранить изменения. Обновление не запущено, приложение остаётся открытым.");
                return;
            }

            shutdownPrepared = true;
            // Checked after prepare, so a late cancellation still reaches finally with
            // shutdownPrepared true and rolls shutdown back.
            cancellationToken.ThrowIfCancellationRequested();
            // On macOS the launch runs on the thread pool with the token; elsewhere it runs on the
            // calling thread.
            var started = OperatingSystem.IsMacOS()
                ? await Task.Run(() => appInstallerLauncher.TryLaunch(installerPath, Environment.ProcessId), cancellationToken)
                : appInstallerLauncher.TryLaunch(installerPath, Environment.ProcessId);
            if (!started)
            {
                UpdateStatusMessage = UiText.Get(
                    "Не удалось запустить обновление. Попробуйте ещё раз.");
                return;
            }

            UpdateStatusMessage = OperatingSystem.IsMacOS()
                ? UiText.Get(
                    "Образ обновления открыт. Перетащите приложение в «Программы» и подтвердите замену. Текущее приложение закроется.")
                : UiText.Get(
                    "Установщик запущен. Приложение сейчас закроется.");
            windowCoordinator.CompleteApplicationShutdown();
            // Cleared after completion so finally does not cancel a shutdown that has already been
            // completed.
            shutdownPrepared = false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            UpdateStatusMessage = UiText.Get("Загрузка обновления отменена.");
        }
        catch (Exception exception)
        {
            LogOperationFailure(logger, exception, "download-update", null, null);
            UpdateStatusMessage = UiText.Get(
                "Не удалось выполнить обновление. Попробуйте позже.");
        }
        finally
        {
            if (shutdownPrepared)
            {
                windowCoordinator.CancelApplicationShutdown();
            }

            IsDownloadingUpdate = false;
        }
    }

    /// <summary>
    /// A mandatory update ignores busy and generating state; an optional one waits until both are
    /// false.
    /// </summary>
    private bool CanUpdateApplication()
    {
        return Capabilities.AppUpdates && IsUpdateAvailable && !IsDownloadingUpdate && !IsCheckingForUpdates
               && (IsMandatoryUpdateRequired || (!IsBusy && !IsGenerating));
    }

    /// <summary>
    /// Cancels voice input and deletes the active chat if it is empty. Closing the window and
    /// navigation telemetry sit in finally, so they happen even when deletion fails or is
    /// cancelled. Page itself is not changed here.
    /// </summary>
    [RelayCommand]
    private async Task ReturnToSessionsAsync(CancellationToken cancellationToken)
    {
        Chat.CancelVoiceInput(userCanceled: true);
        ErrorMessage = null;
        try
        {
            await DeleteEmptyActiveChatAsync(cancellationToken);
        }
        finally
        {
            windowCoordinator.CloseInterviewWindow();
            if (!IsLogin)
            {
                TrackPageNavigation("Sessions");
            }
        }
    }

    [RelayCommand]
    private void Navigate(string destination)
    {
        // Leaving create-session for the list is reported as a back cancellation of the funnel.
        if (Page == "CreateSession" && destination == "Sessions")
        {
            CancelSessionCreationTelemetry(back: true);
        }
        // The Page setter raises nothing when the value is unchanged, so telemetry is recorded
        // directly; otherwise OnPageChanged records it.
        if (Page == destination)
        {
            TrackPageNavigation(destination);
        }
        Page = destination;
        if (string.Equals(destination, "Settings", StringComparison.Ordinal))
        {
            Settings.Activate();
        }
        if (string.Equals(destination, "Profile", StringComparison.Ordinal))
        {
            // Opening the profile always requests a refresh; the command body also returns early
            // while one is running.
            RefreshSubscriptionCommand.Execute(null);
        }
    }

    private bool CanRefreshSubscription()
    {
        return !IsRefreshingSubscription;
    }

    /// <summary>
    /// The revision captured before the await decides whether the result is applied. A 401 and
    /// caller cancellation are swallowed without a message; other errors are logged and shown only
    /// for the current sign-in.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshSubscription))]
    private async Task RefreshSubscriptionAsync(CancellationToken cancellationToken)
    {
        if (IsRefreshingSubscription)
        {
            return;
        }

        IsRefreshingSubscription = true;
        SubscriptionRefreshMessage = string.Empty;
        var refreshAuthenticationRevision = SessionContext.AuthenticationRevision;
        try
        {
            var subscription = await backendApiClient.GetSubscriptionAsync(cancellationToken);
            if (IsLogin || !IsCurrentAuthentication(refreshAuthenticationRevision))
            {
                return;
            }

            ApplySubscription(subscription);
            SubscriptionRefreshMessage = UiText.Get("Данные подписки обновлены.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiException exception) when (exception.StatusCode == 401)
        {
        }
        catch (Exception exception)
        {
            LogOperationFailure(logger, exception, "refresh-subscription", null, null);
            if (!IsLogin && IsCurrentAuthentication(refreshAuthenticationRevision))
            {
                SubscriptionRefreshMessage = UiText.Get("Не удалось обновить подписку. Попробуйте ещё раз.");
            }
        }
        finally
        {
            // After a sign-out ResetWorkspace has already cleared the flag, so a stale refresh
            // leaves it alone.
            if (IsCurrentAuthentication(refreshAuthenticationRevision))
            {
                IsRefreshingSubscription = false;
            }
        }
    }

    /// <summary>
    /// Order: validate locally, capture the funnel operation and revision, stop voice input and
    /// settle chat operations, then re-check the revision before marking busy. The revision is
    /// checked again after the server call so a sign-out meanwhile discards the result.
    /// </summary>
    [RelayCommand]
    private async Task CreateSessionAsync(CancellationToken cancellationToken)
    {
        if (!ValidateSessionFields())
        {
            return;
        }

        var creationOperation = CaptureSessionCreationOperation();
        var authenticationOwner = SessionContext.AuthenticationRevision;
        CancelVoiceInput();
        await CancelSettleAndInvalidateChatOperationsAsync();
        if (!IsCurrentAuthentication(authenticationOwner))
        {
            return;
        }

        ErrorMessage = null;
        // The busy scope ends on every exit, including exceptions that are not caught below.
        using var busyOperation = BeginBusyOperation();
        try
        {
            // A blank title gets the default name; any other title is trimmed.
            var title = string.IsNullOrWhiteSpace(SessionTitle) ? UiText.Get("Новое собеседование") : SessionTitle.Trim();
            // Unknown names, including the placeholder, leave skillPackId null.
            skillPackIds.TryGetValue(SelectedSkillPack, out var skillPackId);
            // A blank vacancy is sent as null. Technologies are split on commas with blanks
            // dropped, e.g. "C#, , SQL " becomes [C#, SQL].
            var request = new CreateSessionRequest(
                title,
                Uri.TryCreate(Vacancy, UriKind.Absolute, out _) ? Vacancy : null,
                skillPackId,
                NullIfWhiteSpace(ResumeText),
                SelectedLanguage == "English" ? "en" : "ru",
                [.. Technologies.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
                NullIfWhiteSpace(AdditionalInfo));
            if (creationOperation is not null)
            {
                analytics?.Track(AnalyticsEventFactory.SessionCreationSubmitted(creationOperation));
            }
            // Uses the overload with the operation context only when funnel tracking supplied one.
            var created = creationOperation is null
                ? await backendApiClient.CreateSessionAsync(request, cancellationToken)
                : await backendApiClient.CreateSessionAsync(request, creationOperation, cancellationToken);
            if (!IsCurrentAuthentication(authenticationOwner))
            {
                return;
            }

            CompleteSessionCreationTelemetry(creationOperation);
            ActiveSessionId = created.Id;
            ActiveSessionTitle = created.Title;
            Chat.SetAnswerLanguage(created.AnswerLanguage);
            // A session with no chats leaves ActiveChatId null, context version 0 and model auto,
            // and the status says the chat could not be prepared.
            ActiveChatId = created.Chats.Count > 0 ? created.Chats[0].Id : null;
            ActiveContextVersion = created.Chats.Count > 0 ? created.Chats[0].ContextVersion : 0;
            SetChats(created.Chats);
            Chat.SelectedModel = created.Chats.FirstOrDefault(chat => chat.Id == ActiveChatId)?.Model ?? "auto";
            ChatStatus = ActiveChatId is null
                ? UiText.Get("Не удалось подготовить чат")
                : UiText.Get("Готов к отправке");
            // The new session goes to the top of the list.
            Sessions.Insert(0, MapSession(created));
            RefreshSessionFilter();
            Messages.Clear();

            windowCoordinator.OpenInterviewWindow();
            Chat.NotifyOpened();
        }
        catch (ApiException exception)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                TrackSessionServerValidation(exception, creationOperation);
                ErrorMessage = errors.FormatApiError(
                    exception,
                    UiText.Get("Не удалось создать сессию. Попробуйте ещё раз."),
                    creationOperation is null ? "request" : "create_session",
                    creationOperation);
            }
        }
        catch (HttpRequestException exception)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = errors.FormatConnectionError(
                    exception,
                    ServiceConnectionMessage,
                    creationOperation is null ? "request" : "create_session",
                    false,
                    creationOperation);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = UiText.Get("Создание сессии заняло слишком много времени. Попробуйте ещё раз.");
            }
        }
    }

    /// <summary>
    /// Chat operations are cancelled only when the deleted session is the open one; drafts are
    /// discarded and the row removed only after the server confirms the delete.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSessionAsync(SessionListItem? session, CancellationToken cancellationToken)
    {
        if (session is null)
        {
            return;
        }

        var authenticationOwner = SessionContext.AuthenticationRevision;
        if (string.Equals(session.Id, ActiveSessionId, StringComparison.Ordinal))
        {
            CancelVoiceInput();
            await CancelSettleAndInvalidateChatOperationsAsync();
        }
        if (!IsCurrentAuthentication(authenticationOwner))
        {
            return;
        }

        ErrorMessage = null;
        using var busyOperation = BeginBusyOperation();
        try
        {
            await backendApiClient.DeleteSessionAsync(session.Id, cancellationToken);
            if (!IsCurrentAuthentication(authenticationOwner))
            {
                return;
            }

            DiscardSessionDrafts(session.Id);
            Sessions.Remove(session);
            RefreshSessionFilter();
        }
        catch (ApiException exception)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = FormatApiError(exception);
            }
        }
        catch (HttpRequestException exception)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = FormatConnectionError(exception, ServiceConnectionMessage);
            }
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = UiText.Get("Удаление сессии заняло слишком много времени. Попробуйте ещё раз.");
            }
        }
    }

    [RelayCommand]
    private void ToggleAdvancedSettings()
    {
        ShowAdvancedSettings = !ShowAdvancedSettings;
    }
    private void ResetAuthenticatedState(string message, bool clearEmail)
    {
        Authentication!.ResetAuthenticatedState(message, clearEmail);
    }

    /// <summary>
    /// Sign-out path: product modules are reset first, then the subscription refresh is cancelled
    /// and list and subscription state return to their initial values.
    /// </summary>
    void IAuthenticationWorkspace.ResetWorkspace()
    {
        ResetProductModules();
        RefreshSubscriptionCommand.Cancel();
        Sessions.Clear();
        FilteredSessions.Clear();
        CanUseAi = false;
        SubscriptionStatus = UiText.Get("Загрузка…");
        SubscriptionPlan = "—";
        SubscriptionPeriod = string.Empty;
        SubscriptionRefreshMessage = string.Empty;
        IsRefreshingSubscription = false;
        windowCoordinator.CloseInterviewWindow();
    }

    /// <summary>
    /// Compares a revision captured earlier with the current one; a mismatch means authentication
    /// changed while the caller was awaiting.
    /// </summary>
    private bool IsCurrentAuthentication(long owner) => owner == SessionContext.AuthenticationRevision;

    private IDisposable BeginBusyOperation() => SessionContext.BeginBusyOperation();

    /// <summary>
    /// All four requests start before the first await, so they run concurrently. A sessions failure
    /// propagates; the other three are captured so their failures only degrade the workspace,
    /// except a 401 or caller cancellation, which are rethrown. Returns false when authentication
    /// changed or no stored access token remains, resetting to login in the latter case.
    /// </summary>
    private async Task<bool> LoadWorkspaceAsync(
        long authenticationOwner,
        CancellationToken cancellationToken)
    {
        var sessionsTask = backendApiClient.GetSessionsAsync(cancellationToken);
        var skillPacksTask = CaptureOptionalWorkspaceRequestAsync(backendApiClient.GetSkillPacksAsync(cancellationToken));
        var modelsTask = CaptureOptionalWorkspaceRequestAsync(backendApiClient.GetModelsAsync(cancellationToken));
        var subscriptionTask = CaptureOptionalWorkspaceRequestAsync(backendApiClient.GetSubscriptionAsync(cancellationToken));

        var sessions = await sessionsTask;
        var skillPacks = await skillPacksTask;
        var models = await modelsTask;
        var subscriptionResult = await subscriptionTask;
        // Rethrows happen before the revision check, so a 401 reaches the caller even for a stale
        // load.
        RethrowCriticalOptionalWorkspaceFailure(skillPacks.Error, cancellationToken);
        RethrowCriticalOptionalWorkspaceFailure(models.Error, cancellationToken);
        RethrowCriticalOptionalWorkspaceFailure(subscriptionResult.Error, cancellationToken);
        if (!IsCurrentAuthentication(authenticationOwner))
        {
            return false;
        }
        if (skillPacks.Error is not null)
        {
            LogOperationFailure(logger, skillPacks.Error, "load-skill-packs", null, null);
        }
        if (models.Error is not null)
        {
            LogOperationFailure(logger, models.Error, "load-models", null, null);
        }
        if (subscriptionResult.Error is not null)
        {
            LogOperationFailure(logger, subscriptionResult.Error, "load-subscription", null, null);
        }

        var mappedSessions = sessions.Select(MapSession).ToArray();
        var catalog = skillPacks.Value ?? [];
        // The catalog path keeps available non-stub models; the fallback path uses the built-in
        // list. Distinct, then a stable OrderBy moves auto to the front, e.g. [x, auto, y] becomes
        // [auto, x, y].
        var orderedModels = (models.Error is null
                ? (models.Value ?? []).Where(model => model.Available && !model.IsStub).Select(model => model.Id)
                : AdditionalModelIds.Prepend("auto"))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(model => model == "auto" ? 0 : 1)
            .ToArray();
        Sessions.Clear();
        foreach (var session in mappedSessions)
        {
            Sessions.Add(session);
        }

        RefreshSessionFilter();

        SkillPacks.Clear();
        SkillPacks.Add("Не выбран");
        skillPackIds.Clear();
        foreach (var pack in catalog)
        {
            SkillPacks.Add(pack.Name);
            skillPackIds[pack.Name] = pack.Id;
        }

        Models.Clear();
        foreach (var model in orderedModels)
        {
            Models.Add(model);
        }
        // Chat receives the raw catalog and whether it loaded successfully.
        Chat.RefreshModelOptions(models.Value ?? [], models.Error is null);

        // Reapplies the stored default after Models is rebuilt.
        SelectedModel = Settings.DefaultModel;
        // A null value with no error leaves the previous subscription display unchanged.
        if (subscriptionResult.Value is { } subscription)
        {
            ApplySubscription(subscription);
        }
        else if (subscriptionResult.Error is not null)
        {
            CanUseAi = false;
            SubscriptionStatus = UiText.Get("Не удалось загрузить");
            SubscriptionPlan = "—";
            SubscriptionPeriod = string.Empty;
            SubscriptionRefreshMessage = UiText.Get(
                "Не удалось получить данные подписки. Нажмите «Обновить», чтобы повторить.");
        }
        // Checked last: if no stored token remains the user is sent back to login with the email
        // kept.
        var hasToken = await backendApiClient.HasStoredAccessTokenAsync(cancellationToken);
        if (!IsCurrentAuthentication(authenticationOwner) || !hasToken)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ResetAuthenticatedState(UiText.Get(
                    "Время входа истекло. Войдите снова."), clearEmail: false);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Turns any failure, including cancellation, into a result, so one failing optional request
    /// does not keep the others from being awaited.
    /// </summary>
    private static async Task<OptionalWorkspaceResult<T>> CaptureOptionalWorkspaceRequestAsync<T>(
        Task<T> request) where T : class
    {
        try
        {
            return new(await request, null);
        }
        catch (Exception exception)
        {
            return new(null, exception);
        }
    }

    /// <summary>
    /// Caller cancellation is rethrown first; a 401 is rethrown with its original stack trace via
    /// ExceptionDispatchInfo.
    /// </summary>
    private static void RethrowCriticalOptionalWorkspaceFailure(
        Exception? exception,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (exception is ApiException { StatusCode: 401 })
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    private sealed record OptionalWorkspaceResult<T>(T? Value, Exception? Error) where T : class;

    /// <summary>
    /// Status is trimmed and matched case-insensitively; null or unknown values show no
    /// subscription. The plan is upper-cased, and the end date is shown in local time.
    /// </summary>
    private void ApplySubscription(SubscriptionDto subscription)
    {
        CanUseAi = subscription.CanUseAi;
        SubscriptionStatus = (subscription.Status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "active" => UiText.Get("Активна"),
            "trialing" => UiText.Get("Пробный период"),
            "past_due" => UiText.Get("Ожидает оплаты"),
            "canceled" => UiText.Get("Отменена"),
            "expired" => UiText.Get("Истекла"),
            _ => UiText.Get("Нет подписки"),
        };
        SubscriptionPlan = string.IsNullOrWhiteSpace(subscription.Plan) ? UiText.Get("Без тарифа")
            : subscription.Plan.Trim().ToUpperInvariant();
        SubscriptionPeriod = subscription.EndsAt is null
            ? string.Empty
            : UiText.Format($"Действует до {subscription.EndsAt.Value.LocalDateTime:dd.MM.yyyy}");
    }

    /// <summary>
    /// The vacancy column shows the joined technologies or a placeholder; the last argument records
    /// which, so OnLanguageChanged re-translates only placeholders. Unknown languages map to null.
    /// </summary>
    private static SessionListItem MapSession(InterviewSessionDto session) => new(
        session.Id,
        session.Chats.Count > 0 ? session.Chats[0].Id : null,
        session.Title,
        session.Technologies.Count > 0 ? string.Join(", ", session.Technologies) : UiText.Get("Вакансия не указана"),
        session.UpdatedAt.LocalDateTime.ToString("dd.MM, HH:mm", System.Globalization.CultureInfo.CurrentCulture),
        session.Chats,
        NormalizeLanguage(session.AnswerLanguage),
        session.Technologies.Count > 0);

    /// <summary>
    /// Rebuilds the active session's row from Chat's current chat list. Replacing the record rather
    /// than mutating it raises a collection change so bound lists refresh. Does nothing when no
    /// session is active or the row is not in Sessions.
    /// </summary>
    private void SynchronizeActiveSessionSnapshot()
    {
        var sessionId = ActiveSessionId;
        if (sessionId is null)
        {
            return;
        }

        var existing = Sessions.FirstOrDefault(item => string.Equals(item.Id, sessionId, StringComparison.Ordinal));
        if (existing is null)
        {
            return;
        }
        var chats = Chats.Select(chat => new ChatDto(
            chat.Id, sessionId, chat.Title, chat.Model, chat.ContextVersion)).ToArray();

        var index = Sessions.IndexOf(existing);
        // Falls back to the first chat when none is active.
        Sessions[index] = existing with
        {
            ChatId = ActiveChatId ?? chats.FirstOrDefault()?.Id,
            Chats = chats
        };
        RefreshSessionFilter();
    }

    /// <summary>
    /// Repeat calls return early. Product modules stop first, then each child is unsubscribed
    /// before its Dispose.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
        StopProductModules();
        if (Authentication is not null)
        {
            Authentication.PropertyChanged -= HandleAuthenticationPropertyChanged;
            Authentication.Dispose();
        }
        Chat.PropertyChanged -= HandleChatPropertyChanged;
        Chat.SessionSnapshotChanged -= HandleChatSessionSnapshotChanged;
        Chat.ChatOpened -= HandleChatOpened;
        Chat.Dispose();
        SessionContext.PropertyChanged -= HandleSessionContextChanged;
        SessionContext.Dispose();
        Settings.PropertyChanged -= OnSettingsPropertyChanged;
        Settings.Dispose();
        GC.SuppressFinalize(this);
    }

    private static string? NullIfWhiteSpace(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Uses the informational version without build metadata, e.g. 1.4.2+abc123 gives 1.4.2;
    /// otherwise the first three parts of the assembly version, or 0.0.0 when there is none.
    /// </summary>
    private static string ResolveCurrentVersion()
    {
        var assembly = typeof(ShellViewModel).Assembly;
        var informationalVersion = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            return informationalVersion.Split('+', 2)[0];
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private string FormatConnectionError(
        HttpRequestException exception,
        string fallback,
        string operation = "request",
        bool auth = false)
        => errors.FormatConnectionError(exception, fallback, operation, auth);

    private string FormatApiError(
        ApiException exception,
        string fallback = "Не удалось выполнить действие. Попробуйте ещё раз.",
        string operation = "request")
        => errors.FormatApiError(exception, fallback, operation);

    /// <summary>
    /// Trims and lower-cases; anything but ru or en becomes null, e.g. " EN " gives en.
    /// </summary>
    private static string? NormalizeLanguage(string? language)
    {
        var normalized = language?.Trim().ToLowerInvariant();
        return normalized is "ru" or "en" ? normalized : null;
    }

    /// <summary>
    /// Rebuilds the filtered list from scratch. An empty or whitespace query shows every session;
    /// otherwise the title or vacancy text must contain it, ignoring case in the current culture.
    /// </summary>
    private void RefreshSessionFilter()
    {
        FilteredSessions.Clear();
        var query = SearchQuery.Trim();
        foreach (var session in Sessions.Where(session =>
                     query.Length == 0
                     || session.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                     || session.Vacancy.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            FilteredSessions.Add(session);
        }
    }

    /// <summary>
    /// Source-generated logging; every call site in this file passes null for both ids.
    /// </summary>
    [LoggerMessage(EventId = 3001, Level = LogLevel.Warning, Message = "Operation {Operation} failed. SessionId={SessionId}; ChatId={ChatId}")]
    private static partial void LogOperationFailure(
        ILogger logger,
        Exception exception,
        string operation,
        string? sessionId,
        string? chatId);

    /// <summary>
    /// Re-translates texts already on screen. The plan placeholder is matched in either language
    /// and fetched again. Rows that show the vacancy placeholder are replaced, and the filter is
    /// rebuilt so the visible list holds the new records.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        if (isDisposed)
        {
            return;
        }

        SubscriptionStatus = UiText.Relocalize(SubscriptionStatus);
        SubscriptionPeriod = UiText.Relocalize(SubscriptionPeriod);
        SubscriptionRefreshMessage = UiText.Relocalize(SubscriptionRefreshMessage);
        UpdateStatusMessage = UiText.Relocalize(UpdateStatusMessage);
        ErrorMessage = UiText.Relocalize(ErrorMessage);
        if (SubscriptionPlan is "Без тарифа" or "No plan")
        {
            SubscriptionPlan = UiText.Get("Без тарифа");
        }
        for (var i = 0; i < Sessions.Count; i++)
        {
            if (!Sessions[i].HasVacancyDetails)
            {
                Sessions[i] = Sessions[i] with
                {
                    Vacancy = UiText.Get("Вакансия не указана")
                };
            }
        }
        RefreshSessionFilter();
    }

    [ObservableProperty]
    public partial bool CanRetrySystemDesign { get; set; }

    public bool IsSystemDesignAvailable
    {
        get => Chat.IsSystemDesignAvailable;
        set => Chat.IsSystemDesignAvailable = value;
    }

    private void InitializeProductModules(IAnalyticsService? analyticsService,
        Application.SystemDesign.ISystemDesignStore? designStore)
    {
        analytics = analyticsService;
        systemDesign = designStore;
    }

    /// <summary>
    /// Fetches a token first and stops if authentication changed or no token is returned. It then
    /// identifies the account to analytics and restarts feature detection with a fresh source
    /// linked to the module lifetime; detection is started without being awaited.
    /// </summary>
    private async Task ActivateProductModulesAsync(
        bool loginCompleted,
        long owner,
        CancellationToken token)
    {
        var tokenBeforeIdentify = await backendApiClient.GetAuthenticatedTokenAsync(token);
        if (!IsCurrentAuthentication(owner) || string.IsNullOrEmpty(tokenBeforeIdentify))
        {
            return;
        }

        var accountId = authenticatedAccountId;
        if (accountId is not null)
        {
            analytics?.AuthenticateAccount(accountId, tokenBeforeIdentify, loginCompleted);
        }
        featureDetectionCancellation?.Cancel();
        featureDetectionCancellation?.Dispose();
        featureDetectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(productModuleLifetime.Token);
        _ = DetectSystemDesignAsync(owner, featureDetectionCancellation.Token);
    }

    /// <summary>
    /// Retries with the current revision and the module lifetime token rather than the
    /// per-activation source.
    /// </summary>
    [RelayCommand]
    private Task RetrySystemDesignAsync() => DetectSystemDesignAsync(
        SessionContext.AuthenticationRevision, productModuleLifetime.Token);

    /// <summary>
    /// No-op when no session is open.
    /// </summary>
    [RelayCommand]
    private Task OpenSystemDesignAsync() => ActiveSessionId is { } sessionId
        ? windowCoordinator.OpenSystemDesignAsync(sessionId)
        : Task.CompletedTask;

    /// <summary>
    /// Sign-out reset: clears the chat, closes the design window, logs analytics out, cancels
    /// detection and drops funnel state. The design store's account reset is started without
    /// awaiting.
    /// </summary>
    private void ResetProductModules()
    {
        Chat.Reset();
        windowCoordinator.CloseSystemDesignForSignOut();
        analytics?.Logout();
        featureDetectionCancellation?.Cancel();
        authenticatedAccountId = null;
        IsSystemDesignAvailable = false;
        CanRetrySystemDesign = false;
        sessionCreationTracked = false;
        sessionCreationOperation = null;
        ResetServicesAsync();
    }

    /// <summary>
    /// IO, cancellation, Win32 and access errors from clearing the store's account are swallowed;
    /// other exceptions are not caught.
    /// </summary>
    private async Task ResetServicesAsync()
    {
        try
        { if (systemDesign is not null) await systemDesign.SetAccountAsync(null); }
        catch (Exception exception) when (exception is IOException
            or OperationCanceledException or System.ComponentModel.Win32Exception
            or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Only the first call cancels; later calls find the lifetime already cancelled.
    /// </summary>
    private void StopProductModules()
    {
        if (productModuleLifetime.IsCancellationRequested)
        {
            return;
        }

        productModuleLifetime.Cancel();
        featureDetectionCancellation?.Cancel();
    }

    /// <summary>
    /// Sessions and CreateSession both belong to the session-creation funnel. Entering it starts
    /// tracking once, and leaving for any other page cancels it. E.g. Sessions, then CreateSession
    /// records one start; going to Profile next records a cancellation.
    /// </summary>
    private void TrackPageNavigation(string pageName)
    {
        RestoreDefaultsForPage(pageName);
        var isSessionCreation = pageName is "Sessions" or "CreateSession";
        if (!isSessionCreation && sessionCreationTracked)
        {
            CancelSessionCreationTelemetry();
        }
        if (isSessionCreation && !sessionCreationTracked)
        {
            sessionCreationTracked = true;
            sessionCreationAuthenticationOwner = SessionContext.AuthenticationRevision;
            if (analytics?.ActivationV2Enabled == true)
            {
                // With activation v2 a new operation id ties the opened, submitted, validation and
                // cancelled events together.
                sessionCreationOperation = new RequestOperationContext(
                    Guid.NewGuid(), InputOrigin.User);
                analytics.Track(AnalyticsEventFactory.SessionCreationOpened(sessionCreationOperation));
            }
            else
            {
                analytics?.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.SessionCreationStarted));
            }
        }
        if (pageName == "Settings")
        {
            analytics?.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.SettingsPageOpened));
        }
        if (pageName == "Profile")
        {
            analytics?.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.BillingPageOpened));
        }
    }

    /// <summary>
    /// Opening a chat ends the funnel as cancelled if it is still tracked; a successful create has
    /// already cleared it.
    /// </summary>
    private void HandleChatOpened(object? sender, EventArgs args)
    {
        CancelSessionCreationTelemetry();
    }

    /// <summary>
    /// Returns the funnel operation only with v2 analytics, while tracking, and for the sign-in
    /// that opened the funnel; otherwise null, and callers fall back to plain request paths.
    /// </summary>
    private RequestOperationContext? CaptureSessionCreationOperation()
    {
        return analytics?.ActivationV2Enabled == true
               && sessionCreationTracked
               && IsCurrentAuthentication(sessionCreationAuthenticationOwner)
            ? sessionCreationOperation
            : null;
    }

    /// <summary>
    /// back marks a return from the create page to the list. With v2 analytics, a funnel from
    /// another sign-in is cleared without an event.
    /// </summary>
    private void CancelSessionCreationTelemetry(bool back = false)
    {
        if (!sessionCreationTracked)
        {
            return;
        }

        if (analytics?.ActivationV2Enabled == true)
        {
            if (CaptureSessionCreationOperation() is { } operation)
            {
                analytics.Track(AnalyticsEventFactory.SessionCreationCancelled(operation, back));
            }
        }
        else
        {
            analytics?.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.SessionCreationCancelled));
        }
        sessionCreationTracked = false;
        sessionCreationOperation = null;
    }

    /// <summary>
    /// Clears the funnel unless a non-null operation no longer matches the current one, so a create
    /// that finishes after a new funnel has started does not end that funnel.
    /// </summary>
    private void CompleteSessionCreationTelemetry(RequestOperationContext? operation)
    {
        if (operation is not null && !ReferenceEquals(sessionCreationOperation, operation))
        {
            return;
        }

        sessionCreationTracked = false;
        sessionCreationOperation = null;
    }

    /// <summary>
    /// Local checks before any request: a title over 255 characters, or a non-blank vacancy that is
    /// not an absolute http or https URI. E.g. a vacancy of jobs/42 fails TryCreate and adds
    /// vacancy_url. Any failure records one analytics event and sets one shared message.
    /// </summary>
    private bool ValidateSessionFields()
    {
        var fields = new List<string>();
        if (SessionTitle.Length > 255)
        {
            fields.Add("title");
        }
        if (!string.IsNullOrWhiteSpace(Vacancy)
            && (!Uri.TryCreate(Vacancy, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("https" or "http")))
        {
            fields.Add("vacancy_url");
        }

        if (fields.Count == 0)
        {
            return true;
        }

        analytics?.Track(AnalyticsEventFactory.ValidationFailed(fields, CaptureSessionCreationOperation()));
        ErrorMessage = UiText.Get("Проверьте название сессии и ссылку на вакансию.");
        return false;
    }

    /// <summary>
    /// Runs only for funnel-tracked creates with a 422 carrying field errors. Keys are cut at the
    /// first dot and mapped to analytics names, e.g. resume_text.0 and resume both give resume;
    /// unknown keys are dropped and duplicates removed.
    /// </summary>
    private void TrackSessionServerValidation(
        ApiException exception,
        RequestOperationContext? operation)
    {
        if (operation is null
            || exception.StatusCode != 422
            || exception.Error?.Errors is not { Count: > 0 } errors)
        {
            return;
        }

        var fields = errors.Keys
            .Select(field => field.Split('.', 2)[0] switch
            {
                "resume_text" or "resume" => "resume",
                "skill_pack_id" or "skill_pack" => "skill_pack",
                "title" => "title",
                "vacancy_url" => "vacancy_url",
                "technologies" => "technologies",
                "additional_info" => "additional_info",
                "answer_language" => "answer_language",
                _ => null
            })
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (fields.Length > 0)
        {
            analytics?.Track(AnalyticsEventFactory.ValidationFailed(fields, operation));
        }
    }

    private void TrackProductError(Exception exception, string operation, bool auth = false)
        => errors.TrackProductError(exception, operation, auth);
}
