/*
 * Sends a chat message and streams the AI reply, and also handles stopping generation,
 * invalidating chat operations, cancelling voice input, clearing chat context and capturing the
 * screen. SendMessageContentAsync snapshots the active chat as an owner and may wait for
 * screenshot uploads and rename a generated chat title. It then adds the user message and an empty
 * assistant placeholder and reads server-sent events, rendering the text at a throttled rate.
 * Revision counters (generationRevision, chatStateRevision, voiceInputRevision,
 * screenshotCaptureRevision) stamp each operation, so a stale one that finishes late leaves the UI
 * alone. Sends share generationCancellation, activeGenerationCompletion and activeGenerationOwner,
 * and each send clears these in its finally block only while they still belong to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application.Common;
using RallaLio.Application.Analytics;
using RallaLio.Application.Contracts;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.Markdown;
using Microsoft.Extensions.Options;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed partial class ChatViewModel : LocalizedObservableObject, IDisposable
{
    /// <summary>
    /// Returns true only if the stream ended with a completed event and no error event, was not
    /// cancelled, and the captured chat is still active. It also returns true once the system
    /// design path has run. It returns false early when the given session and chat are not the
    /// active ones, or when design generation or loading is in progress.
    /// </summary>
    async Task<bool> SendMessageContentAsync(
        string sessionId,
        string chatId,
        string content,
        bool clearTypedDraft,
        string? inputMode = null,
        Action? onContentPresented = null,
        PerformanceAttempt? voicePerformance = null,
        bool automaticVoice = false,
        CancellationToken cancellationToken = default)
    {
        // Session and chat ids are compared ordinally with the active chat's ids, so a request
        // aimed at a chat the user has since left sends nothing.
        if (CaptureActiveChatOwner() is not { } chatOwner || !string.Equals(chatOwner.SessionId, sessionId, StringComparison.Ordinal) || !string.Equals(chatOwner.ChatId, chatId, StringComparison.Ordinal))
            return false;
        // Manual sends in system design mode go to the design flow, and that path reports true
        // whatever its outcome; automatic voice sends skip it and continue here.
        if (IsSystemDesignMode && !automaticVoice)
        {
            await SendSystemDesignMessageAsync(chatOwner, content, clearTypedDraft);
            return true;
        }
        if (IsDesignGenerating || IsDesignLoading) return false;

        // The input label is "screenshot" when the send is not automatic and attachments are
        // pending, else "voice" for voice input mode, else "text". A voice send with one pending
        // screenshot is labelled "screenshot".
        var performance = BeginPerformanceAttempt(
            PerformanceAttemptKind.AiResponse,
            !automaticVoice && PendingAttachments.Count > 0 ? "screenshot" : inputMode == "voice" ? "voice" : "text");
        // Incrementing generationRevision makes every GenerationOwner captured earlier stale, so
        // an older send in flight stops updating messages and status.
        var generationOwner = new GenerationOwner(chatOwner, ++generationRevision);
        using var busyOperation = BeginBusyOperation();
        IsGenerating = true;
        ChatStatus = UiText.Get("AI формирует ответ…");
        // RunContinuationsAsynchronously stops code awaiting activeGenerationCompletion from
        // running inline inside this method's finally block when TrySetResult is called.
        var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        activeGenerationCompletion = completionSource.Task;
        activeGenerationOwner = generationOwner;
        // The previous send's source is cancelled here, so a send it belonged to stops streaming;
        // that send disposes its own source in its finally.
        generationCancellation?.Cancel();
        // Linking to the caller's token lets either the caller or StopGeneration, which cancels
        // generationCancellation, end this stream.
        var streamCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        generationCancellation = streamCancellation;
        var streamToken = streamCancellation.Token;
        ChatMessage? assistant = null;
        ChatMessage? userMessage = null;
        var accumulated = new System.Text.StringBuilder();
        var streamDuration = Stopwatch.StartNew();
        var renderThrottle = Stopwatch.StartNew();
        CancellationTokenSource? scheduledRender = null;
        var hasPendingRender = false;
        var streamCompleted = false;
        var streamFailed = false;
        var draftKey = new ChatDraftKey(sessionId, chatId);
        // The draft object captured here is compared by reference in finally to tell whether the
        // same draft still exists for this chat.
        chatDrafts.TryGetValue(draftKey, out var sendingDraft);
        // Automatic voice sends carry no attachments. Other sends detach the pending ones from the
        // draft, and the finally block later either disposes them or puts them back.
        var detachedAttachments = automaticVoice ? [] : DetachSentAttachments(draftKey, GetPendingAttachmentIds(draftKey));
        var attachmentIds = Array.Empty<string>();
        var attachmentsAccepted = false;
        var typedDraftWasCleared = false;
        var shouldRestoreTypedDraft = false;
        var streamRequested = false;
        RequestOperationContext? requestOperation = null;
        string? requestFingerprint = null;
        string? assistantMessageId = null;
        var conflictingMessageIds = false;
        var answerEligibleForPresentation = false;
        LogStreamStarted(logger, sessionId, chatId, detachedAttachments.Count);

        // Formats the whole accumulated text through LatexPreviewFormatter and writes it to the
        // assistant message. It clears the pending flag and restarts the throttle, so the next
        // interval is measured from this render.
        void PublishMessageText(bool immediate)
        {
            hasPendingRender = false;
            renderThrottle.Restart();
            var (preview, _) = LatexPreviewFormatter.Format(accumulated.ToString());
            UpdateMessageText(assistant, preview);
        }

        // Schedules at most one delayed render at a time. The wait is StreamRenderInterval minus
        // the time since the last render, but never under 1 ms. With a 100 ms interval and 30 ms
        // already passed, it waits 70 ms.
        void RequestMessageTextRender()
        {
            if (scheduledRender is { IsCancellationRequested: false }) return;
            var elapsed = (int)renderThrottle.Elapsed.TotalMilliseconds;
            var remaining = Math.Max(1, (int)StreamRenderInterval.TotalMilliseconds - elapsed);
            var render = scheduledRender = new CancellationTokenSource();
            _ = UiDispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(remaining, CancellationToken.None);
                // If DisposeScheduledRender cancelled this render during the delay, the callback
                // ends here without rendering.
                render.Token.ThrowIfCancellationRequested();
                // Once fired, this render no longer counts as pending, so later deltas can schedule
                // the next one.
                render.Cancel();
                // Skips the render if a newer schedule has replaced this one, or if a direct
                // publish already showed the pending text.
                if (!ReferenceEquals(scheduledRender, render) || !hasPendingRender) return;
                PublishMessageText(false);
            });
        }

        void DisposeScheduledRender()
        {
            scheduledRender?.Cancel();
            scheduledRender?.Dispose();
            scheduledRender = null;
        }

        // Every await inside this block is followed by an owner check, so a chat switch, sign-out
        // or newer send turns into a cancellation rather than writing into the wrong chat.
        try
        {
            EnsureCurrentGenerationOwner(generationOwner, streamCancellation);
            // The draft is cleared early only when the composer still shows this chat's draft and
            // its trimmed text equals the content being sent.
            if (detachedAttachments.Any(preview => preview.IsUploading || preview.HasUploadError))
            {
                ChatStatus = UiText.Get("Отправляем сообщение…");
                if (clearTypedDraft
                    && activeDraftKey is { } currentDraftKey
                    && currentDraftKey == draftKey
                    && MessageText.Trim() == content)
                {
                    MessageText = string.Empty;
                    typedDraftWasCleared = true;
                }
                // If this wait returns false, the send stops before any message is added and asks
                // for the draft to be restored.
                var allUploadsCompleted = await WaitForScreenshotUploadsAsync(
                    detachedAttachments,
                    streamToken);
                EnsureCurrentGenerationOwner(generationOwner, streamCancellation);
                if (!allUploadsCompleted)
                {
                    shouldRestoreTypedDraft = true;
                    if (!clearTypedDraft && !automaticVoice)
                    {
                        // For sends that are neither from the typed draft nor automatic, the
                        // content is put back through RestoreVoiceDraftAfterFailedUpload.
                        RestoreVoiceDraftAfterFailedUpload(draftKey, content);
                    }
                    // The ??= keeps any more specific error that was set while the uploads ran.
                    ErrorMessage ??= UiText.Get("Изображение не загрузилось. Повторите загрузку на миниатюре и отправьте сообщение ещё раз.");
                    ChatStatus = UiText.Get("Не удалось загрузить изображение");
                    return false;
                }
                EnsureCurrentGenerationOwner(generationOwner, streamCancellation);
            }
            attachmentIds = detachedAttachments.Select(preview => preview.Id).ToArray();

            ChatStatus = UiText.Get("AI формирует ответ…");
            // The first message in a chat that still has a generated title renames it. Content
            // over 32 characters is cut to its first 32 characters plus "…", which gives 33
            // characters for a 40-character message.
            var sendingChat = Chats.FirstOrDefault(chat => chat.Id == chatId);
            if (sendingChat is not null
                && IsGeneratedChatTitle(sendingChat.Title)
                && Messages.Count == 0
                && !string.IsNullOrWhiteSpace(content))
            {
                var title = content.Length <= 32 ? content : content[..32] + "…";
                // A failed rename never blocks the send. ApiException is ignored, and HTTP errors
                // and cancellations are logged. A cancellation swallowed here is raised again by
                // the token check right after this block.
                try
                {
                    var updated = await backendApiClient.UpdateChatTitleAsync(chatId, title, streamToken);
                    EnsureCurrentGenerationOwner(generationOwner, streamCancellation);
                    var currentItem = Chats
                        .FirstOrDefault(item => string.Equals(item.Id, updated.Id, StringComparison.Ordinal));
                    var currentIndex = currentItem is null ? -1 : Chats.IndexOf(currentItem);
                    if (currentIndex >= 0)
                    {
                        // The item is replaced with the server's values, and the last argument
                        // marks it as the active chat when its id matches this chat.
                        Chats[currentIndex] = new ChatListItem(
                            updated.Id,
                            updated.Title,
                            updated.Model,
                            updated.ContextVersion,
                            updated.Id == chatId);
                        SynchronizeActiveSessionSnapshot();
                    }
                }
                catch (ApiException)
                {
                }
                catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
                {
                    LogOperationFailure(logger, ex, "rename-chat-before-send", sessionId, chatId);
                }
            }

            streamToken.ThrowIfCancellationRequested();
            EnsureCurrentGenerationOwner(generationOwner, streamCancellation);
            // The user message is shown before the request starts, and onContentPresented runs
            // only after it is in Messages.
            userMessage = new ChatMessage(UiText.Get("Вы"), content);
            ObservePerformanceMessage(userMessage, voicePerformance);
            Messages.Add(userMessage);
            onContentPresented?.Invoke();
            // Clears the typed draft here for sends that did not clear it while waiting for
            // uploads; it applies only if the composer still holds the same text for this chat.
            if (clearTypedDraft
                && activeDraftKey is { } unchangedDraftKey
                && unchangedDraftKey == draftKey
                && string.Equals(MessageText.Trim(), content, StringComparison.Ordinal))
            {
                MessageText = string.Empty;
                typedDraftWasCleared = true;
            }
            // The assistant placeholder starts empty, and RemoveEmptyAssistantPlaceholder drops it
            // on every failure path where no text arrived.
            assistant = new ChatMessage("RallaLio AI", string.Empty, true) { AnimateTextChanges = true };
            ObservePerformanceMessage(assistant, performance);
            Messages.Add(assistant);
            // An operation context exists only with ActivationV2Enabled or for automatic voice.
            // Automatic sends get a fresh id with Automatic origin, others are built from the
            // chat, a content fingerprint and the input mode. Analytics events are tracked only
            // under the flag.
            if (ActivationV2Enabled || automaticVoice)
            {
                requestFingerprint = CreateRequestFingerprint(content, attachmentIds);
                requestOperation = automaticVoice
                    ? new(Guid.NewGuid(), InputOrigin.Automatic)
                    : CreateAiOperation(chatId, requestFingerprint, inputMode);
                requestOperation = ObservePerformanceOperation(requestOperation, performance, sessionId, chatId);
                if (ActivationV2Enabled)
                    analytics?.Track(AnalyticsEventFactory.AiRequestSent(
                        requestOperation,
                        sessionId,
                        chatId));
            }
            // From here on the server may hold the message, so failures reconcile history instead
            // of treating the send as never made.
            streamRequested = true;
            provisionalChatIds.Remove(chatId);

            // The overload that takes the operation context is used only when one was created;
            // blank content is sent as null.
            var stream = requestOperation is null
                ? backendApiClient.StreamMessageAsync(
                    chatId,
                    string.IsNullOrWhiteSpace(content) ? null : content,
                    attachmentIds,
                    streamToken)
                : backendApiClient.StreamMessageAsync(
                    chatId,
                    string.IsNullOrWhiteSpace(content) ? null : content,
                    attachmentIds,
                    requestOperation,
                    streamToken);
            await foreach (var sseEvent in stream)
            {
                streamToken.ThrowIfCancellationRequested();
                EnsureCurrentGenerationOwner(generationOwner, streamCancellation);
                // Started and completed events may carry the assistant message id. Two different
                // ids set conflictingMessageIds for good, which later blocks answer registration
                // and ServerId.
                if (sseEvent.Event is "started" or "completed"
                    && ReadStreamMessageId(sseEvent.Data) is { } streamMessageId)
                {
                    conflictingMessageIds |= assistantMessageId is not null && assistantMessageId != streamMessageId;
                    assistantMessageId = streamMessageId;
                }
                if (sseEvent.Event == "delta")
                {
                    using var delta = JsonDocument.Parse(sseEvent.Data);
                    // The first delta renders at once so text appears without waiting. Later
                    // deltas render directly once the interval has passed, and otherwise schedule
                    // one delayed render.
                    var shouldRenderImmediately = accumulated.Length == 0;
                    accumulated.Append(delta.RootElement.GetProperty("text").GetString());
                    hasPendingRender = true;
                    if (shouldRenderImmediately || renderThrottle.Elapsed >= StreamRenderInterval)
                        PublishMessageText(false);
                    else
                        RequestMessageTextRender();
                }
                else if (sseEvent.Event == "completed")
                {
                    streamCompleted = true;
                    PublishMessageText(true);
                }
                else if (sseEvent.Event == "error")
                {
                    using var error = JsonDocument.Parse(sseEvent.Data);
                    var code = error.RootElement.GetProperty("code").GetString();
                    ErrorMessage = ClientErrorPresenter.FormatErrorCode(code, UiText.Get("Не удалось получить ответ. Попробуйте ещё раз."));
                    streamFailed = true;
                }
            }
            streamToken.ThrowIfCancellationRequested();
            EnsureCurrentGenerationOwner(generationOwner, streamCancellation);
            // A final publish shows any text still held back by the throttle.
            if (assistant is not null && accumulated.Length > 0)
                PublishMessageText(true);
            // A stream that ended without a completed event, or with an error event, counts as
            // failed. History is reconciled, the empty placeholder is removed, and an error
            // event's message is kept over the generic one.
            if (!streamCompleted || streamFailed)
            {
                shouldRestoreTypedDraft = true;
                QueueHistoryReconciliation(generationOwner);
                if (!streamFailed)
                    ErrorMessage = UiText.Get("Ответ прервался. Попробуйте ещё раз.");
                RemoveEmptyAssistantPlaceholder(assistant);
                ChatStatus = UiText.Get("Ответ прервался");
                return false;
            }
            ChatStatus = UiText.Get("Ответ получен");
            // Accepted attachments are disposed in finally rather than restored to the draft.
            attachmentsAccepted = true;
            // The answer is registered, and ServerId is set, only when an operation exists,
            // exactly one message id was seen and the reply has non-blank text.
            if (requestOperation is not null && assistant is not null
                && assistantMessageId is not null && !conflictingMessageIds
                && !string.IsNullOrWhiteSpace(assistant.Text))
            {
                analytics?.RegisterCompletedAnswer(new CompletedAnswerMetadata(
                    requestOperation.OperationId,
                    assistantMessageId,
                    chatId,
                    sessionId,
                    DateTimeOffset.UtcNow,
                    requestOperation.PreviousOperationId,
                    requestOperation.InputOrigin));
                assistant.ServerId = assistantMessageId;
                answerEligibleForPresentation = true;
            }
        }
        catch (OperationCanceledException) when (streamToken.IsCancellationRequested)
        {
            // Cancelled before the request was issued, so the content was never sent and is handed
            // back to the user.
            if (!streamRequested)
            {
                shouldRestoreTypedDraft = true;
                if (!clearTypedDraft && !automaticVoice && IsCurrentAuthentication(chatOwner.AuthenticationRevision))
                {
                    RestoreVoiceDraftAfterFailedUpload(draftKey, content);
                }
            }
            // Only the still-current owner shows partial text and the stopped status; automatic
            // voice cancellations leave ErrorMessage and ChatStatus as they are.
            if (IsCurrentGenerationOwner(generationOwner))
            {
                PublishMessageText(true);
                if (streamRequested)
                    QueueHistoryReconciliation(generationOwner);
                RemoveEmptyAssistantPlaceholder(assistant);
                if (!automaticVoice)
                {
                    ErrorMessage = null;
                    ChatStatus = UiText.Get("Генерация остановлена");
                }
            }
        }
        catch (OperationCanceledException timeoutException)
        {
            shouldRestoreTypedDraft = true;
            LogOperationFailure(logger, timeoutException, "chat-stream-timeout", sessionId, chatId);
            if (IsCurrentGenerationOwner(generationOwner))
            {
                RemoveEmptyAssistantPlaceholder(assistant);
                ErrorMessage = UiText.Get("Ответ не успел загрузиться. Проверьте соединение и попробуйте ещё раз.");
                QueueHistoryReconciliation(generationOwner);
            }
        }
        catch (ApiException ex)
        {
            shouldRestoreTypedDraft = true;
            if (IsCurrentGenerationOwner(generationOwner))
            {
                // For automatic voice, a server retry-after delay postpones further automatic
                // transcription.
                if (automaticVoice && ex.RetryAfter is { } retryAfter)
                    automaticTranscriptionRateLimiter.DeferFor(retryAfter);
                RemoveEmptyAssistantPlaceholder(assistant);
                // If no reply text arrived, a manual send's user message is removed too. History
                // is not reconciled for status 429.
                if (!automaticVoice && accumulated.Length == 0 && userMessage is not null) RemoveMessage(userMessage);
                ErrorMessage = errors.FormatApiError(ex, "Не удалось выполнить действие. Попробуйте ещё раз.", "send_message", requestOperation);
                if (ex.StatusCode != 429)
                    QueueHistoryReconciliation(generationOwner);
            }
        }
        catch (HttpRequestException ex)
        {
            shouldRestoreTypedDraft = true;
            if (IsCurrentGenerationOwner(generationOwner))
            {
                RemoveEmptyAssistantPlaceholder(assistant);
                ErrorMessage = errors.FormatConnectionError(
                    ex,
                    UiText.Get("Ответ прервался из-за проблем с соединением. Проверьте интернет и попробуйте ещё раз."),
                    "send_message",
                    false,
                    requestOperation);
                QueueHistoryReconciliation(generationOwner);
            }
        }
        catch (JsonException jsonException)
        {
            shouldRestoreTypedDraft = true;
            LogOperationFailure(logger, jsonException, "parse-chat-stream", sessionId, chatId);
            if (IsCurrentGenerationOwner(generationOwner))
            {
                RemoveEmptyAssistantPlaceholder(assistant);
                ErrorMessage = UiText.Get("Ответ пришёл в неожиданном формате. Попробуйте отправить запрос ещё раз.");
                QueueHistoryReconciliation(generationOwner);
            }
        }
        finally
        {
            // Cleanup runs for every outcome, including the early returns, and ends by completing
            // completionSource so waiters resume only after all of it.
            DisposeScheduledRender();
            if (!streamRequested)
                performance?.Suppress();
            // Manual operations record their outcome only while the same authentication is still
            // in effect.
            if (!automaticVoice && requestOperation is not null && requestFingerprint is not null
                && IsCurrentAuthentication(chatOwner.AuthenticationRevision))
                RememberAiOutcome(
                    chatId,
                    requestOperation,
                    requestFingerprint,
                    answerEligibleForPresentation);
            // True only under the same authentication and when the draft stored for this chat is
            // the very object captured at the start. After a sign-out or a replaced draft,
            // attachments are disposed instead of restored.
            var draftMatchesSession = IsCurrentAuthentication(chatOwner.AuthenticationRevision)
                && sendingDraft is not null
                && chatDrafts.TryGetValue(draftKey, out var currentDraft)
                && ReferenceEquals(currentDraft, sendingDraft);
            if (attachmentsAccepted || !draftMatchesSession)
            {
                DisposeAttachments(detachedAttachments);
            }
            else
            {
                RestoreDetachedAttachments(draftKey, detachedAttachments);
            }
            // The typed text is restored only if this send cleared it, a failure asked for it, and
            // the draft still matches.
            if (typedDraftWasCleared
                && shouldRestoreTypedDraft
                && draftMatchesSession)
            {
                RestoreTypedDraftAfterFailedSend(
                    draftKey,
                    content
                );
            }
            // A newer send may have replaced generationCancellation. In that case IsGenerating and
            // the field belong to it and are not touched.
            if (ReferenceEquals(
                generationCancellation,
                streamCancellation))
            {
                IsGenerating = false;
                generationCancellation = null;
            }
            // Each send disposes its own linked source, even when a newer send owns
            // generationCancellation.
            streamCancellation.Dispose();
            // The completion task and owner are cleared only while they still belong to this send.
            if (ReferenceEquals(
                activeGenerationCompletion,
                completionSource.Task))
            {
                activeGenerationCompletion = null;
            }
            if (activeGenerationOwner == generationOwner)
            {
                activeGenerationOwner = null;
            }
            // Status switches to the failure text only for a manual send whose owner is current
            // and which left an error.
            if (!automaticVoice
                && IsCurrentGenerationOwner(generationOwner)
                && ErrorMessage is not null)
            {
                ChatStatus = UiText.Get("Не удалось получить ответ");
            }
            streamDuration.Stop();
            LogStreamFinished(
                logger,
                sessionId,
                chatId,
                streamCompleted && !streamFailed,
                streamDuration.ElapsedMilliseconds);
            completionSource.TrySetResult(true);
        }
        // A completed stream still returns false if the user switched chats or signed out
        // meanwhile.
        return streamCompleted && !streamFailed && !streamToken.IsCancellationRequested && IsCurrentChatOwner(chatOwner);
    }

    /// <summary>
    /// Cancels automatic listening, then stops only one thing, in this order: design generation,
    /// design submission, or chat generation.
    /// </summary>
    [RelayCommand]
    internal void StopGeneration()
    {
        CancelAutomaticListening();
        if (IsDesignGenerating)
        {
            _ = StopDesignGenerationAsync();
            return;
        }
        if (IsDesignSubmitting)
        {
            designSubmissionCancellation?.Cancel();
            return;
        }
        generationCancellation?.Cancel();
    }

    /// <summary>
    /// Returns null when disposed or when no chat is active. The snapshot records both revisions,
    /// and a missing session id becomes an empty string.
    /// </summary>
    ChatStateOwner? CaptureActiveChatOwner() =>
        disposed || ActiveChatId is not { } chatId
            ? null
            : new ChatStateOwner(ActiveSessionId ?? string.Empty, chatId, chatStateRevision, sessionContext.AuthenticationRevision);

    /// <summary>
    /// Stale if chat state was invalidated, authentication changed, or the active session or chat
    /// differs.
    /// </summary>
    bool IsCurrentChatOwner(ChatStateOwner owner) =>
        owner.Revision == chatStateRevision &&
        IsCurrentAuthentication(owner.AuthenticationRevision) &&
        string.Equals(owner.SessionId, ActiveSessionId ?? string.Empty, StringComparison.Ordinal) &&
        string.Equals(owner.ChatId, ActiveChatId, StringComparison.Ordinal);

    /// <summary>
    /// A generation owner also goes stale when any newer send increments generationRevision.
    /// </summary>
    bool IsCurrentGenerationOwner(GenerationOwner owner) =>
        owner.Revision == generationRevision && IsCurrentChatOwner(owner.Chat);

    /// <summary>
    /// Cancels its own source before throwing, so the exception reaches the catch filtered on
    /// streamToken.IsCancellationRequested.
    /// </summary>
    void EnsureCurrentGenerationOwner(GenerationOwner owner, CancellationTokenSource streamCancellation)
    {
        if (IsCurrentGenerationOwner(owner)) return;
        streamCancellation.Cancel();
        throw new OperationCanceledException(streamCancellation.Token);
    }

    /// <summary>
    /// Reads the completion before cancelling, then waits so the send's finally block finishes, and
    /// only then increments both revisions. Any owner captured earlier becomes stale, and later
    /// sends see fresh state.
    /// </summary>
    internal async Task CancelSettleAndInvalidateChatOperationsAsync()
    {
        CancelAutomaticListening();
        var completion = activeGenerationCompletion;
        generationCancellation?.Cancel();
        if (completion is not null) await completion;
        generationRevision++;
        chatStateRevision++;
    }

    /// <summary>
    /// The cancellation telemetry is reported even when nothing is active. Otherwise it increments
    /// voiceInputRevision so IsCurrentVoiceInput rejects pending results, resets the state to Idle,
    /// then cancels the capture and stops the session.
    /// </summary>
    internal void CancelVoiceInput(bool userCanceled = false)
    {
        CancelAutomaticListening();
        FailVoiceTelemetry(
            activeVoiceTelemetry,
            "voice_input_cancelled",
            userCanceled ? "user_back" : "user_closed",
            "user_cancelled");
        if (voiceInputCancellation is null && activeVoiceCaptureSession is null && CurrentVoiceInputState == VoiceInputState.Idle)
            return;
        voiceInputRevision++;
        CurrentVoiceInputState = VoiceInputState.Idle;
        var capture = voiceInputCancellation;
        var session = activeVoiceCaptureSession;
        capture?.Cancel();
        session?.Stop();
    }

    bool IsCurrentVoiceInput(long revision, string sessionId, string chatId, long authenticationOwner) =>
        revision == voiceInputRevision &&
        IsCurrentAuthentication(authenticationOwner) &&
        string.Equals(ActiveSessionId ?? string.Empty, sessionId, StringComparison.Ordinal) &&
        string.Equals(ActiveChatId, chatId, StringComparison.Ordinal);

    /// <summary>
    /// Removes the placeholder only when its text is null or empty; text made only of whitespace
    /// stays.
    /// </summary>
    void RemoveEmptyAssistantPlaceholder(ChatMessage? assistant)
    {
        if (assistant is not null && string.IsNullOrEmpty(assistant.Text))
        {
            RemoveMessage(assistant);
        }
    }
    /// <summary>
    /// Sets text only while the target is still in Messages by reference, and returns null once it
    /// has been removed, for example after the message list was replaced.
    /// </summary>
    ChatMessage? UpdateMessageText(ChatMessage? target, string text)
    {
        if (target is null) return null;
        for (var index = 0; index < Messages.Count; index++)
        {
            if (!ReferenceEquals(Messages[index], target)) continue;
            target.Text = text;
            return target;
        }
        return null;
    }

    /// <summary>
    /// Searches from the end and removes only the first match found.
    /// </summary>
    void RemoveMessage(ChatMessage target)
    {
        for (var index = Messages.Count - 1; index >= 0; index--)
            if (ReferenceEquals(Messages[index], target))
            {
                Messages.RemoveAt(index);
                return;
            }
    }

    /// <summary>
    /// Cancels design submission, voice input and chat operations first, so the owner captured
    /// afterwards carries the incremented revisions. Caller cancellation propagates, because the
    /// last catch filters it out.
    /// </summary>
    [RelayCommand]
    async Task ClearContextAsync(CancellationToken cancellationToken)
    {
        if (ActiveChatId is null)
        {
            ErrorMessage = UiText.Get("Сначала выберите чат.");
            return;
        }
        await CancelDesignSubmissionAsync();
        CancelVoiceInput();
        await CancelSettleAndInvalidateChatOperationsAsync();
        if (CaptureActiveChatOwner() is not { } owner) return;
        ErrorMessage = null;
        using var busyOperation = BeginBusyOperation();
        ChatStatus = UiText.Get("Очищаем контекст…");
        try
        {
            // The server clear and the design acknowledgement run before the owner check; UI state
            // is updated only if the same chat is still active.
            var chat = await backendApiClient.ClearChatContextAsync(owner.ChatId, cancellationToken);
            await AcknowledgeDesignContextClearedAsync(owner);
            if (!IsCurrentChatOwner(owner)) return;
            ActiveContextVersion = chat.ContextVersion;
            var chatItem = Chats.FirstOrDefault(item => item.Id == chat.Id);
            if (chatItem is not null)
            {
                var index = Chats.IndexOf(chatItem);
                // The record copy changes only ContextVersion and keeps the item at the same
                // index.
                Chats[index] = chatItem with { ContextVersion = chat.ContextVersion };
                SynchronizeActiveSessionSnapshot();
            }
            // History syncs before the design refresh, and success status is set only if both
            // finish.
            await SynchronizeHistoryAsync(owner, cancellationToken);
            await RefreshDesignAfterContextClearAsync(owner, cancellationToken);
            ChatStatus = UiText.Get("Контекст очищен");
        }
        catch (ApiException ex)
        {
            if (IsCurrentChatOwner(owner))
            {
                ErrorMessage = FormatApiError(ex, "Не удалось выполнить действие. Попробуйте ещё раз.", "request");
                ChatStatus = UiText.Get("Не удалось очистить контекст");
            }
        }
        catch (HttpRequestException ex)
        {
            if (IsCurrentChatOwner(owner))
            {
                ErrorMessage = FormatConnectionError(
                    ex,
                    UiText.Get("Не удалось очистить контекст. Проверьте подключение к интернету и попробуйте ещё раз."),
                    "request",
                    false);
                ChatStatus = UiText.Get("Не удалось очистить контекст");
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            if (IsCurrentChatOwner(owner))
            {
                ErrorMessage = UiText.Get("Очистка контекста заняла слишком много времени. Попробуйте ещё раз.");
                ChatStatus = UiText.Get("Не удалось очистить контекст");
            }
        }
    }

    /// <summary>
    /// Allowed when capture is supported, not disposed and not already capturing. While busy it is
    /// allowed only if a generation is active, and during voice input only in automatic listening
    /// that is not being cancelled.
    /// </summary>
    bool CanCapture() =>
        Capabilities.ScreenCapture && !disposed
        && (!IsBusy || IsAnyGenerationActive) && !IsCapturingScreenshot
        && (!IsVoiceInputBusy
            || (IsAutomaticListening && automaticListeningCancellation?.IsCancellationRequested != true));

    [RelayCommand(CanExecute = nameof(CanCapture), AllowConcurrentExecutions = true)]
    async Task CaptureScreenAsync()
    {
        // Checked again because concurrent executions are allowed, and state may have changed
        // since the command was enabled.
        if (!CanCapture()) return;
        var cancellationToken = productModuleToken;
        if (ActiveSessionId is null || CaptureActiveChatOwner() is not { } owner)
        {
            ErrorMessage = UiText.Get("Сначала откройте чат в активной сессии.");
            return;
        }
        analytics?.Track(AnalyticsEventFactory.Simple(
            AnalyticsEventName.ScreenshotStarted,
            owner.SessionId,
            owner.ChatId));
        var captureDuration = Stopwatch.StartNew();
        // Stays "cancelled" when the token-filtered cancellation is caught, because neither other
        // branch sets it.
        var outcome = "cancelled";
        ErrorMessage = null;
        // Only the latest capture clears IsCapturingScreenshot, so an older capture finishing
        // later does not hide a newer one's progress.
        var captureRevision = ++screenshotCaptureRevision;
        // The draft is resolved now, so the upload goes to the chat that was active when capture
        // started.
        var draft = GetOrCreateChatDraft(new ChatDraftKey(owner.SessionId, owner.ChatId));
        IsCapturingScreenshot = true;
        UpdateAttachmentStatus();
        try
        {
            var screenshot = await screenCaptureService.CaptureFullScreenAsync(cancellationToken);
            await AddAndUploadCaptureAsync(screenshot, owner, draft, cancellationToken);
            outcome = "completed";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            outcome = "failed";
            HandleCaptureFailure(ex, "full-screen", owner);
        }
        finally
        {
            if (captureRevision == screenshotCaptureRevision)
            {
                IsCapturingScreenshot = false;
            }
            captureDuration.Stop();
            LogCaptureFinished(
                logger,
                "full-screen",
                outcome,
                captureDuration.ElapsedMilliseconds);
            // The attachment status is cleared only for the same chat, with nothing pending and no
            // error.
            if (IsCurrentChatOwner(owner)
                && PendingAttachments.Count == 0
                && ErrorMessage is null)
            {
                AttachmentStatus = string.Empty;
            }
        }
    }
}
