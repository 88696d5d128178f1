/*
 * Connects the chat view model to the shared session context, tears its state down on Reset and
 * Dispose, and handles cross-cutting work: error formatting, background media archiving, model
 * catalogs, per-chat design-mode preferences, and performance and voice telemetry. The constructor
 * subscribes to session, attachment and send-command events, and Dispose removes those
 * subscriptions. Performance attempts live in two collections: a list of attempts and a map from
 * rendered messages to the attempt they report to. Each collection is pruned when a new attempt
 * begins, when an attempt finalizes, or when presentation ends. Background saves and preference
 * reads check the authentication revision, chat owner or account again after awaiting, so stale
 * results are dropped.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using RallaLio.Application.Analytics;
using RallaLio.Application.Audio;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Application.LocalFiles;
using RallaLio.Application.Settings;
using RallaLio.Desktop.Shared.Markdown;
using RallaLio.Desktop.Shared.Navigation;
using RallaLio.Platform.Abstractions;
using RallaLio.Desktop.Shared.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed partial class ChatViewModel : LocalizedObservableObject, IDisposable
{
    /// <summary>
    /// Reset clears this ordinal-keyed map, so no recorded attempt survives a Reset.
    /// </summary>
    private readonly Dictionary<string, (Guid OperationId, string Fingerprint)> failedAiAttempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Reset replaces this with a new instance instead of clearing it, so any limiter state starts
    /// over.
    /// </summary>
    private AutomaticTranscriptionRateLimiter automaticTranscriptionRateLimiter = new();
    private string automaticListeningStatusText = string.Empty;
    public ObservableCollection<ChatMessage> Messages { get; } = new();
    public ObservableCollection<AttachmentPreview> PendingAttachments { get; } = new();
    public ObservableCollection<ChatListItem> Chats { get; } = new();
    /// <summary>
    /// Seeded with "auto"; RefreshModelOptions builds ModelOptions from this list, not from the
    /// server models.
    /// </summary>
    public ObservableCollection<string> Models { get; } = new() { "auto" };
    /// <summary>
    /// Initial and maximum count of two, so at most two holders of a screenshot upload slot can run
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim screenshotUploadSlots = new(2, 2);
    private readonly Dictionary<AttachmentPreview, ScreenshotUpload> screenshotUploads = new();
    private readonly Dictionary<string, bool> designModePreferences = new(StringComparer.Ordinal);
    /// <summary>
    /// Both design gates allow a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim designNavigationGate = new(1, 1);
    private readonly SemaphoreSlim designHistoryGate = new(1, 1);
    private readonly Dictionary<ChatDraftKey, ChatDraft> chatDrafts = new();
    private readonly HashSet<string> provisionalChatIds = new(StringComparer.Ordinal);
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedModelDisplayName))]
    [NotifyPropertyChangedFor(nameof(SelectedModelProvider))]
    [NotifyPropertyChangedFor(nameof(SelectedModelChecks))]
    private string selectedModel = "auto";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    private string messageText = string.Empty;
    [ObservableProperty] private string activeSessionTitle = UiText.Get("Активная сессия");
    [ObservableProperty] private string chatStatus = UiText.Get("Выберите сессию в списке");
    [ObservableProperty] private string attachmentStatus = string.Empty;
    [ObservableProperty] private bool isChatSidebarExpanded = true;
    /// <summary>
    /// Cancelled and then disposed only in Dispose; background archive saves observe its token.
    /// </summary>
    private readonly CancellationTokenSource productModuleLifetime = new();
    /// <summary>
    /// Starts as an empty provider catalog; RefreshModelOptions replaces it.
    /// </summary>
    private IReadOnlyDictionary<string, string> modelProviders =
        AiModelNames.CreateProviderCatalog([]);

    public ChatViewModel(DesktopSessionContext sessionContext, IRecordingInputPreferences settings,
        IBackendApiClient backendApiClient, IScreenCaptureService screenCaptureService,
        IAudioCaptureService audioCaptureService, IWindowCoordinator windowCoordinator,
        IAnalyticsService? analytics = null, SystemDesignViewModel? design = null,
        ILogger? logger = null, ILocalFileStorage? localFileStorage = null,
        IChatViewPreferences? chatViewPreferences = null,
        IPerformanceTelemetryPolicy? performanceTelemetry = null,
        IAutomaticAudioCaptureService? automaticAudioCaptureService = null,
        IPlatformCapabilities? platformCapabilities = null)
    {
        // Falls back to the Windows capability set when no platform capabilities are supplied.
        Capabilities = platformCapabilities ?? PlatformCapabilities.Windows;
        // The token is captured once because reading Token from a CancellationTokenSource after it
        // is disposed throws, and background work may still read it after Dispose.
        productModuleToken = productModuleLifetime.Token;
        this.sessionContext = sessionContext;
        this.settings = settings;
        this.backendApiClient = backendApiClient;
        this.screenCaptureService = screenCaptureService;
        this.audioCaptureService = audioCaptureService;
        this.automaticAudioCaptureService = automaticAudioCaptureService;
        this.windowCoordinator = windowCoordinator;
        this.analytics = analytics;
        this.performanceTelemetry = performanceTelemetry;
        this.localFileStorage = localFileStorage;
        this.chatViewPreferences = chatViewPreferences;
        // NullLogger lets every logging call run without a null check.
        this.logger = logger ?? NullLogger.Instance;
        errors = new ClientErrorPresenter(analytics);
        InitializeChatDesign(design);
        // Dispose removes these three subscriptions.
        PendingAttachments.CollectionChanged += HandlePendingAttachmentsChanged;
        SendMessageCommand.CanExecuteChanged += HandleSendMessageAvailabilityChanged;
        sessionContext.PropertyChanged += HandleSessionStatusChanged;
    }

    public event EventHandler? SessionSnapshotChanged;
    public event EventHandler? ChatOpened;
    public IPlatformCapabilities Capabilities { get; }
    public ObservableCollection<AiModelOption> ModelOptions { get; } =
        new() { new("auto", AiModelNames.Resolve("auto")) };
    public IReadOnlyDictionary<string, string> ModelDisplayNames { get; private set; } =
        AiModelNames.CreateCatalog([]);
    private readonly Dictionary<ChatMessage, PerformanceAttempt> messagePerformance = new();
    private readonly List<PerformanceAttempt> performanceAttempts = new();

    /// <summary>
    /// Busy state and the error message are held by the session context; HandleSessionStatusChanged
    /// re-raises their change notifications here.
    /// </summary>
    public bool IsBusy => sessionContext.IsBusy;

    public string? ErrorMessage
    {
        get => sessionContext.ErrorMessage;
        set => sessionContext.ErrorMessage = value;
    }

    /// <summary>
    /// Matches the exact subscription message text, so this flag has to be re-announced whenever
    /// ErrorMessage changes.
    /// </summary>
    public bool IsSubscriptionRequired => ErrorMessage == ClientErrorPresenter.SubscriptionRequiredMessage;

    private IDisposable BeginBusyOperation() => sessionContext.BeginBusyOperation();

    /// <summary>
    /// Once disposed, this returns false for every revision, so late callbacks make no UI changes.
    /// </summary>
    private bool IsCurrentAuthentication(long revision) =>
        !disposed && sessionContext.IsCurrentAuthentication(revision);

    /// <summary>
    /// Trims and lower-cases the input and keeps only "ru" or "en": " EN " becomes "en", while
    /// "de", blanks and null become null.
    /// </summary>
    private static string? NormalizeLanguage(string? language) =>
        language?.Trim().ToLowerInvariant() is "ru" or "en"
            ? language.Trim().ToLowerInvariant()
            : null;

    /// <summary>
    /// Re-raises each session-context change under the same property name so bindings to IsBusy and
    /// ErrorMessage refresh. A busy change also re-evaluates CanExecute on the send, voice and
    /// capture commands.
    /// </summary>
    private void HandleSessionStatusChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(e.PropertyName);
        if (e.PropertyName == nameof(ErrorMessage)) OnPropertyChanged(nameof(IsSubscriptionRequired));
        if (e.PropertyName != nameof(IsBusy)) return;
        SendMessageCommand.NotifyCanExecuteChanged();
        ToggleVoiceRecordingCommand.NotifyCanExecuteChanged();
        CaptureScreenCommand.NotifyCanExecuteChanged();
        CaptureRegionCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanChangeVoiceRecordingMode));
    }

    /// <summary>
    /// Quick replies follow the send command, so their availability is re-evaluated whenever send
    /// availability changes.
    /// </summary>
    private void HandleSendMessageAvailabilityChanged(object? sender, EventArgs e) =>
        SendQuickReplyCommand.NotifyCanExecuteChanged();

    private void SynchronizeActiveSessionSnapshot() => SessionSnapshotChanged?.Invoke(this, EventArgs.Empty);

    private void RefreshSessionFilter() => SessionSnapshotChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// ChatOpened fires even with no active chat, but analytics and the fire-and-forget design
    /// initialisation run only when a chat is active.
    /// </summary>
    private void TrackChatOpened()
    {
        ChatOpened?.Invoke(this, EventArgs.Empty);
        if (ActiveChatId is null) return;
        analytics?.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.ChatOpened, ActiveSessionId, ActiveChatId));
        _ = InitializeCurrentChatDesignAsync();
    }

    internal void NotifyOpened() => TrackChatOpened();
    internal void SetAnswerLanguage(string? value) => activeAnswerLanguage = NormalizeLanguage(value);

    /// <summary>
    /// Ends performance presentation first, so pending attempts finalize without UI. It then
    /// cancels generation, uploads and design work before clearing collections, drafts and
    /// selections.
    /// </summary>
    public void Reset()
    {
        EndPerformancePresentation();
        failedAiAttempts.Clear();
        StopGeneration();
        CancelAllScreenshotUploads();
        designNavigationCancellation?.Cancel();
        designSubmissionCancellation?.Cancel();
        ChatDesign?.SetVisible(false);
        designModePreferences.Clear();
        designPreferencesAccountId = null;
        SetRestoredDesignMode(false);
        // Incrementing the revision counters marks state captured before Reset as out of date for
        // any code that compares against them.
        generationRevision++;
        chatStateRevision++;
        activeGenerationOwner = null;
        IsGenerating = false;
        IsLoadingHistory = false;
        CancelVoiceInput();
        automaticTranscriptionRateLimiter = new();
        provisionalChatIds.Clear();
        Chats.Clear();
        Messages.Clear();
        ActiveChatId = null;
        DiscardAllChatDrafts();
        ActiveSessionId = null;
        activeAnswerLanguage = null;
        // Restores the default model selection, which also raises the derived display-name,
        // provider and checks notifications.
        SelectedModel = "auto";
        AttachmentStatus = string.Empty;
        LocalArchiveWarning = null;
        IsSystemDesignAvailable = false;
        NotifyChatDesignState();
    }

    /// <summary>
    /// Idempotent through the disposed flag. The flag is set before Reset so that
    /// IsCurrentAuthentication and OnLanguageChanged already treat the instance as gone. The
    /// lifetime source is cancelled before it is disposed, so pending archive saves see the
    /// cancellation.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Reset();
        productModuleLifetime.Cancel();
        sessionContext.PropertyChanged -= HandleSessionStatusChanged;
        PendingAttachments.CollectionChanged -= HandlePendingAttachmentsChanged;
        SendMessageCommand.CanExecuteChanged -= HandleSendMessageAvailabilityChanged;
        if (ChatDesign != null) ChatDesign.GraphChanged -= HandleChatDesignChanged;
        productModuleLifetime.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Thin wrappers that hand formatting to the shared ClientErrorPresenter, supplying default
    /// fallback text and operation names.
    /// </summary>
    private string FormatApiError(ApiException exception,
        string fallback = "Не удалось выполнить действие. Попробуйте ещё раз.",
        string operation = "request") =>
        errors.FormatApiError(exception, fallback, operation);

    private string FormatConnectionError(HttpRequestException exception, string fallback,
        string operation = "request", bool auth = false) =>
        errors.FormatConnectionError(exception, fallback, operation, auth);

    private string FormatHistoryLoadError(Exception exception) =>
        errors.FormatHistoryLoadError(exception);

    private string FormatTranscriptionError(ApiException exception) =>
        errors.FormatTranscriptionError(exception);

    /// <summary>
    /// Source-generated log method; the event ids in this file are 3001, 3007 and 3008.
    /// </summary>
    [LoggerMessage(
        EventId = 3001,
        Level = LogLevel.Warning,
        Message = "Operation {Operation} failed. SessionId={SessionId}; ChatId={ChatId}")]
    private static partial void LogOperationFailure(
        ILogger logger,
        Exception exception,
        string operation,
        string? sessionId,
        string? chatId);

    [RelayCommand]
    private void DismissLocalArchiveWarning() => LocalArchiveWarning = null;

    /// <summary>
    /// Skips when no storage is configured, when the payload is empty or after disposal; otherwise
    /// the save runs in the background and the caller does not wait for it.
    /// </summary>
    private void ArchiveMedia(ArchivedMediaKind kind, ReadOnlyMemory<byte> bytes, long authenticationRevision)
    {
        if (localFileStorage is null || bytes.IsEmpty || disposed) return;
        _ = ObserveMediaArchiveAsync(kind, bytes, authenticationRevision);
    }

    /// <summary>
    /// Runs the save on the thread pool under the module token. A cancellation is swallowed only
    /// when that token was cancelled. Any other failure is logged with its kind, size and exception
    /// type name only. The warning is posted to the UI thread and shown only if the captured
    /// authentication revision is still current.
    /// </summary>
    private async Task ObserveMediaArchiveAsync(ArchivedMediaKind kind, ReadOnlyMemory<byte> bytes, long authenticationRevision)
    {
        try { await Task.Run(() => localFileStorage!.SaveMediaAsync(kind, bytes, productModuleToken), productModuleToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (productModuleToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            LogMediaArchiveFailure(logger, kind, bytes.Length, exception.GetType().Name);
            Dispatcher.UIThread.Post(() =>
            {
                if (IsCurrentAuthentication(authenticationRevision))
                    LocalArchiveWarning = UiText.Get("Не удалось сохранить файл в локальный архив. ")
                        + UiText.Get("Отправка продолжится. Проверьте свободное место и папку в настройках «Файлы приложения».");
            });
        }
    }

    [LoggerMessage(
        EventId = 3007,
        Level = LogLevel.Warning,
        Message = "Local media archive failed. Kind={Kind}; Bytes={Bytes}; ErrorType={ErrorType}")]
    private static partial void LogMediaArchiveFailure(ILogger logger, ArchivedMediaKind kind, int bytes, string errorType);

    /// <summary>
    /// Re-translates text already on screen instead of rebuilding it from scratch.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        if (disposed) return;
        ChatStatus = UiText.Relocalize(ChatStatus);
        AttachmentStatus = UiText.Relocalize(AttachmentStatus);
        // The automatic listening status is split on " · " and each part is re-translated on its
        // own: "A · B" becomes Relocalize("A") · Relocalize("B").
        automaticListeningStatusText = string.Join(" · ", automaticListeningStatusText
            .Split(" · ", StringSplitOptions.None)
            .Select(UiText.Relocalize));
        if (LocalArchiveWarning != null)
            LocalArchiveWarning = UiText.Get("Не удалось сохранить файл в локальный архив. ")
                + UiText.Get("Отправка продолжится. Проверьте свободное место и папку в настройках «Файлы приложения».");
        // Builds a new ordinal dictionary with only the "auto" entry overwritten, rather than
        // mutating the published one.
        ModelDisplayNames = new Dictionary<string, string>(ModelDisplayNames, StringComparer.Ordinal)
        {
            ["auto"] = AiModelNames.Resolve("auto")
        };
        // The listed auto option carries its name too, so it is replaced with the new one.
        if (ModelOptions.FirstOrDefault(option => option.Id == "auto") is { } autoOption)
            ModelOptions[ModelOptions.IndexOf(autoOption)] = autoOption with { DisplayName = AiModelNames.Resolve("auto") };
        // The placeholder title is refreshed only when no session is active, because an active
        // session's title is not a localized label.
        if (ActiveSessionId is null) ActiveSessionTitle = UiText.Get("Активная сессия");
    }

    public string SelectedModelDisplayName => GetModelDisplayName(SelectedModel);
    /// <summary>
    /// Uses the server-provided provider when the selected id is in the catalog, and otherwise
    /// falls back to AiModelNames.ResolveProvider.
    /// </summary>
    public string SelectedModelProvider =>
        SelectedModel is not null && modelProviders.TryGetValue(SelectedModel, out var provider)
            ? provider : AiModelNames.ResolveProvider(SelectedModel);
    public AiModelSelection SelectedModelChecks => new(SelectedModel);

    /// <summary>
    /// Null and "auto" both resolve to the localized auto name. Other ids use the server catalog
    /// first, then AiModelNames.Resolve.
    /// </summary>
    private string GetModelDisplayName(string? modelId) =>
        modelId is not null and not "auto"
            ? ModelDisplayNames.TryGetValue(modelId, out var display) ? display : AiModelNames.Resolve(modelId)
            : AiModelNames.Resolve("auto");

    /// <summary>
    /// Materializes the server models once so that both catalogs come from the same snapshot.
    /// ModelOptions is then rebuilt only from ids in Models, so server models missing from that
    /// list get names but no option.
    /// </summary>
    internal void RefreshModelOptions(IEnumerable<AiModelDto> serverModels, bool authoritative = false)
    {
        hasAuthoritativeModelCatalog = authoritative;
        var models = serverModels.ToArray();
        ModelDisplayNames = AiModelNames.CreateCatalog(models);
        modelProviders = AiModelNames.CreateProviderCatalog(models);
        OnPropertyChanged(nameof(ModelDisplayNames));
        OnPropertyChanged(nameof(SelectedModelDisplayName));
        OnPropertyChanged(nameof(SelectedModelProvider));
        ModelOptions.Clear();
        foreach (var modelId in Models) ModelOptions.Add(new AiModelOption(modelId, GetModelDisplayName(modelId)));
        OnPropertyChanged(nameof(ModelOptions));
    }

    /// <summary>
    /// Returns null unless both the ActivationV2 analytics flag and performance telemetry are
    /// enabled. Before creating a new attempt, it drops finalized attempts and detaches messages
    /// still mapped to them. The new attempt starts with the current window visibility.
    /// </summary>
    private PerformanceAttempt? BeginPerformanceAttempt(PerformanceAttemptKind kind, string inputKind,
        long? recordingMs = null, long? stoppedAt = null)
    {
        if (analytics?.ActivationV2Enabled != true || performanceTelemetry?.IsEnabled != true) return null;
        performanceAttempts.RemoveAll(attempt => attempt.IsFinalized);
        foreach (var message in messagePerformance.Where(row => row.Value.IsFinalized)
            .Select(row => row.Key).ToArray())
        {
            message.ObservesPerformance = false;
            messagePerformance.Remove(message);
        }
        var attempt = new PerformanceAttempt(kind, performanceTelemetry.Epoch, inputKind,
            recordingMilliseconds: recordingMs, recordingStoppedTimestamp: stoppedAt);
        attempt.MarkVisible(performanceWindowVisible);
        performanceAttempts.Add(attempt);
        return attempt;
    }

    /// <summary>
    /// Attaches a handler that reports the finished measurement under the attempt's consent epoch.
    /// The finally block posts message cleanup to the UI thread, so the map is cleared even if
    /// tracking throws. Returns a copy of the operation that carries the attempt.
    /// </summary>
    private RequestOperationContext ObservePerformanceOperation(RequestOperationContext operation,
        PerformanceAttempt? attempt, string? sessionId, string? chatId)
    {
        if (attempt is null) return operation;
        attempt.Finalized += (_, measurement) =>
        {
            try
            {
                analytics?.TrackPerformance(measurement.ToEvent(operation, sessionId, chatId), attempt.ConsentEpoch);
            }
            finally
            {
                Dispatcher.UIThread.Post(() =>
                {
                    foreach (var message in messagePerformance.Where(row => row.Value == attempt)
                        .Select(row => row.Key).ToArray())
                    {
                        message.ObservesPerformance = false;
                        messagePerformance.Remove(message);
                    }
                });
            }
        };
        return operation with { PerformanceAttempt = attempt };
    }

    /// <summary>
    /// Hiding the performance window finalizes every open attempt at once.
    /// </summary>
    internal void SetPerformanceWindowVisible(bool visible)
    {
        performanceWindowVisible = visible;
        if (!visible) EndPerformancePresentation();
    }

    /// <summary>
    /// Finalizes each attempt without UI marks and clears both collections, so no message keeps
    /// observing performance.
    /// </summary>
    private void EndPerformancePresentation()
    {
        foreach (var attempt in performanceAttempts) attempt.FinalizeWithoutUi();
        performanceAttempts.Clear();
        foreach (var message in messagePerformance.Keys) message.ObservesPerformance = false;
        messagePerformance.Clear();
    }

    /// <summary>
    /// Null or already finalized attempts are ignored, so a message is never bound to a finished
    /// measurement.
    /// </summary>
    private void ObservePerformanceMessage(ChatMessage message, PerformanceAttempt? attempt)
    {
        if (attempt is null || attempt.IsFinalized) return;
        messagePerformance[message] = attempt;
        message.ObservesPerformance = true;
    }

    /// <summary>
    /// Counts a paint only when the window is visible, the instance is alive, the message is still
    /// listed, has visible text and is mapped to an attempt. A final-text paint also marks the UI
    /// finished, and the mapping is dropped once the attempt finalizes.
    /// </summary>
    internal void ConfirmPerformanceTextPaint(ChatMessage message, bool finalText)
    {
        if (!performanceWindowVisible || disposed || !Messages.Contains(message)
            || string.IsNullOrWhiteSpace(message.Text)
            || !messagePerformance.TryGetValue(message, out var attempt)) return;
        attempt.MarkFirstTextRendered();
        if (finalText) attempt.MarkUiFinished();
        if (attempt.IsFinalized)
        {
            message.ObservesPerformance = false;
            messagePerformance.Remove(message);
        }
    }

    /// <summary>
    /// Repeating the same account is a no-op. A different account, including null, clears the
    /// cached design-mode preferences and resets the current chat design.
    /// </summary>
    internal void SetAccount(string? accountId)
    {
        if (string.Equals(designPreferencesAccountId, accountId, StringComparison.Ordinal)) return;
        designPreferencesAccountId = accountId;
        designModePreferences.Clear();
        ResetCurrentChatDesign();
    }

    /// <summary>
    /// A cached chat skips the read. After the await, the result is discarded if the chat owner,
    /// token or account changed. A value cached while the read was pending is not overwritten, and
    /// a stored null becomes false.
    /// </summary>
    private async Task RestoreDesignModePreferenceAsync(ChatStateOwner owner, CancellationToken token)
    {
        var accountId = designPreferencesAccountId;
        if (chatViewPreferences is null || accountId is null
            || designModePreferences.ContainsKey(owner.ChatId)) return;
        try
        {
            var isOpen = await chatViewPreferences
                .ReadSystemDesignModeAsync(accountId, owner.ChatId, token);
            if (!IsCurrentChatOwner(owner) || token.IsCancellationRequested
                || !string.Equals(accountId, designPreferencesAccountId, StringComparison.Ordinal)) return;
            if (!designModePreferences.ContainsKey(owner.ChatId))
                designModePreferences[owner.ChatId] = isOpen ?? false;
            SetRestoredDesignMode(designModePreferences.GetValueOrDefault(owner.ChatId));
        }
        catch (Exception exception) when (IsChatPreferenceFailure(exception))
        {
            LogChatPreferenceFailure(logger, "read", exception.GetType().Name);
        }
    }

    /// <summary>
    /// No cancellation token is passed, yet a cancellation is still caught and logged alongside the
    /// preference failures.
    /// </summary>
    private async Task SaveDesignModePreferenceAsync(string accountId, string chatId, bool isOpen)
    {
        try
        {
            await chatViewPreferences!.WriteSystemDesignModeAsync(accountId, chatId, isOpen)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsChatPreferenceFailure(exception) || exception is OperationCanceledException)
        {
            LogChatPreferenceFailure(logger, "write", exception.GetType().Name);
        }
    }

    /// <summary>
    /// The exception types treated as recoverable storage or format failures for chat view
    /// preferences.
    /// </summary>
    private static bool IsChatPreferenceFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or JsonException or InvalidOperationException or ArgumentException;

    [LoggerMessage(
        EventId = 3008,
        Level = LogLevel.Warning,
        Message = "Chat view preference operation failed. Operation={Operation}; ErrorType={ErrorType}")]
    private static partial void LogChatPreferenceFailure(ILogger logger, string operation, string errorType);

    /// <summary>
    /// Returns null unless ActivationV2 analytics is enabled. Otherwise it creates a user-origin
    /// operation with a new id, makes the attempt the active one and reports the start at once.
    /// </summary>
    private VoiceTelemetryAttempt? BeginVoiceTelemetry(long revision, string sessionId, string chatId,
        long authenticationOwner, AudioCaptureSource source)
    {
        if (analytics?.ActivationV2Enabled != true) return null;
        var attempt = new VoiceTelemetryAttempt(new(Guid.NewGuid(), InputOrigin.User), revision, sessionId, chatId,
            authenticationOwner, source);
        activeVoiceTelemetry = attempt;
        analytics.Track(AnalyticsEventFactory.VoiceStarted(attempt.Operation, sessionId, chatId));
        return attempt;
    }

    /// <summary>
    /// Returns false for null or already terminal attempts, so only the first call has any effect.
    /// Clears the active slot only if this attempt still holds it, then reports whether the voice
    /// input identified by the stored revision, session, chat and owner is still current.
    /// </summary>
    private bool FinishVoiceTelemetry(VoiceTelemetryAttempt? attempt)
    {
        if (attempt is null || attempt.Terminal) return false;
        attempt.Terminal = true;
        if (ReferenceEquals(activeVoiceTelemetry, attempt)) activeVoiceTelemetry = null;
        return IsCurrentVoiceInput(attempt.Revision, attempt.SessionId, attempt.ChatId,
            attempt.AuthenticationOwner);
    }

    /// <summary>
    /// Completion is tracked only when FinishVoiceTelemetry returns true, so it is sent at most
    /// once per attempt and never for voice input that is no longer current.
    /// </summary>
    private void CompleteVoiceTelemetry(VoiceTelemetryAttempt? attempt)
    {
        if (FinishVoiceTelemetry(attempt))
            analytics?.Track(AnalyticsEventFactory.VoiceCompleted(attempt!.Operation, attempt.SessionId, attempt.ChatId));
    }
}
