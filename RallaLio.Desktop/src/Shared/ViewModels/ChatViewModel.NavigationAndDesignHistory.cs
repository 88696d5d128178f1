/*
 * Handles switching between sessions and chats, changing a chat's model, and keeping the message
 * list in step with the schema-design generation state. OpenSessionAsync and SelectChatAsync
 * cancel voice input and running chat operations, confirm that the authentication revision has not
 * changed, set the active ids, and then load history. After every await, results are applied only
 * while the captured chat owner still passes IsCurrentChatOwner. Design changes arrive through
 * HandleChatDesignChanged, which runs on the UI thread, sets error text, and may start
 * RefreshSharedDesignMessagesAsync. That refresh waits on designHistoryGate and passes the history
 * to MergeChatHistory. MergeChatHistory rebuilds Messages in place and finishes with
 * EnsureDesignPendingMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Desktop.Shared.Navigation;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.Markdown;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Logging;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed partial class ChatViewModel : LocalizedObservableObject, IDisposable
{
    /// <summary>
    /// Automatic listening counts as recording even when the voice state machine itself is not in
    /// Recording.
    /// </summary>
    public bool IsVoiceRecording => IsAutomaticListening || CurrentVoiceInputState == VoiceInputState.Recording;
    public bool IsVoiceTranscribing => CurrentVoiceInputState == VoiceInputState.Transcribing;
    /// <summary>
    /// A pending automatic-listening cancellation source keeps input busy even when the state is
    /// Idle, so model changes stay blocked until listening is torn down.
    /// </summary>
    public bool IsVoiceInputBusy => automaticListeningCancellation is not null || CurrentVoiceInputState != VoiceInputState.Idle;
    /// <summary>
    /// Idle and any other state produce an empty string, so the status line stays blank when
    /// nothing is happening.
    /// </summary>
    public string VoiceInputStatus => CurrentVoiceInputState switch
    {
        VoiceInputState.Recording => UiText.Get("Запись…"),
        VoiceInputState.Transcribing => UiText.Get("Распознаём речь…"),
        _ => string.Empty,
    };
    /// <summary>
    /// Checks run in priority order: active automatic listening, then recording mode index 1 (which
    /// offers to start automatic listening), then recording, then transcribing. Only then does the
    /// preferred capture source choose the idle tooltip.
    /// </summary>
    public string VoiceInputTooltip => IsAutomaticListening
        ? UiText.Get("Остановить автоматическое прослушивание и ответы")
        : VoiceRecordingModeIndex == 1
            ? UiText.Get("Начать автоматическое прослушивание системного звука")
            : IsVoiceRecording
                ? UiText.Get("Остановить запись")
                : IsVoiceTranscribing
                    ? UiText.Get("Распознаём речь…")
                    : settings.PreferredRecordingSource switch
                    {
                        AudioCaptureSource.SystemAudio => UiText.Get("Записать системный звук"),
                        AudioCaptureSource.MicrophoneAndSystemAudio => UiText.Get("Записать микрофон и системный звук"),
                        _ => UiText.Get("Записать голосовой вопрос"),
                    };
    /// <summary>
    /// Because the method takes a CancellationToken, the toolkit generates a cancellable async
    /// command, and that token is what the catch filters below test.
    /// </summary>
    [RelayCommand]
    internal async Task OpenSessionAsync(SessionListItem? session, CancellationToken cancellationToken)
    {
        if (session is null)
        {
            return;
        }
        // The authentication revision is captured before any await so that a sign-out or account
        // switch during cancellation stops the navigation.
        var authenticationOwner = sessionContext.AuthenticationRevision;
        CancelVoiceInput();
        // Reopening the session that is still generating under the current sign-in only brings the
        // interview window forward, so the in-flight answer is not cancelled.
        if (activeGenerationCompletion is not null
            && session.Id == ActiveSessionId
            && activeGenerationOwner is { } owner
            && IsCurrentAuthentication(owner.Chat.AuthenticationRevision))
        {
            ErrorMessage = null;
            windowCoordinator.OpenInterviewWindow();
            return;
        }
        // Running chat operations must settle before the active ids change; otherwise late results
        // could land in the new session.
        await CancelSettleAndInvalidateChatOperationsAsync();
        if (!IsCurrentAuthentication(authenticationOwner))
        {
            return;
        }
        ActiveSessionId = session.Id;
        ActiveChatId = session.ChatId;
        // The context version comes from the session's chat that matches its ChatId, and falls
        // back to 0 when no such chat is listed.
        ActiveContextVersion = session.Chats.FirstOrDefault(chat => chat.Id == session.ChatId)?.ContextVersion ?? 0;
        ActiveSessionTitle = session.Title;
        activeAnswerLanguage = NormalizeLanguage(session.AnswerLanguage);
        SetChats(session.Chats);
        // When the active chat is missing from the list, the model falls back to "auto".
        SelectedModel = session.Chats.FirstOrDefault(chat => chat.Id == ActiveChatId)?.Model ?? "auto";
        Messages.Clear();
        ErrorMessage = null;
        ChatStatus = ActiveChatId is null ? UiText.Get("В сессии нет доступного чата") : UiText.Get("Загружаем сообщения…");
        // Неблокирующе: окно интервью открывается из локальных данных; синхронизация
        // истории и инициализация схемы догружают контент на месте.
        windowCoordinator.OpenInterviewWindow();
        TrackChatOpened();
        if (ActiveChatId is null)
        {
            return;
        }
        // If no owner can be captured there is nothing to load history for, and the window has
        // already been opened.
        if (CaptureActiveChatOwner() is not { } historyOwner)
        {
            return;
        }
        // The busy scope is disposed when the method exits, whether it succeeds, returns early or
        // throws.
        using var busyOperation = BeginBusyOperation();
        IsLoadingHistory = true;
        try
        {
            await SynchronizeHistoryAsync(historyOwner, cancellationToken);
            if (IsCurrentChatOwner(historyOwner))
            {
                ChatStatus = UiText.Get("Готов к отправке");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Переход прерван пользователем; актуальная история загрузится для нового владельца.
        }
        catch (Exception exception) when (exception is ApiException or System.Net.Http.HttpRequestException or OperationCanceledException)
        {
            // The failure is logged even when the user has already moved on; only the visible
            // error depends on ownership.
            LogOperationFailure(logger, exception, "open-session-history", historyOwner.SessionId, historyOwner.ChatId);
            if (IsCurrentChatOwner(historyOwner))
            {
                ErrorMessage = FormatHistoryLoadError(exception);
                ChatStatus = UiText.Get("Не удалось загрузить сообщения");
            }
        }
        finally
        {
            // The loading flag is cleared only for the owner that set it, so a newer navigation's
            // loading state is not switched off by this stale one.
            if (IsCurrentChatOwner(historyOwner))
            {
                IsLoadingHistory = false;
            }
        }
    }
    [RelayCommand]
    private void ToggleChatSidebar() => IsChatSidebarExpanded = !IsChatSidebarExpanded;

    [RelayCommand]
    private async Task SelectModelAsync(string? model, CancellationToken cancellationToken)
    {
        // Blank or unchanged models are ignored, as are changes during generation or any voice
        // activity.
        if (string.IsNullOrWhiteSpace(model) || model == SelectedModel || IsGenerating || IsVoiceInputBusy)
        {
            return;
        }
        // Unknown models are rejected only once the catalog is authoritative, using an exact
        // ordinal comparison. Before that, any non-blank name is accepted.
        if (hasAuthoritativeModelCatalog && !Models.Contains(model, StringComparer.Ordinal))
        {
            ErrorMessage = UiText.Get("Эта модель сейчас недоступна. Выберите другую.");
            return;
        }
        // The selection is updated optimistically, and previousModel is kept so every failure path
        // can roll it back.
        var previousModel = SelectedModel;
        SelectedModel = model;
        // With no active chat the choice stays local and no server call is made.
        if (ActiveChatId is null)
        {
            return;
        }
        if (CaptureActiveChatOwner() is not { } owner)
        {
            SelectedModel = previousModel;
            return;
        }
        ErrorMessage = null;
        using var busyOperation = BeginBusyOperation();
        try
        {
            // The server's returned chat is used as the source of truth, not the requested name.
            var updated = await backendApiClient.UpdateChatModelAsync(owner.ChatId, model, cancellationToken);
            if (!IsCurrentChatOwner(owner))
            {
                return;
            }
            // The list entry is replaced with a modified copy rather than mutated in place, so the
            // collection raises a replace notification. The session snapshot is then refreshed
            // from the updated list.
            if (Chats.FirstOrDefault(chat => chat.Id == updated.Id) is { } chat)
            {
                var chatIndex = Chats.IndexOf(chat);
                Chats[chatIndex] = chat with { Model = updated.Model };
                SynchronizeActiveSessionSnapshot();
            }
        }
        catch (ApiException exception)
        {
            if (IsCurrentChatOwner(owner))
            {
                SelectedModel = previousModel;
                // A validation_failed code is treated as an unavailable model, and every other API
                // error gets the generic formatted message.
                ErrorMessage = exception.Error?.Code == "validation_failed"
                    ? UiText.Get("Эта модель сейчас недоступна. Выберите другую.")
                    : FormatApiError(exception, "Не удалось выполнить действие. Попробуйте ещё раз.");
            }
        }
        catch (System.Net.Http.HttpRequestException exception)
        {
            if (IsCurrentChatOwner(owner))
            {
                SelectedModel = previousModel;
                ErrorMessage = FormatConnectionError(
                    exception,
                    UiText.Get("Не удалось изменить модель. Проверьте подключение к интернету и попробуйте ещё раз."));
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only for cancellation that did not come from the command's token, which is
            // reported as a timeout. Cancellation by the caller propagates without a rollback
            // message.
            if (IsCurrentChatOwner(owner))
            {
                SelectedModel = previousModel;
                ErrorMessage = UiText.Get("Изменение модели заняло слишком много времени. Попробуйте ещё раз.");
            }
        }
    }
    [RelayCommand]
    private async Task SelectChatAsync(ChatListItem? chat, CancellationToken cancellationToken)
    {
        // Selecting the chat that is already active does nothing.
        if (chat is null || chat.Id == ActiveChatId)
        {
            return;
        }
        var authenticationOwner = sessionContext.AuthenticationRevision;
        CancelVoiceInput();
        await CancelSettleAndInvalidateChatOperationsAsync();
        // The active chat is checked for emptiness and possibly deleted before switching, and only
        // after running operations have settled.
        await DeleteEmptyActiveChatAsync(cancellationToken);
        // Both awaits above can outlast a sign-out, so the revision is checked again before any
        // state changes.
        if (!IsCurrentAuthentication(authenticationOwner))
        {
            return;
        }
        ActiveChatId = chat.Id;
        TrackChatOpened();
        ActiveContextVersion = chat.ContextVersion;
        SelectedModel = chat.Model;
        // The session snapshot is updated after the active chat and model change, so it reflects
        // the newly selected chat.
        SynchronizeActiveSessionSnapshot();
        Messages.Clear();
        ErrorMessage = null;
        ChatStatus = UiText.Get("Загружаем сообщения…");
        if (CaptureActiveChatOwner() is not { } historyOwner)
        {
            return;
        }
        using var busyOperation = BeginBusyOperation();
        IsLoadingHistory = true;
        try
        {
            await SynchronizeHistoryAsync(historyOwner, cancellationToken);
            if (IsCurrentChatOwner(historyOwner))
            {
                ChatStatus = UiText.Get("Готов к отправке");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Переход прерван пользователем; актуальная история загрузится для нового владельца.
        }
        catch (Exception exception) when (exception is ApiException or System.Net.Http.HttpRequestException or OperationCanceledException)
        {
            // The flow mirrors OpenSessionAsync; only the log operation name differs.
            LogOperationFailure(logger, exception, "select-chat-history", historyOwner.SessionId, historyOwner.ChatId);
            if (IsCurrentChatOwner(historyOwner))
            {
                ErrorMessage = FormatHistoryLoadError(exception);
                ChatStatus = UiText.Get("Не удалось загрузить сообщения");
            }
        }
        finally
        {
            if (IsCurrentChatOwner(historyOwner))
            {
                IsLoadingHistory = false;
            }
        }
    }
    /// <summary>
    /// Runs fire-and-forget from HandleChatDesignChanged, and all of its failures are handled
    /// inside the method.
    /// </summary>
    private async Task RefreshSharedDesignMessagesAsync()
    {
        // A cheap check before waiting: it skips the gate entirely when the design belongs to a
        // different chat.
        if (CaptureActiveChatOwner() is not { } owner || ChatDesign?.ChatId != owner.ChatId)
        {
            return;
        }
        try
        {
            // The gate serializes refreshes. Ownership and the design chat are checked again after
            // the wait, because either may have changed while queued.
            await designHistoryGate.WaitAsync(productModuleToken);
            try
            {
                if (!IsCurrentChatOwner(owner) || ChatDesign?.ChatId != owner.ChatId)
                {
                    return;
                }
                // For example, chat c1 with generation g7 in status running and assistant message
                // m3 gives the stamp "c1:g7:running:m3". When nothing has changed, the stamp
                // matches and the fetch is skipped.
                var stamp = ChatDesign.Generation is { } refreshGeneration
                    ? $"{owner.ChatId}:{refreshGeneration.Id}:{refreshGeneration.Status}:{refreshGeneration.AssistantMessageId}"
                    : null;
                if (stamp is not null && stamp == refreshedDesignGeneration)
                {
                    return;
                }
                // The generation revision is captured before the fetch, so a stream that starts
                // during the request makes its result stale.
                var streamRevision = generationRevision;
                if (IsGenerating)
                {
                    return;
                }
                // Each fetch takes a new request number; if a later fetch has started by the time
                // this one returns, this one is discarded.
                var historyRevision = ++historyRequestVersion;
                var history = await backendApiClient.GetMessagesAsync(owner.ChatId, productModuleToken);
                if (!IsCurrentChatOwner(owner) || IsGenerating || streamRevision != generationRevision || historyRevision != historyRequestVersion)
                {
                    return;
                }
                // Once the server holds any messages for the chat, it is no longer treated as
                // provisional.
                if (history.Count > 0)
                {
                    provisionalChatIds.Remove(owner.ChatId);
                }
                MergeChatHistory(history);
                // The stamp is recorded only after a successful merge, so a failed or discarded
                // fetch will be retried on the next change.
                refreshedDesignGeneration = stamp;
                EnsureDesignPendingMessage();
                // A chat whose title still looks generated is renamed from the first user message
                // with non-blank content.
                if (Chats.FirstOrDefault(item => item.Id == owner.ChatId) is { } projectedChat
                    && history.FirstOrDefault(item => item.Role == "user" && !string.IsNullOrWhiteSpace(item.Content)) is { } firstMessage
                    && IsGeneratedChatTitle(projectedChat.Title))
                {
                    await RenameChatFromMessageAsync(owner, projectedChat, firstMessage.Content, productModuleToken);
                }
            }
            finally
            {
                // The gate is released in finally, so an exception or early return cannot leave
                // later refreshes blocked.
                designHistoryGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (IsDesignOperationError(exception))
        {
            // История чата остаётся доступной; ошибка относится только к обновлению схемы.
            if (IsCurrentChatOwner(owner))
            {
                // Only the current owner sees the error; the log entry is written regardless.
                ErrorMessage = FormatHistoryLoadError(exception);
            }
            LogOperationFailure(logger, exception, "design-chat-history", owner.SessionId, owner.ChatId);
        }
    }
    /// <summary>
    /// Reconciles placeholder messages with the current design generation, and does nothing unless
    /// the design belongs to the active chat.
    /// </summary>
    private void EnsureDesignPendingMessage()
    {
        if (ChatDesign is null || ChatDesign.ChatId != ActiveChatId)
        {
            return;
        }
        var generation = ChatDesign.Generation;
        // Сирота только брошенной и уже неактуальной отправки. Оповещение видно владельцу
        // контроллера ещё до транспорта, когда серверной истории и id генерации нет:
        // удаление там уносило новый текстовый плейсхолдер обычной отправки чата.
        var orphanedPendingMessages = Messages
            .Where(item => item.IsPending && (generation is null || generation.IsTerminal || item.DesignGenerationId != generation.Id))
            .ToArray();
        // Example: with g7 running, a pending message tagged g5 is removed. If the generation is
        // null or terminal, every pending message is removed.
        foreach (var orphanedPendingMessage in orphanedPendingMessages)
        {
            Messages.Remove(orphanedPendingMessage);
        }
        // A placeholder is added only for a live generation that has no assistant message yet,
        // matched either by generation id or by the server id of its assistant message.
        if (generation is null
            || generation.IsTerminal
            || Messages.Any(item => item.IsAssistant
                && (item.DesignGenerationId == generation.Id
                    || (item.ServerId is not null && item.ServerId == generation.AssistantMessageId))))
        {
            return;
        }
        // The placeholder is an empty assistant message in system_design mode, carrying the
        // generation's ids so the later server message can be matched to it and replace it.
        Messages.Add(new ChatMessage(
            "RallaLio AI",
            string.Empty,
            true,
            generation.AssistantMessageId,
            "system_design",
            generation.DocumentId,
            generation.Id)
        {
            IsPending = true,
            AnimateTextChanges = true,
        });
    }
    /// <summary>
    /// Existing messages are indexed by server id, and the first one wins when an id repeats.
    /// Messages without a server id are never reused.
    /// </summary>
    private void MergeChatHistory(IReadOnlyList<MessageDto> history)
    {
        // Серверная история консистентна сама по себе: её объекты только переупорядочиваются
        // и обновляются из неё же.
        var existing = Messages
            .Where(item => item.ServerId is not null)
            .GroupBy(item => item.ServerId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var retained = new List<ChatMessage>();
        // Repeated ids in the history are collapsed. An existing object is reused unless its
        // assistant flag disagrees with the server role, in which case it is rebuilt.
        foreach (var message in history.DistinctBy(item => item.Id))
        {
            if (!existing.TryGetValue(message.Id, out var chatMessage) || chatMessage.IsAssistant != (message.Role == "assistant"))
            {
                chatMessage = new ChatMessage(
                    message.Role == "assistant" ? "RallaLio AI" : UiText.Get("Вы"),
                    message.Content,
                    message.Role == "assistant",
                    message.Id,
                    message.Mode,
                    message.DesignDocumentId,
                    message.DesignGenerationId)
                {
                    AnimateTextChanges = message.Role == "assistant"
                        && message.DesignGenerationId is not null
                        && message.DesignGenerationId == designGenerationToReveal,
                };
            }
            // Reused objects take the server text and lose their pending flag, so a placeholder
            // matched by server id becomes the final message.
            chatMessage.Text = message.Content;
            chatMessage.IsPending = false;
            retained.Add(chatMessage);
            // The reveal marker is cleared once non-blank assistant content arrives for that
            // generation, so animation applies only to that one answer.
            if (message.Role == "assistant"
                && message.DesignGenerationId == designGenerationToReveal
                && !string.IsNullOrWhiteSpace(message.Content))
            {
                designGenerationToReveal = null;
            }
        }
        // Reorders in place to limit UI churn. Example: Messages [A,B,X] with retained [B,A]
        // becomes [B,A,X] after Move(1,0); the trim below then removes X.
        for (var index = 0; index < retained.Count; index++)
        {
            if (index < Messages.Count && ReferenceEquals(Messages[index], retained[index]))
            {
                continue;
            }
            var currentIndex = Messages.IndexOf(retained[index]);
            if (currentIndex >= 0)
            {
                Messages.Move(currentIndex, index);
            }
            else
            {
                Messages.Insert(index, retained[index]);
            }
        }
        // Anything left past the retained count is dropped, including local messages without a
        // server id, which always end up at the tail.
        while (Messages.Count > retained.Count)
        {
            Messages.RemoveAt(Messages.Count - 1);
        }
        // Trimming may remove a live generation's placeholder, so it is re-created here if still
        // needed.
        EnsureDesignPendingMessage();
    }
    /// <summary>
    /// Does nothing when there is no design. Store failures are shown only while the owner is
    /// current, and are not rethrown.
    /// </summary>
    private async Task AcknowledgeDesignContextClearedAsync(ChatStateOwner owner)
    {
        if (ChatDesign is null)
        {
            return;
        }
        try
        {
            await ChatDesign.Store.AcknowledgeChatContextClearedAsync(owner.ChatId, productModuleToken);
        }
        catch (Exception exception) when (IsDesignOperationError(exception))
        {
            if (IsCurrentChatOwner(owner))
            {
                ErrorMessage = UiText.Get("Контекст очищен, но пока не удалось обновить схему. Проверьте соединение.");
            }
        }
    }
    /// <summary>
    /// Clearing the stamp ensures the next design change refreshes history instead of matching an
    /// old stamp.
    /// </summary>
    private async Task RefreshDesignAfterContextClearAsync(ChatStateOwner owner, CancellationToken token)
    {
        if (ChatDesign?.ChatId != owner.ChatId)
        {
            return;
        }
        refreshedDesignGeneration = null;
        // Новый контекст делает старую схему и любую неудачную инициализацию устаревшими.
        // Повторим безопасное чтение, чтобы пустая новая схема заменила прежнюю.
        await InitializeCurrentChatDesignAsync(false, token);
    }
    /// <summary>
    /// The event may be raised off the UI thread; in that case the handler re-posts itself and
    /// returns.
    /// </summary>
    private void HandleChatDesignChanged(object? sender, EventArgs args)
    {
        // After the product module's lifetime is cancelled, events are ignored entirely.
        if (productModuleLifetime.IsCancellationRequested)
        {
            return;
        }
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => HandleChatDesignChanged(sender, args));
            return;
        }
        // Design state bindings are notified even when the design belongs to a different chat;
        // only the handling below is limited to the active chat.
        NotifyChatDesignState();
        if (ChatDesign is null || ChatDesign.ChatId != ActiveChatId)
        {
            return;
        }
        // A running generation, or a terminal one observed while a submit is still in progress, is
        // marked so its answer text animates when it arrives.
        if (ChatDesign.Generation is { } activeDesignGeneration
            && (!activeDesignGeneration.IsTerminal || IsDesignSubmitting))
        {
            designGenerationToReveal = activeDesignGeneration.Id;
        }
        if (ChatDesign.RequiresSubscription)
        {
            // Счётчик AI-запросов бесплатного плана закончился — это самостоятельное
            // событие с понятными действиями и независимым отсчётом, его нельзя
            // скрыть за локальной ошибкой схемы.
            ErrorMessage = ClientErrorPresenter.SubscriptionRequiredMessage;
        }
        // The error code is read from the JSON "code" property, and a missing code gets the
        // generic message. Because this assignment comes later, it overrides the subscription
        // message set just above.
        if (ChatDesign.Generation is { IsTerminal: true, Error: { } designError })
        {
            var code = designError.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : null;
            ErrorMessage = code switch
            {
                // Пользовательская отмена: ответ не нужен, ошибка в чате вводит в заблуждение.
                "design_generation_cancelled" => null,
                "design_context_cleared" => null,
                "design_provider_timeout" or "design_generation_expired" => UiText.Get("AI не успел подготовить ответ. Можно отправить новый запрос."),
                "design_provider_unavailable" => UiText.Get("AI временно недоступен. Попробуйте позже; схема сохранена."),
                "design_revision_conflict" => UiText.Get("Схема изменилась во время ответа. Ваши изменения сохранены; можно отправить новый запрос."),
                "design_context_too_large" => UiText.Get("Описание слишком большое. Сократите требования или начните новый контекст."),
                "design_attachment_unavailable" => UiText.Get("Изображение недоступно. Прикрепите его заново и повторите запрос."),
                "session_not_active" => UiText.Get("Сессия завершена. Схема доступна только для просмотра."),
                _ => UiText.Get("Не удалось подготовить ответ по схеме. Попробуйте изменить запрос."),
            };
        }
        // Создание схемы обновляет ту же серверную беседу, что показана в чате; без
        // перезагрузки сообщений собеседование не узнает о новом сохранённом намерении.
        if (ChatDesign.HasDocument && ActiveChatId is { } activeChatId)
        {
            // Once a document exists, the chat stops being treated as provisional.
            _ = provisionalChatIds.Remove(activeChatId);
        }
        EnsureDesignPendingMessage();
        // The refresh runs only while the design window is visible, and only when the observed
        // stamp differs from the last refreshed one. It is fire-and-forget.
        if (designWindowVisible
            && ChatDesign.Generation is { } observedGeneration
            && refreshedDesignGeneration != $"{ActiveChatId}:{observedGeneration.Id}:{observedGeneration.Status}:{observedGeneration.AssistantMessageId}")
        {
            _ = RefreshSharedDesignMessagesAsync();
        }
    }

    /// <summary>
    /// The set of exception types treated as recoverable design failures; the catch filters use it,
    /// so other exception types propagate.
    /// </summary>
    private static bool IsDesignOperationError(Exception exception) => exception is ApiException
        or System.Net.Http.HttpRequestException
        or OperationCanceledException
        or ArgumentException
        or InvalidOperationException
        or System.IO.IOException
        or UnauthorizedAccessException
        or JsonException
        or System.ComponentModel.Win32Exception
        or System.Security.Cryptography.CryptographicException
        or FormatException;

    /// <summary>
    /// Checks status 402 and 401 first, then the API error code, then other status codes. For
    /// example, a 404 carrying design_revision_conflict gets the conflict message, because codes
    /// are checked before 404.
    /// </summary>
    private static string FormatDesignOperationError(Exception exception)
    {
        return exception is ApiException apiException
            ? apiException.StatusCode switch
            {
                402 => ClientErrorPresenter.SubscriptionRequiredMessage,
                401 => UiText.Get("Время входа истекло. Войдите снова."),
                _ => apiException.Error?.Code switch
                {
                    "email_not_verified" => UiText.Get("Подтвердите адрес электронной почты, чтобы открыть схему."),
                    "design_revision_conflict" => UiText.Get("Схема изменилась. Ваш черновик сохранён; выберите, какую версию продолжить редактировать."),
                    "design_generation_in_progress" => UiText.Get("В этом чате уже готовится ответ. Восстанавливаем его состояние."),
                    "session_not_active" => UiText.Get("Сессия завершена. Схема доступна только для просмотра."),
                    _ => apiException.StatusCode switch
                    {
                        404 => UiText.Get("Схема пока недоступна. Попробуйте открыть её позже."),
                        503 => UiText.Get("AI для схем временно недоступен. Схема сохранена, её можно редактировать вручную."),
                        429 => UiText.Get("Слишком много запросов. Подождите немного и повторите проверку."),
                        413 or 422 => UiText.Get("Проверьте запрос и размер вложений. Возможно, нужно сократить описание."),
                        _ => UiText.Get("Не удалось завершить действие. Проверьте соединение; сохранённый запрос можно проверить или повторить."),
                    },
                },
            }
            : exception is ArgumentException argument
                ? UiText.Relocalize(argument.Message)
                : UiText.Get("Не удалось завершить действие. Проверьте соединение; сохранённый запрос можно проверить или повторить.");
    }
}
