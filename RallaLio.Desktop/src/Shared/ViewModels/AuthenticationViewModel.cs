/*
 * Runs the desktop sign-in screen: it restores a stored session, handles password login and
 * logout, and drives browser-based social sign-in, including the callback, a timeout and a
 * rate-limit cooldown. Most flows take an authentication revision from the shared
 * DesktopSessionContext and re-check it with IsCurrentAuthentication after each await, so results
 * from a superseded attempt, or from one still running after Dispose, are dropped. A successful
 * flow activates the account in the workspace, loads it and navigates to sessions. A failure
 * navigates to login or sets ErrorMessage, which lives on the context. A single one-second
 * DispatcherTimer serves both the social attempt deadline and the retry cooldown.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RallaLio.Application;
using RallaLio.Application.Authentication;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Logging;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed partial class AuthenticationViewModel : LocalizedObservableObject, IDisposable
{
    /// <summary>
    /// Shared session state: the busy flag, the error message, the lifetime token and the
    /// authentication revision counter that every ownership check below compares against.
    /// </summary>
    private readonly DesktopSessionContext context;
    private readonly IBackendApiClient backendApiClient;
    private readonly IAuthenticationWorkspace workspace;
    private readonly IExternalBrowserService externalBrowserService;
    private readonly ClientErrorPresenter errors;
    private readonly ILogger logger;
    /// <summary>
    /// Null when the platform lacks browser authentication, even if a service was injected, so each
    /// social path tests it before use.
    /// </summary>
    private readonly ISocialAuthService? socialAuth;
    private readonly string? currentVersion;
    private bool hasAttemptedSessionRestore;
    /// <summary>
    /// Holds the first restore task; later callers receive the same task, and only the first
    /// caller's token is ever used.
    /// </summary>
    private Task? sessionRestoreTask;
    private bool isDisposed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LoginPasswordChar))]
    [NotifyPropertyChangedFor(nameof(LoginPasswordToggleHint))]
    private bool isPasswordVisible;

    /// <summary>
    /// Injectable clock; the attempt deadline and the cooldown end are both computed from it, so
    /// tests can advance time.
    /// </summary>
    private readonly TimeProvider socialAuthClock;
    private DispatcherTimer? socialAuthTimer;
    /// <summary>
    /// Linked to context.Lifetime for one social attempt; FinishSocialAuthUi cancels, disposes and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? socialAuthAttemptCancellation;
    private DateTimeOffset? socialAuthDeadline;
    /// <summary>
    /// End of the rate-limit cooldown; while it is set, FinishSocialAuthUi leaves the timer running
    /// so the countdown keeps updating.
    /// </summary>
    private DateTimeOffset? socialAuthRetryAt;
    /// <summary>
    /// Revision under which a callback is being processed; it counts as in progress only while it
    /// still equals the current revision.
    /// </summary>
    private long? socialAuthCallbackOwner;
    /// <summary>
    /// Not observable, so each change to it is followed by an explicit NotifyAuthAvailability call
    /// to refresh command state.
    /// </summary>
    private bool isPasswordAuthPending;
    [ObservableProperty] private bool isSocialAuthPending;
    [ObservableProperty] private bool isLoadingSocialProviders;
    [ObservableProperty] private bool isSocialAuthRateLimited;
    [ObservableProperty] private string? socialAuthMessage;
    [ObservableProperty] private string? socialAuthRetryMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsBrowserReturnSetup))]
    private bool isBrowserReturnConfigured;

    [ObservableProperty] private string email = string.Empty;
    [ObservableProperty] private string password = string.Empty;
    [ObservableProperty] private bool isLogin = true;

    public ObservableCollection<SocialProvider> SocialProviders { get; } = new();

    public AuthenticationViewModel(
        DesktopSessionContext context,
        IBackendApiClient backendApiClient,
        IAuthenticationWorkspace workspace,
        IExternalBrowserService browser,
        ClientErrorPresenter errors,
        ILogger logger,
        ISocialAuthService? socialAuth,
        string currentVersion,
        TimeProvider? timeProvider = null,
        IPlatformCapabilities? platformCapabilities = null)
    {
        this.context = context;
        this.backendApiClient = backendApiClient;
        this.workspace = workspace;
        externalBrowserService = browser;
        this.errors = errors;
        this.logger = logger;
        // Without a platform object the Windows capabilities are assumed; a platform without
        // browser authentication drops the social service entirely.
        this.socialAuth = (platformCapabilities ?? PlatformCapabilities.Windows).BrowserAuthentication
            ? socialAuth
            : null;
        this.currentVersion = currentVersion;
        socialAuthClock = timeProvider ?? TimeProvider.System;
        // Both subscriptions are removed again in Dispose.
        context.PropertyChanged += HandleContextChanged;
        backendApiClient.SessionExpired += HandleSessionExpired;
        if (this.socialAuth is not null)
        {
            this.socialAuth.ExchangeStarting += OnSocialAuthExchangeStarting;
        }
    }

    public string AuthTitle => UiText.Get("С возвращением");
    public string AuthSubtitle => UiText.Get("Войдите, чтобы продолжить подготовку");
    public string AuthAction => UiText.Get("Войти");
    public string AuthSwitchText => UiText.Get("Нет аккаунта? Зарегистрироваться на сайте");

    /// <summary>
    /// Only the stored social messages need re-translation; the computed text properties read
    /// UiText on every access.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        if (isDisposed)
        {
            return;
        }

        if (SocialAuthMessage is not null)
        {
            SocialAuthMessage = UiText.Relocalize(SocialAuthMessage);
        }

        if (SocialAuthRetryMessage is not null)
        {
            SocialAuthRetryMessage = UiText.Relocalize(SocialAuthRetryMessage);
        }
    }

    public bool IsBusy => context.IsBusy;
    public string? ErrorMessage { get => context.ErrorMessage; set => context.ErrorMessage = value; }
    public bool HasSocialProviders => SocialProviders.Count > 0;

    /// <summary>
    /// Leaving the password visible across pages is prevented, and returning to the login page
    /// reloads providers as fire-and-forget on the lifetime token.
    /// </summary>
    public void SetLoginPage(bool value)
    {
        IsLogin = value;
        IsPasswordVisible = false;
        NotifyAuthAvailability();
        if (value)
        {
            _ = LoadSocialProvidersAsync(context.Lifetime);
        }
    }

    /// <summary>
    /// Re-raises the context's changes under this view model's own property names so bindings to
    /// IsBusy and ErrorMessage update.
    /// </summary>
    private void HandleContextChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(DesktopSessionContext.IsBusy))
        {
            OnPropertyChanged(nameof(IsBusy));
            NotifyAuthAvailability();
        }
        else if (args.PropertyName == nameof(DesktopSessionContext.ErrorMessage))
        {
            OnPropertyChanged(nameof(ErrorMessage));
        }
    }

    /// <summary>
    /// Also false after Dispose, so late continuations of any flow stop touching state.
    /// </summary>
    private bool IsCurrentAuthentication(long owner) => !isDisposed && context.IsCurrentAuthentication(owner);

    /// <summary>
    /// The ??= starts the core restore once; a second call with a different token still gets the
    /// original task.
    /// </summary>
    public Task RestoreSessionAsync(CancellationToken cancellationToken = default)
        => sessionRestoreTask ??= RestoreSessionCoreAsync(cancellationToken);

    private async Task RestoreSessionCoreAsync(CancellationToken cancellationToken)
    {
        if (hasAttemptedSessionRestore)
            {
                return;
            }

        hasAttemptedSessionRestore = true;
        // Advancing the revision makes this restore the owner; any later login, logout or expiry
        // advances it again, and the checks below then abandon this restore.
        var authenticationOwner = context.AdvanceAuthentication();
        using var busyOperation = context.BeginBusyOperation();
        ErrorMessage = null;
        var isSessionValidated = false;
        try
        {
            // With no stored token the method returns quietly; the busy scope ends and no
            // navigation or error happens.
            if (!await backendApiClient.HasStoredAccessTokenAsync(cancellationToken)) return;
            if (!IsCurrentAuthentication(authenticationOwner)) return;
            var user = await backendApiClient.GetMeAsync(cancellationToken);
            if (!IsCurrentAuthentication(authenticationOwner)) return;
            // Marks that the server accepted the token, so a later connection failure is reported
            // as a data-loading problem rather than a failed sign-in restore.
            isSessionValidated = true;
            await workspace.ActivateAccountAsync(user.Id, false, authenticationOwner, cancellationToken);
            // A false result leaves navigation to the workspace itself; email is filled only after
            // a complete load.
            if (!await workspace.LoadWorkspaceAsync(authenticationOwner, cancellationToken)) return;
            Email = user.Email;
            Password = string.Empty;
            workspace.NavigateToSessions();
        }
        catch (ApiException ex) when(ex.StatusCode == 401)
        {
            // A 401 means the stored token was rejected; the state is reset but the email is kept
            // so the user can sign in again quickly.
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ResetAuthenticatedState(UiText.Get("Время входа истекло. Войдите снова."), clearEmail: false);
            }
        }
        catch (ApiException ex)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                workspace.NavigateToLogin();
                ErrorMessage = errors.FormatApiError(ex, "Не удалось выполнить действие. Попробуйте ещё раз.", "request", null);
            }
        }
        catch (HttpRequestException ex)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                workspace.NavigateToLogin();
                var dataLoadMessage =
                    UiText.Get("Не удалось загрузить ваши данные. Проверьте подключение к интернету и попробуйте ещё раз.");
                ErrorMessage = errors.FormatConnectionError(
                    ex,
                    isSessionValidated
                        ? dataLoadMessage
                        : UiText.Get("Не удалось восстановить вход. Проверьте подключение к интернету и попробуйте ещё раз."),
                    "request",
                    false,
                    null);
            }
        }
        catch (OperationCanceledException) when(cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Also reached by cancellations not caused by the caller's token, since that filter
            // fails; they are logged and shown as a failed restore.
            LogOperationFailure(logger, ex, "restore-session", null, null);
            if (IsCurrentAuthentication(authenticationOwner))
            {
                workspace.NavigateToLogin();
                ErrorMessage = UiText.Get("Не удалось восстановить вход. Войдите снова.");
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanSubmitPasswordAuth))]
    private async Task SubmitAuthAsync()
    {
        // Repeats the CanExecute check because the command can still be invoked while a previous
        // run awaits.
        if (!CanSubmitPasswordAuth()) return;
        var cancellationToken = context.Lifetime;
        // Set before advancing the revision so the submit and browser-return commands are disabled
        // for the whole request.
        isPasswordAuthPending = true;
        NotifyAuthAvailability();
        var authenticationOwner = context.AdvanceAuthentication();
        ErrorMessage = null;
        using var busyOperation = context.BeginBusyOperation();
        try
        {
            // Any pending browser sign-in is cancelled first so its callback cannot complete
            // alongside the password login.
            if (socialAuth is not null)
            {
                await socialAuth.CancelAsync(cancellationToken);
            }

            var result = await backendApiClient.LoginAsync(Email, Password, cancellationToken);
            // Checked before activation and again before loading, because each await can let a
            // newer authentication take over.
            if (IsCurrentAuthentication(authenticationOwner))
            {
                await workspace.ActivateAccountAsync(result.User.Id, true, authenticationOwner, cancellationToken);
            }

            if (!IsCurrentAuthentication(authenticationOwner) ||
                !await workspace.LoadWorkspaceAsync(authenticationOwner, cancellationToken)) return;
            Password = string.Empty;
            workspace.NavigateToSessions();
        }
        catch (ApiException ex)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = ClientErrorPresenter.FormatLoginError(ex);
                errors.TrackProductError(ex, "login", true, null);
            }
        }
        catch (HttpRequestException ex)
        {
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = errors.FormatConnectionError(
                    ex,
                    UiText.Get("Не удалось войти. Проверьте подключение к интернету и попробуйте ещё раз."),
                    "login",
                    true,
                    null);
            }
        }
        catch (OperationCanceledException) when(!cancellationToken.IsCancellationRequested)
        {
            // A cancellation that did not come from the window lifetime is treated as a request
            // timeout.
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = UiText.Get("Вход занял слишком много времени. Проверьте соединение и попробуйте ещё раз.");
            }
        }
        catch (OperationCanceledException) when(cancellationToken.IsCancellationRequested)
        {
            // Закрытие окна прервало вход; отдельное сообщение не нужно.
        }
        catch (Exception ex)
        {
            LogOperationFailure(logger, ex, "sign-in", null, null);
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = UiText.Get("Не удалось сохранить вход на этом компьютере. Попробуйте ещё раз.");
            }
        }
        finally
        {
            // Runs even when the attempt was superseded, so the pending flag never stays set.
            isPasswordAuthPending = false;
            NotifyAuthAvailability();
        }
    }

    [RelayCommand]
    private void OpenRegistration()
        => externalBrowserService.Open(ProductEndpoints.Authentication);

    [RelayCommand]
    private async Task LogoutAsync(CancellationToken cancellationToken)
    {
        // Reads the revision without advancing it; any authentication change during
        // PrepareSignOutAsync, or a false result from it, abandons the logout.
        var prepareOwner = context.AuthenticationRevision;
        if (!await workspace.PrepareSignOutAsync() || !IsCurrentAuthentication(prepareOwner)) return;
        // Local state is cleared before the server call, so the user is signed out locally even if
        // that call fails.
        ResetAuthenticatedState(null, clearEmail: true);
        // ResetAuthenticatedState advanced the revision; the new value lets the failure message
        // appear only if nothing else happened since.
        var logoutOwner = context.AuthenticationRevision;
        try
        {
            await backendApiClient.LogoutAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            LogOperationFailure(logger, ex, "logout", null, null);
            if (IsCurrentAuthentication(logoutOwner))
            {
                ErrorMessage = UiText.Get("Вы вышли из приложения, но сохранить этот выбор не удалось. Попробуйте выйти ещё раз.");
            }
        }
    }

    /// <summary>
    /// Ignored on the login page. The revision is advanced on the raising thread, and the reset is
    /// posted to the UI thread, where it is skipped if another authentication change happened
    /// first.
    /// </summary>
    private void HandleSessionExpired(object? sender, EventArgs eventArgs)
    {
        if (IsLogin) return;
        var expirationOwner = context.AdvanceAuthentication();
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsCurrentAuthentication(expirationOwner)) return;
            ResetAuthenticatedState(UiText.Get("Время входа истекло. Войдите снова."),
                clearEmail: false);
        });
    }

    /// <summary>
    /// Advancing the revision invalidates every in-flight flow before the social UI, workspace and
    /// busy operations are torn down; service cancellation runs fire-and-forget.
    /// </summary>
    internal void ResetAuthenticatedState(string? message, bool clearEmail)
    {
        // Любое явное прерывание сеанса отменяет ожидающий возврат из браузера.
        context.AdvanceAuthentication();
        FinishSocialAuthUi();
        _ = CancelSocialServiceAsync();
        workspace.NavigateToLogin();
        context.InvalidateBusyOperations();
        workspace.ResetWorkspace();
        Password = string.Empty;
        if (clearEmail) Email = string.Empty;
        ErrorMessage = message;
    }

    /// <summary>
    /// Uses CancellationToken.None because this is cleanup that should finish even while the window
    /// closes.
    /// </summary>
    private async Task CancelSocialServiceAsync()
    {
        try
        {
            if (socialAuth is not null)
            {
                await socialAuth.CancelAsync(CancellationToken.None);
            }
        }
        catch (Exception exception) when(IsExpectedSocialAuthFailure(exception))
        {
            // Локальное состояние уже сброшено; сбой внешнего процесса очистки не
            // должен блокировать выход из приложения или выбор другого аккаунта.
        }
    }

    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        // Set first so IsCurrentAuthentication returns false for every pending continuation before
        // the teardown below.
        isDisposed = true;
        context.PropertyChanged -= HandleContextChanged;
        backendApiClient.SessionExpired -= HandleSessionExpired;
        FinishSocialAuthUi();
        if (socialAuthTimer is not null)
        {
            socialAuthTimer.Stop();
            socialAuthTimer.Tick -= OnSocialAuthTimerTick;
        }

        if (socialAuth is not null)
        {
            socialAuth.ExchangeStarting -= OnSocialAuthExchangeStarting;
        }

        _ = CancelSocialServiceAsync();
    }

    [LoggerMessage(Level = LogLevel.Warning, EventId = 3001, Message = "Operation {Operation} failed. SessionId={SessionId}; ChatId={ChatId}")]
    private static partial void LogOperationFailure(ILogger logger, Exception exception, string operation, string? sessionId, string? chatId);

    // --- Password visibility ---
    public char LoginPasswordChar => IsPasswordVisible ? '\0' : '●';

    /// <summary>
    /// Toggle hint text follows the current visibility state.
    /// </summary>
    public string LoginPasswordToggleHint => IsPasswordVisible
        ? UiText.Get("Скрыть пароль")
        : UiText.Get("Показать пароль");

    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        IsPasswordVisible = !IsPasswordVisible;
    }

    /// <summary>
    /// Clearing the password hides it again, so the next password typed starts masked.
    /// </summary>
    partial void OnPasswordChanged(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            IsPasswordVisible = false;
        }
    }

    /// <summary>
    /// Each flag that feeds a Can* predicate triggers a recompute of command availability when it
    /// changes.
    /// </summary>
    partial void OnIsSocialAuthPendingChanged(bool value) => NotifyAuthAvailability();

    partial void OnIsLoadingSocialProvidersChanged(bool value) => NotifyAuthAvailability();

    partial void OnIsSocialAuthRateLimitedChanged(bool value) => NotifyAuthAvailability();

    partial void OnIsBrowserReturnConfiguredChanged(bool value) => NotifyAuthAvailability();

    [RelayCommand]
    private void OpenPasswordRecovery() =>
        externalBrowserService.Open(ProductEndpoints.PasswordRecovery);

    [RelayCommand]
    private void OpenHelp() => externalBrowserService.Open(ProductEndpoints.Help);

    /// <summary>
    /// True only when providers exist but the browser return is not registered. Edits to
    /// SocialProviders must raise this manually, as the loader and the error handler do.
    /// </summary>
    public bool NeedsBrowserReturnSetup => HasSocialProviders && !IsBrowserReturnConfigured;

    /// <summary>
    /// Any AdvanceAuthentication makes this false, so a stale callback cannot block a newer one.
    /// </summary>
    private bool IsSocialAuthCallbackInProgress => socialAuthCallbackOwner == context.AuthenticationRevision;

    public bool CanUsePasswordLogin => IsLogin && !IsBusy && !IsSocialAuthPending;

    public bool CanCancelSocialAuth => IsSocialAuthPending && !isDisposed;

    /// <summary>
    /// CanExecute for both password submit and EnableBrowserReturn.
    /// </summary>
    private bool CanSubmitPasswordAuth() => IsLogin && !IsSocialAuthPending && !isPasswordAuthPending && !isDisposed;

    /// <summary>
    /// The provider must still be in the current list by Id, so a provider object from a list
    /// cleared meanwhile is refused.
    /// </summary>
    private bool CanStartSocialAuth(SocialProvider provider) =>
        CanUsePasswordLogin && !isDisposed &&
        !IsLoadingSocialProviders && !IsSocialAuthRateLimited && socialAuth is not null &&
        IsBrowserReturnConfigured && provider is not null &&
        SocialProviders.Any(item => item.Id == provider.Id);

    /// <summary>
    /// Call whenever any input to CanUsePasswordLogin, CanCancelSocialAuth or the command
    /// predicates changes; it raises all four commands and both properties.
    /// </summary>
    private void NotifyAuthAvailability()
    {
        OnPropertyChanged(nameof(CanUsePasswordLogin));
        SubmitAuthCommand.NotifyCanExecuteChanged();
        StartSocialAuthCommand.NotifyCanExecuteChanged();
        EnableBrowserReturnCommand.NotifyCanExecuteChanged();
        CancelSocialAuthCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanCancelSocialAuth));
    }

    [RelayCommand(CanExecute = nameof(CanSubmitPasswordAuth))]
    private void EnableBrowserReturn()
    {
        if (socialAuth is null || !CanSubmitPasswordAuth()) return;
        var registration = socialAuth.TryRegisterBrowserReturn();
        // Re-read from the service whatever the result, so the flag reflects the actual
        // registration.
        IsBrowserReturnConfigured = socialAuth.IsBrowserReturnConfigured;
        ErrorMessage = registration switch
        {
            AuthProtocolRegistrationResult.Registered => null,
            AuthProtocolRegistrationResult.OwnedByAnotherApplication =>
                UiText.Get("Возврат из браузера настроен для другой копии приложения. Откройте её или войдите по email и паролю."),
            _ => UiText.Get("Не удалось разрешить возврат из браузера. Попробуйте снова или войдите по email и паролю.")
        };
    }

    /// <summary>
    /// IsLoadingSocialProviders prevents overlapping loads, and the list is replaced only after a
    /// whole fetch succeeds. An expected failure empties it, and a 429 also starts the cooldown.
    /// </summary>
    public async Task LoadSocialProvidersAsync(CancellationToken cancellationToken = default)
    {
        if (socialAuth is null || IsLoadingSocialProviders || isDisposed) return;
        IsLoadingSocialProviders = true;
        try
        {
            var providers = await socialAuth.GetProvidersAsync(cancellationToken);
            if (isDisposed) return;
            SocialProviders.Clear();
            foreach (var provider in providers) SocialProviders.Add(provider);
        }
        catch (Exception exception) when(IsExpectedSocialAuthFailure(exception))
        {
            SocialProviders.Clear();
            if (exception is ApiException { StatusCode: 429 } authException)
            {
                SetSocialAuthCooldown(authException.RetryAfter);
            }
        }
        finally
        {
            IsLoadingSocialProviders = false;
            // socialAuth is non-null here because of the guard above.
            IsBrowserReturnConfigured = socialAuth.IsBrowserReturnConfigured;
            OnPropertyChanged(nameof(HasSocialProviders));
            OnPropertyChanged(nameof(NeedsBrowserReturnSetup));
            NotifyAuthAvailability();
        }
    }

    [RelayCommand(CanExecute = nameof(CanStartSocialAuth))]
    private async Task StartSocialAuthAsync(SocialProvider provider)
    {
        if (!CanStartSocialAuth(provider)) return;
        // A new revision makes older callbacks and password flows stale. The deadline is now plus
        // AttemptLifetime, and the timer ends the attempt on its first tick at or after it.
        var owner = context.AdvanceAuthentication();
        socialAuthAttemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(context.Lifetime);
        var cancellationToken = socialAuthAttemptCancellation.Token;
        socialAuthDeadline = socialAuthClock.GetUtcNow() + SocialAuthService.AttemptLifetime;
        IsSocialAuthPending = true;
        SocialAuthMessage = UiText.Get("Открываем страницу входа…");
        ErrorMessage = null;
        EnsureSocialAuthTimer();
        try
        {
            await socialAuth!.BeginAsync(
                provider.Id,
                currentVersion,
                cancellationToken);
            // Skipped when a callback has already taken over, since that flow sets its own
            // progress message.
            if (IsCurrentAuthentication(owner) && IsSocialAuthPending && !IsSocialAuthCallbackInProgress)
            {
                SocialAuthMessage = UiText.Get("Завершите вход в открывшемся браузере.");
            }
        }
        catch (Exception exception) when(IsExpectedSocialAuthFailure(exception))
        {
            if (IsCurrentAuthentication(owner) && !isDisposed) ShowSocialAuthError(exception);
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelSocialAuth))]
    private Task CancelSocialAuthAsync() =>
        EndSocialAuthAttemptAsync(UiText.Get("Вход отменён. Вы можете попробовать снова."));

    /// <summary>
    /// Serves both the cancel command and the timeout. The deadline is cleared first so the timer
    /// cannot end the attempt twice, and the attempt token is cancelled before awaiting the
    /// service.
    /// </summary>
    private async Task EndSocialAuthAttemptAsync(string message)
    {
        if (!CanCancelSocialAuth) return;
        var owner = context.AdvanceAuthentication();
        socialAuthDeadline = null;
        NotifyAuthAvailability();
        socialAuthAttemptCancellation?.Cancel();
        try
        {
            if (socialAuth is not null)
            {
                await socialAuth.CancelAsync(CancellationToken.None);
            }
        }
        catch (Exception exception) when(IsExpectedSocialAuthFailure(exception))
        {
            // A failed cleanup replaces the caller's message, since the user must start over.
            message = UiText.Get("Вход остановлен. Не удалось очистить временные данные на этом компьютере. Начните вход ещё раз.");
        }
        finally
        {
            // If another authentication began during the await, its UI is left untouched.
            if (IsCurrentAuthentication(owner))
            {
                FinishSocialAuthUi();
                ErrorMessage = message;
            }
        }
    }

    /// <summary>
    /// May be raised off the UI thread; the revision is captured at raise time and checked again
    /// once on the UI thread.
    /// </summary>
    private void OnSocialAuthExchangeStarting()
    {
        var owner = context.AuthenticationRevision;
        if (Dispatcher.UIThread.CheckAccess())
        {
            ShowExchange();
            return;
        }

        Dispatcher.UIThread.Post(ShowExchange);

        void ShowExchange()
        {
            // Обновление фиксируется на потоке интерфейса: поздний обратный
            // вызов предыдущей сессии не может заменить уведомление новой попытки.
            if (!IsCurrentAuthentication(owner) || !IsSocialAuthPending || isDisposed)
            {
                return;
            }

            SocialAuthMessage = UiText.Get("Завершаем вход…");
        }
    }

    public async Task HandleAuthCallbackAsync(string callback)
    {
        // Refused when not on the login page, when a callback is already running for this
        // revision, or when busy with something other than a social attempt, such as a password
        // login.
        if (socialAuth is null || !IsLogin || isDisposed || IsSocialAuthCallbackInProgress ||
            (IsBusy && !IsSocialAuthPending)) return;
        var owner = context.AuthenticationRevision;
        // The callback does not advance the revision; it claims ownership by recording the current
        // one.
        socialAuthCallbackOwner = owner;
        try
        {
            // With a pending attempt, cancelling that attempt also cancels callback processing; a
            // callback without one runs on the window lifetime.
            var callbackToken = socialAuthAttemptCancellation?.Token ?? context.Lifetime;
            var result = await socialAuth.HandleCallbackAsync(callback, callbackToken);
            if (!IsCurrentAuthentication(owner) || isDisposed) return;
            if (result.Status == SocialAuthCallbackStatus.Rejected)
            {
                // Other rejection kinds return silently and leave any pending attempt running.
                if (result.Rejection is SocialAuthCallbackRejection.Invalid or SocialAuthCallbackRejection.Superseded)
                {
                    FinishSocialAuthUi();
                    ErrorMessage = UiText.Get("Не удалось продолжить предыдущий вход. Начните вход через сервис ещё раз.");
                }
                return;
            }
            if (result.Status != SocialAuthCallbackStatus.Completed || result.User is null)
            {
                FinishSocialAuthUi();
                ErrorMessage = result.Status == SocialAuthCallbackStatus.Cancelled
                    ? UiText.Get("Вход отменён. Вы можете попробовать снова.")
                    : UiText.Get("Не удалось завершить вход через сервис. Попробуйте ещё раз.");
                return;
            }

            // Clearing the deadline stops the timer from timing out during the workspace load,
            // while the pending flag keeps password login disabled.
            socialAuthDeadline = null;
            NotifyAuthAvailability();
            SocialAuthMessage = UiText.Get("Загружаем ваши сессии…");
            Email = result.User.Email;
            Password = string.Empty;
            await workspace.ActivateAccountAsync(result.User.Id, true, owner, callbackToken);
            if (await workspace.LoadWorkspaceAsync(owner, callbackToken) && IsCurrentAuthentication(owner))
            {
                workspace.NavigateToSessions();
            }
            if (IsCurrentAuthentication(owner)) FinishSocialAuthUi();
        }
        catch (Exception exception) when(IsExpectedSocialAuthFailure(exception))
        {
            if (IsCurrentAuthentication(owner) && !isDisposed) ShowSocialAuthError(exception);
        }
        finally
        {
            // Clears ownership only if no newer callback has claimed it.
            if (socialAuthCallbackOwner == owner) socialAuthCallbackOwner = null;
        }
    }

    private void FinishSocialAuthUi()
    {
        socialAuthAttemptCancellation?.Cancel();
        socialAuthAttemptCancellation?.Dispose();
        socialAuthAttemptCancellation = null;
        socialAuthDeadline = null;
        IsSocialAuthPending = false;
        SocialAuthMessage = null;
        // An active cooldown keeps the timer ticking for its countdown.
        if (socialAuthRetryAt is null)
        {
            socialAuthTimer?.Stop();
        }
    }

    /// <summary>
    /// Failures listed here are reported to the user; anything else propagates to the caller.
    /// </summary>
    private static bool IsExpectedSocialAuthFailure(Exception exception) =>
        exception is SocialAuthException or ApiException or HttpRequestException or
        OperationCanceledException or JsonException or System.IO.IOException or
        UnauthorizedAccessException or System.ComponentModel.Win32Exception;

    private void ShowSocialAuthError(Exception exception)
    {
        FinishSocialAuthUi();
        // The code comes from a SocialAuthException, or from the error body of an ApiException.
        var code = exception is SocialAuthException authException
            ? authException.Code
            : (exception as ApiException)?.Error?.Code;
        // When social sign-in is disabled on the server, the provider list is emptied so its
        // buttons disappear.
        if (code == "social_auth_disabled")
        {
            SocialProviders.Clear();
            OnPropertyChanged(nameof(HasSocialProviders));
            OnPropertyChanged(nameof(NeedsBrowserReturnSetup));
            NotifyAuthAvailability();
        }
        // A 429 starts the cooldown whatever code it carries.
        if (exception is ApiException { StatusCode: 429 } cooldownException)
        {
            SetSocialAuthCooldown(cooldownException.RetryAfter);
        }

        // A 429 without a recognized code still maps to the rate-limit text through the guarded
        // discard case.
        ErrorMessage = code switch
        {
            "social_auth_disabled" => UiText.Get("Вход через социальные сервисы пока недоступен. Используйте email и пароль."),
            "social_auth_setup_required" => UiText.Get("Разрешите возврат из браузера в эту копию приложения или войдите по email и паролю."),
            "social_auth_unavailable" => UiText.Get("Вход через этот сервис временно недоступен. Попробуйте позже или используйте email и пароль."),
            "validation_failed" or "social_auth_expired" => UiText.Get("Не удалось завершить этот вход. Начните вход через сервис ещё раз."),
            "rate_limit_exceeded" => UiText.Get("Слишком много попыток входа. Подождите немного и попробуйте снова."),
            _ when exception is ApiException { StatusCode: 429 } => UiText.Get("Слишком много попыток входа. Подождите немного и попробуйте снова."),
            _ => UiText.Get("Не удалось завершить вход. Проверьте соединение и начните вход через сервис ещё раз.")
        };
        errors.TrackProductError(exception, "social_login", true, null);
    }

    private void SetSocialAuthCooldown(TimeSpan? retryAfter)
    {
        // A null, zero or negative Retry-After falls back to 30 seconds.
        var delay = retryAfter > TimeSpan.Zero ? retryAfter.Value : TimeSpan.FromSeconds(30);
        var now = socialAuthClock.GetUtcNow();
        // Clamped at DateTimeOffset.MaxValue so a huge delay cannot overflow the addition.
        socialAuthRetryAt = delay > DateTimeOffset.MaxValue - now
            ? DateTimeOffset.MaxValue
            : now + delay;
        IsSocialAuthRateLimited = true;
        UpdateSocialAuthRetryMessage();
        EnsureSocialAuthTimer();
    }

    /// <summary>
    /// One timer is created lazily and reused; no timer is created or started after Dispose.
    /// </summary>
    private void EnsureSocialAuthTimer()
    {
        if (isDisposed)
        {
            return;
        }

        if (socialAuthTimer is null)
        {
            socialAuthTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            socialAuthTimer.Tick += OnSocialAuthTimerTick;
        }

        socialAuthTimer.Start();
    }

    private async void OnSocialAuthTimerTick(object? sender, EventArgs args)
    {
        await RefreshSocialAuthWaitStateAsync();
    }

    /// <summary>
    /// Each tick updates the countdown, ends a pending attempt whose deadline has passed, and stops
    /// the timer once neither an attempt nor a cooldown is active.
    /// </summary>
    internal async Task RefreshSocialAuthWaitStateAsync()
    {
        if (isDisposed)
        {
            return;
        }

        UpdateSocialAuthRetryMessage();
        if (socialAuthDeadline is { } deadline && socialAuthClock.GetUtcNow() >= deadline && IsSocialAuthPending)
        {
            await EndSocialAuthAttemptAsync(UiText.Get("Время ожидания входа истекло. Начните вход через сервис ещё раз."));
        }

        if (!IsSocialAuthPending && socialAuthRetryAt is null)
        {
            socialAuthTimer?.Stop();
        }
    }

    private void UpdateSocialAuthRetryMessage()
    {
        if (socialAuthRetryAt is not { } firstRetryAvailableAt)
        {
            return;
        }

        // Example: a 5 s Retry-After shows 5, then 4, and so on; with 4.2 s remaining, Ceiling
        // displays 5.
        var remaining = firstRetryAvailableAt - socialAuthClock.GetUtcNow();
        // An expired cooldown clears itself, and resetting IsSocialAuthRateLimited re-enables the
        // social commands through its change handler.
        if (remaining <= TimeSpan.Zero)
        {
            socialAuthRetryAt = null;
            IsSocialAuthRateLimited = false;
            SocialAuthRetryMessage = null;
            return;
        }

        SocialAuthRetryMessage = UiText.Format(
            $"Повторить вход через сервис можно через {Math.Ceiling(remaining.TotalSeconds):0} сек.");
    }
}
