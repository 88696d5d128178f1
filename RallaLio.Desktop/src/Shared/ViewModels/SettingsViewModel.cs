/*
 * Backs the Settings page. Every editable value is read from one immutable LocalUiSettings record,
 * and each setter builds a changed copy and hands it to Update, which swaps the record, raises the
 * change notification and writes it through the store. Shortcut setters first go through
 * SetShortcut for the blank and conflict checks, and the capture-protection setter first asks the
 * window privacy service. Activate starts device loading and local-file counting under one
 * cancellation source; LoadDevicesAsync fills the device lists and starts the level meters;
 * Deactivate cancels that source and stops the meters. The local-file commands share a working
 * flag that disables them while one runs.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application.Analytics;
using RallaLio.Application.LocalFiles;
using RallaLio.Application.Settings;
using RallaLio.Desktop.Shared.Input;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.Settings;
using RallaLio.Infrastructure.LocalFiles;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// The Settings page. Every value lives in the current LocalUiSettings record and each accepted
/// change is saved to ui-settings.json at once. Device lists and level meters run only between
/// Activate and Deactivate, i.e. while the page is open.
/// </summary>
public sealed partial class SettingsViewModel : LocalizedObservableObject, IRecordingInputPreferences, IDisposable
{
    private readonly LocalUiSettingsStore store;
    private readonly IAudioInputDeviceService audioInputDevices;
    private readonly IWindowPrivacyService windowPrivacy;
    private readonly ILogger logger;
    private readonly ILocalFileStorage? localFiles;
    private readonly ILocalFileInteraction? fileInteraction;
    private readonly IAudioOutputDeviceService? audioOutputDevices;
    /// <summary>
    /// The current settings record; it is replaced whole on each accepted change and is not changed
    /// in place.
    /// </summary>
    private LocalUiSettings settings;
    /// <summary>
    /// Non-null only between Activate and Deactivate. Its token bounds device loading, usage
    /// counting and level monitoring, and the monitor starters use its presence to tell whether the
    /// page is open.
    /// </summary>
    private CancellationTokenSource? activation;
    /// <summary>
    /// The microphone meter whose events still apply; the event handlers compare against it, so
    /// events from a replaced or stopped session are ignored.
    /// </summary>
    private IAudioInputLevelMonitorSession? microphoneMonitor;
    private IAudioInputLevelMonitorSession? systemAudioMonitor;
    /// <summary>
    /// Set while LoadDevicesAsync restores the selections, so the selection-changed handlers do not
    /// save that restore as a user choice.
    /// </summary>
    private bool loadingDevices;
    private bool isDisposed;

    /// <summary>
    /// Only the store, the input device service and the privacy service are required. Missing
    /// capabilities default to the Windows set, and a missing output device service leaves the
    /// system-audio list empty and its meter off.
    /// </summary>
    public SettingsViewModel(
        LocalUiSettingsStore store,
        IAudioInputDeviceService audioInputDevices,
        IWindowPrivacyService windowPrivacy,
        IAnalyticsService? analytics = null,
        ILogger<SettingsViewModel>? logger = null,
        ILocalFileStorage? localFiles = null,
        ILocalFileInteraction? fileInteraction = null,
        IAudioOutputDeviceService? audioOutputDevices = null,
        IPlatformCapabilities? capabilities = null)
    {
        this.store = store;
        this.audioInputDevices = audioInputDevices;
        this.windowPrivacy = windowPrivacy;
        this.logger = logger ?? NullLogger<SettingsViewModel>.Instance;
        this.localFiles = localFiles;
        this.fileInteraction = fileInteraction;
        this.audioOutputDevices = audioOutputDevices;
        Capabilities = capabilities ?? PlatformCapabilities.Windows;
        // Loaded once here; after this, changes come only through this view model's setters.
        settings = store.Load();
        AudioSources =
        [
            new AudioSourceListItem(AudioCaptureSource.Microphone, "Микрофон"),
            new AudioSourceListItem(AudioCaptureSource.SystemAudio, "Системный звук"),
            new AudioSourceListItem(AudioCaptureSource.MicrophoneAndSystemAudio, "Микрофон и системный звук")
        ];
        // The saved protection state is applied once at start; a refusal shows on the page.
        if (Capabilities.CaptureProtection && !windowPrivacy.SetCaptureProtectionEnabled(settings.HideApplicationFromScreenCapture))
        {
            PrivacyStatusMessage = UiText.Get("Не удалось изменить защиту от записи экрана.");
        }
    }

    public IPlatformCapabilities Capabilities { get; }

    // --- Values kept in the settings file ---

    public double SessionOpacity
    {
        get => settings.SessionOpacity;
        // Out-of-range values are clamped before saving, e.g. 1.5 is stored as 1 and 0.1 as 0.2.
        // If the clamped value equals the stored one, Update saves nothing.
        set => Update(settings with { SessionOpacity = Math.Clamp(value, 0.2, 1) });
    }

    public double MessageFontSize
    {
        get => settings.MessageFontSize;
        // Font size is kept between 10 and 24 the same way.
        set => Update(settings with { MessageFontSize = Math.Clamp(value, 10, 24) });
    }

    public string AnswerLanguage
    {
        get => settings.AnswerLanguage;
        // Normalized before comparison, so an input that normalizes to the stored code causes no
        // save.
        set => Update(settings with { AnswerLanguage = UiText.NormalizeLanguage(value) });
    }

    public string DefaultModel
    {
        get => settings.DefaultModel;
        // The picker sends null while its model list is refilled; the saved model stays.
        set => Update(settings with { DefaultModel = LocalUiSettingsStore.NormalizeDefaultModel(value ?? settings.DefaultModel) });
    }

    /// <summary>
    /// Each shortcut setter passes its candidate record to SetShortcut. The caller-name parameter
    /// receives this property's name, which is used both to skip this action in the conflict check
    /// and as the notified property.
    /// </summary>
    public string MoveLeftShortcut { get => settings.MoveLeftShortcut; set => SetShortcut(value, settings with { MoveLeftShortcut = value }); }
    public string MoveRightShortcut { get => settings.MoveRightShortcut; set => SetShortcut(value, settings with { MoveRightShortcut = value }); }
    public string MoveUpShortcut { get => settings.MoveUpShortcut; set => SetShortcut(value, settings with { MoveUpShortcut = value }); }
    public string MoveDownShortcut { get => settings.MoveDownShortcut; set => SetShortcut(value, settings with { MoveDownShortcut = value }); }
    public string ToggleWindowShortcut { get => settings.ToggleWindowShortcut; set => SetShortcut(value, settings with { ToggleWindowShortcut = value }); }
    public string CaptureRegionShortcut { get => settings.CaptureRegionShortcut; set => SetShortcut(value, settings with { CaptureRegionShortcut = value }); }
    public string CaptureScreenShortcut { get => settings.CaptureScreenShortcut; set => SetShortcut(value, settings with { CaptureScreenShortcut = value }); }
    public string ClearContextShortcut { get => settings.ClearContextShortcut; set => SetShortcut(value, settings with { ClearContextShortcut = value }); }
    public string ToggleChatsShortcut { get => settings.ToggleChatsShortcut; set => SetShortcut(value, settings with { ToggleChatsShortcut = value }); }
    public string ToggleVoiceRecordingShortcut { get => settings.ToggleVoiceRecordingShortcut; set => SetShortcut(value, settings with { ToggleVoiceRecordingShortcut = value }); }
    public string SendMessageShortcut { get => settings.SendMessageShortcut; set => SetShortcut(value, settings with { SendMessageShortcut = value }); }
    public string QuickSayShortcut { get => settings.QuickSayShortcut; set => SetShortcut(value, settings with { QuickSayShortcut = value }); }
    public string QuickScreenAnalysisShortcut { get => settings.QuickScreenAnalysisShortcut; set => SetShortcut(value, settings with { QuickScreenAnalysisShortcut = value }); }
    public string QuickSolveTaskShortcut { get => settings.QuickSolveTaskShortcut; set => SetShortcut(value, settings with { QuickSolveTaskShortcut = value }); }

    /// <summary>
    /// Every shortcut by its property name, used for conflict checks.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> ShortcutBindings =>
    [
        new(nameof(MoveLeftShortcut), settings.MoveLeftShortcut),
        new(nameof(MoveRightShortcut), settings.MoveRightShortcut),
        new(nameof(MoveUpShortcut), settings.MoveUpShortcut),
        new(nameof(MoveDownShortcut), settings.MoveDownShortcut),
        new(nameof(ToggleWindowShortcut), settings.ToggleWindowShortcut),
        new(nameof(CaptureRegionShortcut), settings.CaptureRegionShortcut),
        new(nameof(CaptureScreenShortcut), settings.CaptureScreenShortcut),
        new(nameof(ClearContextShortcut), settings.ClearContextShortcut),
        new(nameof(ToggleChatsShortcut), settings.ToggleChatsShortcut),
        new(nameof(ToggleVoiceRecordingShortcut), settings.ToggleVoiceRecordingShortcut),
        new(nameof(SendMessageShortcut), settings.SendMessageShortcut),
        new(nameof(QuickSayShortcut), settings.QuickSayShortcut),
        new(nameof(QuickScreenAnalysisShortcut), settings.QuickScreenAnalysisShortcut),
        new(nameof(QuickSolveTaskShortcut), settings.QuickSolveTaskShortcut)
    ];

    /// <summary>
    /// Holds the refusal text of the last rejected shortcut; it is cleared when a shortcut is
    /// accepted.
    /// </summary>
    [ObservableProperty]
    public partial string ShortcutMessage { get; set; } = string.Empty;

    public bool HideApplicationFromScreenCapture
    {
        get => settings.HideApplicationFromScreenCapture;
        set
        {
            // An unchanged value returns before the privacy service is called, so setting the
            // current state again neither calls the system nor clears an earlier failure message.
            if (value == settings.HideApplicationFromScreenCapture)
            {
                return;
            }

            // A state the system did not apply is neither kept nor saved.
            if (!windowPrivacy.SetCaptureProtectionEnabled(value))
            {
                PrivacyStatusMessage = UiText.Get("Не удалось изменить защиту от записи экрана.");
                return;
            }

            // A success clears any earlier failure text, including one set by the constructor or
            // by ReportCaptureProtectionRegistrationFailure.
            PrivacyStatusMessage = string.Empty;
            Update(settings with { HideApplicationFromScreenCapture = value });
        }
    }

    [ObservableProperty]
    public partial string PrivacyStatusMessage { get; set; } = string.Empty;

    public void ReportCaptureProtectionRegistrationFailure()
    {
        // Posted to the UI thread because the property feeds the view, so callers may report from
        // any thread.
        Dispatcher.UIThread.Post(() => PrivacyStatusMessage =
            UiText.Get("Не удалось скрыть окно выделения от записи экрана."));
    }

    // --- Interface language ---

    public InterfaceLanguageOption[] InterfaceLanguages { get; } =
    [
        new("ru", "Русский"),
        new("en", "English")
    ];

    public InterfaceLanguageOption? SelectedInterfaceLanguage
    {
        // A stored code missing from InterfaceLanguages gives null, so the picker shows no
        // selection.
        get => InterfaceLanguages.FirstOrDefault(option => option.Code == settings.InterfaceLanguage);
        set
        {
            // Null and the already stored code are ignored.
            if (value is null || value.Code == settings.InterfaceLanguage)
            {
                return;
            }

            // Saved first, then applied to UiText for the running app.
            Update(settings with { InterfaceLanguage = value.Code });
            UiText.Current.SetLanguage(value.Code);
        }
    }

    // --- Recording source and devices (IRecordingInputPreferences) ---

    public AudioSourceListItem[] AudioSources { get; }

    public AudioSourceListItem? SelectedAudioSource
    {
        // Matched by source, so a stored source that is not in AudioSources gives null.
        get => AudioSources.FirstOrDefault(item => item.Source == settings.RecordingSource);
        set
        {
            if (value is null)
            {
                return;
            }

            // AudioSourceDescription derives from the same field but Update notifies only
            // SelectedAudioSource, so the description is notified here.
            Update(settings with { RecordingSource = value.Source });
            OnPropertyChanged(nameof(AudioSourceDescription));
        }
    }

    public string AudioSourceDescription => settings.RecordingSource switch
    {
        AudioCaptureSource.Microphone => UiText.Get("Кнопка записи записывает только ваш голос с микрофона."),
        AudioCaptureSource.SystemAudio => UiText.Get("Кнопка записи записывает звук собеседника из динамиков."),
        _ => UiText.Get("Кнопка записи записывает и микрофон, и звук собеседника.")
    };

    /// <summary>
    /// Returns the saved source as is; no device check applies to it.
    /// </summary>
    public AudioCaptureSource PreferredRecordingSource => settings.RecordingSource;

    // A stored device that the platform no longer lists gives way to the default one (null), as
    // the page says; when the list cannot be read, the stored one is tried.
    public string? PreferredMicrophoneInputDeviceId =>
        Listed(settings.MicrophoneInputDeviceId, () => audioInputDevices.GetInputDevices().Select(device => device.Id));

    /// <summary>
    /// With no output device service the list is empty, so any stored output id resolves to null,
    /// i.e. the default device.
    /// </summary>
    public string? PreferredSystemAudioOutputDeviceId =>
        Listed(settings.SystemAudioOutputDeviceId, () => audioOutputDevices?.GetOutputDevices().Select(device => device.Id) ?? []);

    /// <summary>
    /// Null stays null, a listed id is returned, and an unlisted id becomes null. Only an
    /// AudioCaptureException while listing keeps the stored id; other exceptions reach the caller.
    /// The device list is read again on every property access.
    /// </summary>
    private static string? Listed(string? id, Func<IEnumerable<string>> listed)
    {
        try
        {
            return id is null || listed().Contains(id) ? id : null;
        }
        catch (AudioCaptureException)
        {
            return id;
        }
    }

    /// <summary>
    /// Refilled on each device load; the selection is restored after it is refilled.
    /// </summary>
    public ObservableCollection<MicrophoneListItem> Microphones { get; } = [];

    public ObservableCollection<SystemAudioListItem> SystemAudioDevices { get; } = [];

    [ObservableProperty]
    public partial MicrophoneListItem? SelectedMicrophone { get; set; }

    [ObservableProperty]
    public partial SystemAudioListItem? SelectedSystemAudioDevice { get; set; }

    /// <summary>
    /// Updated from meter events on the UI thread and reset to 0 whenever the meter stops or fails.
    /// </summary>
    [ObservableProperty]
    public partial double MicrophoneLevel { get; set; }

    [ObservableProperty]
    public partial double SystemAudioLevel { get; set; }

    [ObservableProperty]
    public partial bool IsLoadingMicrophones { get; set; }

    [ObservableProperty]
    public partial bool CanSelectMicrophone { get; set; }

    [ObservableProperty]
    public partial bool CanSelectSystemAudio { get; set; }

    [ObservableProperty]
    public partial string MicrophoneSettingsMessage { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SystemAudioSettingsMessage { get; set; } = string.Empty;

    /// <summary>
    /// Called when the Settings page opens: lists the devices and starts both level meters.
    /// </summary>
    public void Activate()
    {
        // A second Activate while the page is open, or any call after Dispose, does nothing, so
        // there is one loading pass and one pair of meters per opening.
        if (isDisposed || activation is not null)
        {
            return;
        }

        activation = new CancellationTokenSource();
        // Both tasks run without being awaited; each catches its own cancellation and expected
        // failures.
        _ = LoadDevicesAsync(activation.Token);
        _ = RefreshLocalFilesAsync(activation.Token);
    }

    /// <summary>
    /// Called when the Settings page closes: stops the meters and drops their levels.
    /// </summary>
    public void Deactivate()
    {
        // Cancelling first ends pending loads and the meters that share this token; clearing the
        // field also makes later monitor starts return without starting.
        activation?.Cancel();
        activation?.Dispose();
        activation = null;
        StopMicrophoneMonitor();
        StopSystemAudioMonitor();
        // A pending clear confirmation is dropped, so reopening the page starts from the first
        // step.
        IsConfirmingClearLocalFiles = false;
    }

    /// <summary>
    /// Reads both device lists off the UI thread, then fills the collections, restores the
    /// selections and status texts, and starts the meters, but only if this activation has not been
    /// cancelled in the meantime.
    /// </summary>
    private async Task LoadDevicesAsync(CancellationToken token)
    {
        IsLoadingMicrophones = true;
        MicrophoneSettingsMessage = UiText.Get("Ищем микрофоны…");
        try
        {
            // Task.Run keeps the platform enumeration off the UI thread; the token only keeps the
            // work from starting once cancelled and does not stop an enumeration already under
            // way.
            var inputs = await Task.Run(audioInputDevices.GetInputDevices, token);
            var outputs = audioOutputDevices is null
                ? []
                : await Task.Run(audioOutputDevices.GetOutputDevices, token);
            // Checked after both awaits, so a page closed during enumeration does not get its
            // lists rewritten or its meters started.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Guards the selection handlers while the two selections are set below; without it,
            // restoring them would save them as new choices and start meters early.
            loadingDevices = true;
            try
            {
                Microphones.Clear();
                foreach (var device in inputs)
                {
                    Microphones.Add(new MicrophoneListItem(device.Id, device.DisplayName, device.IsDefault));
                }

                SystemAudioDevices.Clear();
                foreach (var device in outputs)
                {
                    SystemAudioDevices.Add(new SystemAudioListItem(device.Id, device.DisplayName, device.IsDefault));
                }

                // Selection order: the saved id, then the device marked default, then the first
                // listed, and null for an empty list. Example: a saved id that is no longer
                // present and no default marked gives the first microphone.
                SelectedMicrophone = Microphones.FirstOrDefault(item => item.Id == settings.MicrophoneInputDeviceId)
                    ?? Microphones.FirstOrDefault(item => item.IsDefault) ?? Microphones.FirstOrDefault();
                SelectedSystemAudioDevice = SystemAudioDevices.FirstOrDefault(item => item.Id == settings.SystemAudioOutputDeviceId)
                    ?? SystemAudioDevices.FirstOrDefault(item => item.IsDefault) ?? SystemAudioDevices.FirstOrDefault();
            }
            finally
            {
                loadingDevices = false;
            }

            CanSelectMicrophone = Microphones.Count > 0;
            CanSelectSystemAudio = SystemAudioDevices.Count > 0;
            // The fallback notice appears only when an id was saved and the restored selection
            // differs from it; with no saved id, selecting the default shows no message.
            MicrophoneSettingsMessage = Microphones.Count == 0
                ? UiText.Get("Микрофоны не найдены. Подключите микрофон.")
                : settings.MicrophoneInputDeviceId is not null && SelectedMicrophone?.Id != settings.MicrophoneInputDeviceId
                    ? UiText.Get("Выбранный ранее микрофон недоступен. Используется микрофон по умолчанию.")
                    : string.Empty;
            // Without an output device service this shows the no-devices text even though no list
            // was read.
            SystemAudioSettingsMessage = audioOutputDevices is null || SystemAudioDevices.Count == 0
                ? UiText.Get("Устройства вывода звука не найдены.")
                : settings.SystemAudioOutputDeviceId is not null && SelectedSystemAudioDevice?.Id != settings.SystemAudioOutputDeviceId
                    ? PlatformUiText.SystemAudioFallback(OperatingSystem.IsMacOS())
                    : string.Empty;
            // Meters start only after loadingDevices is cleared and both selections are final,
            // each on the current activation token.
            StartMicrophoneMonitor();
            StartSystemAudioMonitor();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is AudioCaptureException or InvalidOperationException
            or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // A failure from either enumeration is reported through the microphone status and
            // disables the microphone picker; CanSelectSystemAudio keeps its previous value.
            LogSettingsFailure(logger, exception, "load-audio-devices");
            CanSelectMicrophone = false;
            MicrophoneSettingsMessage = UiText.Get("Не удалось получить список микрофонов.");
        }
        finally
        {
            // Runs on every exit, including the cancelled early return, so the loading indicator
            // is turned off.
            IsLoadingMicrophones = false;
        }
    }

    /// <summary>
    /// Only user choices are saved: changes made during loading and null are ignored. The saved id
    /// is notified under PreferredMicrophoneInputDeviceId rather than this property, and the meter
    /// then restarts on the new device.
    /// </summary>
    partial void OnSelectedMicrophoneChanged(MicrophoneListItem? value)
    {
        if (loadingDevices || value is null)
        {
            return;
        }

        MicrophoneSettingsMessage = string.Empty;
        Update(settings with { MicrophoneInputDeviceId = value.Id }, nameof(PreferredMicrophoneInputDeviceId));
        StartMicrophoneMonitor();
    }

    /// <summary>
    /// Same flow as the microphone handler, for the system-audio output device.
    /// </summary>
    partial void OnSelectedSystemAudioDeviceChanged(SystemAudioListItem? value)
    {
        if (loadingDevices || value is null)
        {
            return;
        }

        SystemAudioSettingsMessage = string.Empty;
        Update(settings with { SystemAudioOutputDeviceId = value.Id }, nameof(PreferredSystemAudioOutputDeviceId));
        StartSystemAudioMonitor();
    }

    /// <summary>
    /// Always stops the previous session first; nothing starts while the page is inactive or no
    /// microphone is selected.
    /// </summary>
    private void StartMicrophoneMonitor()
    {
        StopMicrophoneMonitor();
        if (activation is not { } source || SelectedMicrophone is not { } device)
        {
            return;
        }

        try
        {
            // The session gets the activation token, so Deactivate's cancel reaches it as well as
            // the explicit stop.
            var session = audioInputDevices.StartLevelMonitoring(device.Id, source.Token);
            // Events may come from another thread and are posted to the UI thread. A level applies
            // only while this session is still current, so a late event from a stopped session
            // cannot overwrite the reset level.
            session.LevelChanged += (_, args) => Dispatcher.UIThread.Post(() =>
            {
                if (microphoneMonitor == session) MicrophoneLevel = args.Level;
            });
            session.Failed += (_, args) => Dispatcher.UIThread.Post(() =>
            {
                if (microphoneMonitor != session) return;
                MicrophoneLevel = 0;
                MicrophoneSettingsMessage = ClientErrorPresenter.FormatAudioCaptureError(args.Exception, AudioCaptureSource.Microphone);
            });
            // Assigned after both handlers are attached; if starting throws, microphoneMonitor
            // stays null.
            microphoneMonitor = session;
        }
        catch (AudioCaptureException exception)
        {
            // The start failure is shown as a capture error text; the level stays 0 from the stop
            // above.
            MicrophoneSettingsMessage = ClientErrorPresenter.FormatAudioCaptureError(exception, AudioCaptureSource.Microphone);
        }
    }

    /// <summary>
    /// Same pattern as StartMicrophoneMonitor, also skipped when there is no output device service.
    /// </summary>
    private void StartSystemAudioMonitor()
    {
        StopSystemAudioMonitor();
        if (activation is not { } source || audioOutputDevices is null || SelectedSystemAudioDevice is not { } device)
        {
            return;
        }

        try
        {
            var session = audioOutputDevices.StartOutputLevelMonitoring(device.Id, source.Token);
            session.LevelChanged += (_, args) => Dispatcher.UIThread.Post(() =>
            {
                if (systemAudioMonitor == session) SystemAudioLevel = args.Level;
            });
            session.Failed += (_, args) => Dispatcher.UIThread.Post(() =>
            {
                if (systemAudioMonitor != session) return;
                SystemAudioLevel = 0;
                SystemAudioSettingsMessage = ClientErrorPresenter.FormatAudioCaptureError(args.Exception, AudioCaptureSource.SystemAudio);
            });
            systemAudioMonitor = session;
        }
        catch (AudioCaptureException exception)
        {
            SystemAudioSettingsMessage = ClientErrorPresenter.FormatAudioCaptureError(exception, AudioCaptureSource.SystemAudio);
        }
    }

    /// <summary>
    /// The field is cleared before Stop and Dispose, so events already posted compare unequal and
    /// are dropped.
    /// </summary>
    private void StopMicrophoneMonitor()
    {
        var session = microphoneMonitor;
        microphoneMonitor = null;
        session?.Stop();
        session?.Dispose();
        MicrophoneLevel = 0;
    }

    private void StopSystemAudioMonitor()
    {
        var session = systemAudioMonitor;
        systemAudioMonitor = null;
        session?.Stop();
        session?.Dispose();
        SystemAudioLevel = 0;
    }

    // --- Local files ---

    /// <summary>
    /// The folder chosen in the settings, or the one in use when none was chosen. A new choice is
    /// recorded by LocalFileStorage and becomes active at the next start.
    /// </summary>
    public string LocalFilesDirectory => (localFiles as LocalFileStorage)?.ConfiguredDirectory
        ?? localFiles?.ActiveDirectory ?? string.Empty;

    public bool HasLocalFiles => localFiles is not null;

    [ObservableProperty]
    public partial string LocalFilesStatus { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearLocalFilesCommand))]
    public partial bool IsConfirmingClearLocalFiles { get; set; }

    /// <summary>
    /// Set while a folder change or a clear runs; the attribute re-queries the three commands whose
    /// CanExecute tests it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChooseFilesDirectoryCommand), nameof(ClearLocalFilesCommand), nameof(ConfirmClearLocalFilesCommand))]
    public partial bool IsWorkingWithLocalFiles { get; set; }

    /// <summary>
    /// Needs the concrete LocalFileStorage, because the new folder is set through that type; any
    /// other storage leaves the command disabled.
    /// </summary>
    private bool CanChooseFilesDirectory() => localFiles is LocalFileStorage && fileInteraction is not null && !IsWorkingWithLocalFiles;

    /// <summary>
    /// The chosen folder becomes the place for screenshots, recordings and logs from the next start.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChooseFilesDirectory))]
    private async Task ChooseFilesDirectoryAsync()
    {
        // A null or blank result, such as a cancelled dialog, changes nothing and never sets the
        // working flag.
        var directory = await fileInteraction!.ChooseDirectoryAsync(LocalFilesDirectory);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        IsWorkingWithLocalFiles = true;
        try
        {
            // Not tied to the activation token, so closing the page does not abort the change.
            await ((LocalFileStorage)localFiles!).SetConfiguredDirectoryAsync(directory, CancellationToken.None);
            // LocalFilesDirectory is computed, so it is notified by hand after the storage records
            // the new folder.
            OnPropertyChanged(nameof(LocalFilesDirectory));
            LocalFilesStatus = UiText.Get("Новая папка будет использоваться после перезапуска приложения.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            LogSettingsFailure(logger, exception, "change-local-files-directory");
            LocalFilesStatus = UiText.Get("Не удалось использовать эту папку. Выберите другую.");
        }
        finally
        {
            IsWorkingWithLocalFiles = false;
        }
    }

    /// <summary>
    /// Without file interaction or storage this finishes without opening anything.
    /// </summary>
    [RelayCommand]
    private Task OpenFilesDirectoryAsync() =>
        fileInteraction is null || localFiles is null ? Task.CompletedTask : fileInteraction.OpenDirectoryAsync(LocalFilesDirectory);

    /// <summary>
    /// Disabled while the confirmation is pending, so the first step cannot be repeated.
    /// </summary>
    private bool CanClearLocalFiles() => localFiles is not null && !IsWorkingWithLocalFiles && !IsConfirmingClearLocalFiles;

    /// <summary>
    /// The first step only asks for confirmation; nothing is deleted until it is confirmed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearLocalFiles))]
    private void ClearLocalFiles() => IsConfirmingClearLocalFiles = true;

    [RelayCommand]
    private void CancelClearLocalFiles() => IsConfirmingClearLocalFiles = false;

    /// <summary>
    /// Does not check the confirming flag, only the storage and the working flag.
    /// </summary>
    private bool CanConfirmClearLocalFiles() => localFiles is not null && !IsWorkingWithLocalFiles;

    [RelayCommand(CanExecute = nameof(CanConfirmClearLocalFiles))]
    private async Task ConfirmClearLocalFilesAsync()
    {
        // The prompt is hidden before deleting starts, and the working flag blocks both clear
        // commands until it ends.
        IsConfirmingClearLocalFiles = false;
        IsWorkingWithLocalFiles = true;
        try
        {
            var result = await localFiles!.ClearAsync(CancellationToken.None);
            // While an update download is in progress the storage reports that instead of counts,
            // and the status asks to clear later.
            LocalFilesStatus = result.UpdateInProgress
                ? UiText.Get("Сейчас загружается обновление. Очистите файлы после его установки.")
                : UiText.Format($"Удалено файлов: {result.DeletedFiles} ({FormatSize(result.DeletedBytes)}). Пропущено: {result.SkippedFiles}.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogSettingsFailure(logger, exception, "clear-local-files");
            LocalFilesStatus = UiText.Get("Не удалось удалить локальные файлы. Попробуйте ещё раз.");
        }
        finally
        {
            IsWorkingWithLocalFiles = false;
        }
    }

    private async Task RefreshLocalFilesAsync(CancellationToken token)
    {
        if (localFiles is null)
        {
            return;
        }

        try
        {
            // Counting uses the activation token, so closing the page cancels it without a
            // message.
            var usage = await localFiles.GetUsageAsync(token);
            LocalFilesStatus = UiText.Format(
                $"Медиафайлы: {usage.MediaCount} ({FormatSize(usage.MediaBytes)}). Служебные файлы: {usage.ServiceCount} ({FormatSize(usage.ServiceBytes)}).");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogSettingsFailure(logger, exception, "local-files-usage");
            LocalFilesStatus = UiText.Get("Не удалось посчитать локальные файлы.");
        }
    }

    /// <summary>
    /// From 1 MiB up the size shows megabytes with one decimal; below that, kilobytes rounded up.
    /// Example: 1536 bytes gives 2 KB, 0 bytes gives 0 KB, 3,145,728 bytes gives 3.0 MB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes >= 1024 * 1024
        ? UiText.Format($"{bytes / 1024d / 1024d:0.0} МБ")
        : UiText.Format($"{Math.Ceiling(bytes / 1024d):0} КБ");

    // --- Saving ---

    /// <summary>
    /// A blank shortcut or one already used by another action is refused and the old one kept.
    /// </summary>
    private void SetShortcut(string value, LocalUiSettings updated, [CallerMemberName] string name = "")
    {
        // A blank value is dropped without a message, and an unchanged record returns before the
        // conflict check.
        if (string.IsNullOrWhiteSpace(value) || updated == settings)
        {
            return;
        }

        // Compared with ShortcutGesture.Matches rather than string equality; the binding of the
        // property being set is skipped by name.
        var conflict = ShortcutBindings.FirstOrDefault(binding =>
            binding.Key != name && ShortcutGesture.Matches(binding.Value, value));
        // KeyValuePair is a struct, so with no conflict FirstOrDefault gives a pair whose Key is
        // null; a non-null Key means another action already uses the gesture.
        if (conflict.Key is not null)
        {
            ShortcutMessage = UiText.Format($"Сочетание {value} уже используется. Выберите другое.");
            return;
        }

        ShortcutMessage = string.Empty;
        Update(updated, name);
    }

    /// <summary>
    /// The single save path. Records equal by value are skipped; otherwise the field is replaced,
    /// the named property is notified, and the whole record is written. A failed save is only
    /// logged and the in-memory value stays changed.
    /// </summary>
    private void Update(LocalUiSettings updated, [CallerMemberName] string name = "")
    {
        if (updated == settings)
        {
            return;
        }

        settings = updated;
        OnPropertyChanged(name);
        try
        {
            store.Save(settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogSettingsFailure(logger, exception, "save-settings");
        }
    }

    protected override void OnLanguageChanged()
    {
        // The status texts are stored as strings, so each is relocalized in place when the
        // language changes.
        MicrophoneSettingsMessage = UiText.Relocalize(MicrophoneSettingsMessage);
        SystemAudioSettingsMessage = UiText.Relocalize(SystemAudioSettingsMessage);
        PrivacyStatusMessage = UiText.Relocalize(PrivacyStatusMessage);
        ShortcutMessage = UiText.Relocalize(ShortcutMessage);
        LocalFilesStatus = UiText.Relocalize(LocalFilesStatus);
    }

    /// <summary>
    /// Repeat calls do nothing. Deactivate runs before the flag is set, and after that Activate
    /// refuses to start.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        Deactivate();
        isDisposed = true;
    }

    /// <summary>
    /// Source-generated logging; the failure paths in this class log through it with an operation
    /// name.
    /// </summary>
    [LoggerMessage(EventId = 3101, Level = LogLevel.Warning, Message = "Settings operation {Operation} failed")]
    private static partial void LogSettingsFailure(ILogger logger, Exception exception, string operation);
}
