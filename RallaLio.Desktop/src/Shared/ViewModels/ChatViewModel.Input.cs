/*
 * Runs the chat input commands: creating a chat, recording and transcribing a voice question, and
 * sending typed or quick-reply messages. Before each await, a command takes a snapshot of the
 * authentication revision, and voice input also takes its own revision, session and chat. After
 * the await it checks the snapshot again, so a result that arrives after a sign-out, a chat switch
 * or a newer recording is dropped without touching the UI. Voice input goes from audio capture
 * through a transcription rate limiter and backend transcription into SendMessageContentAsync, the
 * same method typed sends use. The CanExecute predicates block commands while the view model is
 * busy, generating, loading a design or disposed.
 */
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application.Analytics;
using RallaLio.Application.Audio;
using RallaLio.Application.Contracts;
using RallaLio.Application.LocalFiles;
using RallaLio.Application.Common;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Platform.Abstractions;
using System.Net.Http;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed partial class ChatViewModel
{
    /// <summary>
    /// Cancels voice input and settles pending chat operations, removes an empty active chat,
    /// creates the chat on the backend, then adds it to Chats and provisionalChatIds and selects
    /// it.
    /// </summary>
    [RelayCommand]
    private async Task CreateChatAsync(CancellationToken cancellationToken)
    {
        if (ActiveSessionId is null)
        {
            return;
        }
        // Taken before any await so that every later IsCurrentAuthentication check can spot a
        // sign-out or re-sign-in that happened in between.
        var authenticationOwner = sessionContext.AuthenticationRevision;
        // Passes userCanceled false, because the voice input stops as a side effect of making a
        // chat and not as the user's own choice.
        CancelVoiceInput(userCanceled: false);
        await CancelSettleAndInvalidateChatOperationsAsync();
        if (!IsCurrentAuthentication(authenticationOwner))
        {
            return;
        }

        var title = UiText.Get("Новый чат");
        ErrorMessage = null;
        using var busyOperation = BeginBusyOperation();
        try
        {
            // Runs before the session id and chatStateRevision are read, so the snapshot below
            // reflects the state after this deletion.
            await DeleteEmptyActiveChatAsync(cancellationToken);
            if (!IsCurrentAuthentication(authenticationOwner))
            {
                return;
            }

            var sessionId = ActiveSessionId;
            var operationRevision = chatStateRevision;
            if (sessionId is null)
            {
                return;
            }

            var created = await backendApiClient.CreateChatAsync(
                sessionId,
                new CreateChatRequest(title, SelectedModel),
                cancellationToken);
            // If the session, the chat state revision or the login changed while the backend call
            // was pending, the chat exists on the server but is not added to the local list or
            // selected.
            if (!string.Equals(ActiveSessionId, sessionId, StringComparison.Ordinal)
                || chatStateRevision != operationRevision
                || !IsCurrentAuthentication(authenticationOwner))
            {
                return;
            }

            var chat = new ChatListItem(created.Id, created.Title, created.Model, created.ContextVersion, true);
            Chats.Add(chat);
            provisionalChatIds.Add(created.Id);
            await SelectChatAsync(chat, cancellationToken);
        }
        catch (ApiException exception)
        {
            // API errors are shown only to the same login; unlike the general branch below, they
            // are not logged.
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = FormatApiError(exception, "Не удалось выполнить действие. Попробуйте ещё раз.", "request");
            }
        }
        catch (Exception exception)
        {
            // Logs even when the login has changed, and only the visible message depends on the
            // authentication check.
            LogOperationFailure(logger, exception, "create-chat", ActiveSessionId, ActiveChatId);
            if (IsCurrentAuthentication(authenticationOwner))
            {
                ErrorMessage = UiText.Get("Не удалось создать чат. Попробуйте ещё раз.");
            }
        }
    }

    /// <summary>
    /// While automatic listening runs, the command stays enabled so it can be stopped. If a
    /// listening cancellation exists without IsAutomaticListening, listening is still starting or
    /// stopping, so the command is disabled. Otherwise the command is enabled while recording, so
    /// it can stop, or when the state is idle with an open chat and no generation, design load,
    /// busy operation or screenshot capture in progress.
    /// </summary>
    private bool CanToggleVoiceRecording()
    {
        if (disposed || !Capabilities.AudioCapture)
        {
            return false;
        }
        if (IsAutomaticListening)
        {
            return true;
        }
        if (automaticListeningCancellation is not null)
        {
            return false;
        }
        return IsVoiceRecording
               || (CurrentVoiceInputState == VoiceInputState.Idle
                   && ActiveChatId is not null
                   && !IsAnyGenerationActive
                   && !IsDesignLoading
                   && !IsBusy
                   && !IsCapturingScreenshot
                   && (!IsSystemDesignMode || ChatDesign?.IsBusy != true));
    }

    /// <summary>
    /// Concurrent executions let a second press reach the stop branch while the first invocation is
    /// still awaiting the capture's Completion.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleVoiceRecording), AllowConcurrentExecutions = true)]
    private async Task ToggleVoiceRecordingAsync()
    {
        if (IsAutomaticListening)
        {
            CancelAutomaticListening();
            return;
        }
        // Mode index 1 sends the press to automatic listening; any other mode uses the
        // press-to-start, press-to-stop flow below.
        if (VoiceRecordingModeIndex == 1)
        {
            if (CanToggleVoiceRecording())
            {
                await RunAutomaticListeningAsync();
            }
            return;
        }
        if (IsVoiceRecording)
        {
            // The ??= keeps the first stop time if stop is pressed more than once. Stopping the
            // session lets the first invocation's await of Completion go on.
            voiceRecordingStoppedAt ??= TimeProvider.System.GetTimestamp();
            activeVoiceCaptureSession?.Stop();
            return;
        }
        if (!CanToggleVoiceRecording() || ActiveChatId is not { } chatId)
        {
            return;
        }

        // A missing session becomes an empty string, and that value is what IsCurrentVoiceInput
        // compares against later.
        var sessionId = ActiveSessionId ?? string.Empty;
        var authenticationOwner = sessionContext.AuthenticationRevision;
        // Raising the shared revision makes every earlier invocation fail its IsCurrentVoiceInput
        // checks, so only this recording can still change the UI.
        var revision = ++voiceInputRevision;
        var cancellation = new CancellationTokenSource();
        voiceInputCancellation = cancellation;
        IAudioCaptureSession? captureSession = null;
        string? recognizedContent = null;
        PerformanceAttempt? voicePerformance = null;
        // Cleared so that a stop time left by the previous recording does not count as a stop of
        // this one.
        voiceRecordingStoppedAt = null;
        var recordingOptions = new AudioCaptureOptions(
            settings.PreferredRecordingSource,
            settings.PreferredMicrophoneInputDeviceId,
            settings.PreferredSystemAudioOutputDeviceId);
        // Telemetry may be null; in that case this method tracks plain analytics events instead,
        // at recording start, on transcription success and in the finally block.
        var telemetry = BeginVoiceTelemetry(
            revision,
            sessionId,
            chatId,
            authenticationOwner,
            recordingOptions.Source);
        try
        {
            ErrorMessage = null;
            CurrentVoiceInputState = VoiceInputState.Recording;
            ChatStatus = UiText.Get("Подключаем выбранные аудиоустройства…");
            captureSession = await audioCaptureService.StartAsync(recordingOptions, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (!IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
            {
                return;
            }
            activeVoiceCaptureSession = captureSession;
            // A stop pressed while StartAsync was pending found activeVoiceCaptureSession still
            // null, so it set the stop time but had no session to stop; the new session is stopped
            // here instead.
            if (voiceRecordingStoppedAt is not null)
            {
                captureSession.Stop();
            }
            if (telemetry is null)
            {
                analytics?.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.VoiceRecordingStarted, sessionId, chatId));
            }
            ChatStatus = recordingOptions.Source switch
            {
                AudioCaptureSource.SystemAudio => UiText.Get("Записываем системный звук…"),
                AudioCaptureSource.MicrophoneAndSystemAudio => UiText.Get("Записываем микрофон и системный звук…"),
                _ => UiText.Get("Записываем голосовой вопрос…")
            };
            // Waits until the capture finishes, usually after the second press calls Stop.
            var recording = await captureSession.Completion;
            cancellation.Token.ThrowIfCancellationRequested();
            if (!IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
            {
                return;
            }
            // Archived before the speech check, so recordings without detected speech are archived
            // too.
            ArchiveMedia(ArchivedMediaKind.VoiceInput, recording.WavBytes, authenticationOwner);
            if (!recording.HasSpeech)
            {
                FailVoiceTelemetry(telemetry, "invalid_audio", "invalid_input", "validation_error");
                ErrorMessage = UiText.Get("Не удалось расслышать речь. Попробуйте записать вопрос ещё раз.");
                ChatStatus = UiText.Get("Речь не распознана");
                return;
            }

            CurrentVoiceInputState = VoiceInputState.Transcribing;
            ChatStatus = UiText.Get("Распознаём речь…");
            // The slot task is taken without awaiting it, so the waiting status appears only when
            // no slot is free at once.
            var slot = automaticTranscriptionRateLimiter.WaitForSlotAsync(cancellation.Token);
            if (!slot.IsCompleted)
            {
                ChatStatus = UiText.Get("Ожидаем доступности распознавания…");
            }
            await slot;
            cancellation.Token.ThrowIfCancellationRequested();
            if (!IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
            {
                return;
            }
            // Restores the transcribing status, which may have been replaced by the waiting text.
            ChatStatus = UiText.Get("Распознаём речь…");
            // Recording duration is passed in whole milliseconds; for example, a 2.5 second
            // recording gives 2500. The stop timestamp may be null if the capture ended without a
            // press.
            voicePerformance = BeginPerformanceAttempt(
                PerformanceAttemptKind.Voice,
                "voice",
                (long)recording.Duration.TotalMilliseconds,
                voiceRecordingStoppedAt);
            var transcriptionContext = telemetry is null
                ? null
                : ObservePerformanceOperation(
                    telemetry.Operation,
                    voicePerformance,
                    sessionId,
                    chatId);
            // The overload that takes a transcription context is used only when telemetry exists;
            // otherwise the context is null and is not passed.
            TranscriptionDto transcription = telemetry is null
                ? await backendApiClient.TranscribeAudioAsync(chatId, recording.WavBytes, activeAnswerLanguage, cancellation.Token)
                : await backendApiClient.TranscribeAudioAsync(
                    chatId,
                    recording.WavBytes,
                    activeAnswerLanguage,
                    transcriptionContext!,
                    cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (!IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
            {
                return;
            }
            // A null transcription text stays null and then fails the whitespace check like an
            // empty result.
            recognizedContent = transcription.Text?.Trim();
            if (string.IsNullOrWhiteSpace(recognizedContent))
            {
                FailVoiceTelemetry(telemetry, "invalid_audio", "invalid_input", "validation_error");
                ErrorMessage = UiText.Get("Речь не распознана. Попробуйте записать вопрос ещё раз.");
                ChatStatus = UiText.Get("Речь не распознана");
                return;
            }
            if (telemetry is null)
            {
                analytics?.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.VoiceTranscriptionCompleted, sessionId, chatId));
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            FailVoiceTelemetry(telemetry, "voice_input_cancelled", "user_closed", "user_cancelled");
        }
        catch (AudioCaptureException exception)
        {
            FailVoiceTelemetry(telemetry, exception);
            if (IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
            {
                ErrorMessage = ClientErrorPresenter.FormatAudioCaptureError(exception, recordingOptions.Source);
                ChatStatus = UiText.Get("Не удалось записать голос");
            }
        }
        catch (ApiException exception)
        {
            if (IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
            {
                if (exception.RetryAfter is { } retryAfter)
                {
                    // A server Retry-After delays the shared rate limiter, so the next
                    // transcription waits in WaitForSlotAsync.
                    automaticTranscriptionRateLimiter.DeferFor(retryAfter);
                }
                FailVoiceTelemetry(telemetry, exception);
                ErrorMessage = errors.FormatTranscriptionError(exception, telemetry?.Operation);
                ChatStatus = UiText.Get("Не удалось распознать речь");
            }
        }
        catch (HttpRequestException exception)
        {
            if (IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
            {
                FailVoiceTelemetry(telemetry, exception);
                ErrorMessage = errors.FormatConnectionError(
                    exception,
                    UiText.Get("Не удалось распознать запись. Проверьте подключение к интернету и попробуйте ещё раз."),
                    operation: telemetry is null ? "request" : "transcription",
                    telemetry: telemetry?.Operation);
                ChatStatus = UiText.Get("Не удалось распознать речь");
            }
        }
        catch (Exception exception)
        {
            FailVoiceTelemetry(telemetry, exception);
            LogOperationFailure(logger, exception, "voice-input", sessionId, chatId);
            if (IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
            {
                // The state at the moment of failure picks the message: a transcription failure,
                // or a capture failure worded for microphone-only or for the other sources.
                var transcribing = CurrentVoiceInputState == VoiceInputState.Transcribing;
                ErrorMessage = transcribing
                    ? UiText.Get("Не удалось распознать запись. Попробуйте ещё раз.")
                    : recordingOptions.Source == AudioCaptureSource.Microphone
                        ? UiText.Get("Не удалось записать голосовой вопрос. Проверьте микрофон и попробуйте ещё раз.")
                        : UiText.Get(
                            "Не удалось записать звук. Проверьте выбранные устройства в разделе «Аудио» и попробуйте ещё раз.");
                ChatStatus = transcribing
                    ? UiText.Get("Не удалось распознать речь")
                    : UiText.Get("Не удалось записать голос");
            }
        }
        finally
        {
            // Shared fields are cleared only if they still point to this invocation's objects, so
            // a newer recording's session and cancellation stay in place; the local objects are
            // disposed either way.
            if (ReferenceEquals(activeVoiceCaptureSession, captureSession))
            {
                activeVoiceCaptureSession = null;
            }
            captureSession?.Dispose();
            if (ReferenceEquals(voiceInputCancellation, cancellation))
            {
                voiceInputCancellation = null;
            }
            cancellation.Dispose();
            // Only the latest invocation reports the failure event and resets the state to Idle,
            // so a stale invocation cannot reset a recording already under way.
            if (revision == voiceInputRevision)
            {
                if (telemetry is null && ErrorMessage is not null)
                {
                    analytics?.Track(AnalyticsEventFactory.Error(
                        AnalyticsEventName.TranscriptionFailed,
                        "transcription_failed",
                        "transcription",
                        sessionId,
                        chatId,
                        null));
                }
                CurrentVoiceInputState = VoiceInputState.Idle;
            }
        }

        // Runs after the finally block has set the state back to Idle, which matters because
        // CanStartMessageSend refuses while voice input is busy.
        if (!string.IsNullOrWhiteSpace(recognizedContent)
            && IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner))
        {
            var draftBeforeVoiceSend = MessageText;
            // Collects the user rows that already carry the same text, so that the check after
            // sending counts only rows added by this send.
            var priorTranscriptRows = telemetry is null
                ? null
                : Messages
                    .Where(message => !message.IsAssistant && message.Text == recognizedContent)
                    .ToHashSet();
            try
            {
                // clearTypedDraft is false so that text the user typed during recording is kept.
                await SendMessageContentAsync(
                    sessionId,
                    chatId,
                    recognizedContent,
                    clearTypedDraft: false,
                    inputMode: "voice",
                    onContentPresented: () => CompleteVoiceTelemetry(telemetry),
                    voicePerformance: voicePerformance);
                // Completion counts as confirmed if the draft changed and now holds the
                // transcript, or a new user row with that text appeared. For example, if "hello"
                // was sent earlier, that older row is in the prior set and does not count.
                if (IsCurrentVoiceInput(revision, sessionId, chatId, authenticationOwner)
                    && ((MessageText != draftBeforeVoiceSend
                         && MessageText.Contains(recognizedContent, StringComparison.Ordinal))
                        || Messages.Any(message =>
                            !message.IsAssistant
                            && message.Text == recognizedContent
                            && priorTranscriptRows?.Contains(message) == false)))
                {
                    CompleteVoiceTelemetry(telemetry);
                }
            }
            finally
            {
                // Runs on every way out of the send, including after CompleteVoiceTelemetry was
                // called above and when SendMessageContentAsync throws.
                FailVoiceTelemetry(telemetry, "unknown_error", "unknown", "unknown");
            }
        }
    }

    private bool CanStartMessageSend()
    {
        // In system design mode, sending also needs a writable design store and a design that is
        // not busy.
        return !disposed
            && !IsBusy
            && !IsCapturingScreenshot
            && !IsAnyGenerationActive
            && !IsDesignLoading
            && (!IsSystemDesignMode
                || (ChatDesign?.Store.IsReadOnly != true && ChatDesign?.IsBusy != true))
            && !IsVoiceInputBusy;
    }

    private bool CanSendMessage()
    {
        return CanStartMessageSend() && (!string.IsNullOrWhiteSpace(MessageText) || PendingAttachments.Count > 0);
    }

    /// <summary>
    /// Unlike CanSendMessage, this predicate also needs an open chat, because a quick reply has no
    /// draft that could show an error.
    /// </summary>
    private bool CanSendQuickReply(string? prompt)
        => !string.IsNullOrWhiteSpace(prompt) && ActiveChatId is not null && CanStartMessageSend();

    [RelayCommand(CanExecute = nameof(CanSendQuickReply), AllowConcurrentExecutions = true)]
    private async Task SendQuickReplyAsync(string? prompt)
    {
        if (!CanSendQuickReply(prompt))
        {
            return;
        }
        // Replaces the draft and goes through SendMessageCommand so the same CanSendMessage gate
        // applies; if that gate refuses, the prompt stays in the draft.
        MessageText = prompt!;
        await SendMessageCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(CanSendMessage), AllowConcurrentExecutions = true)]
    private async Task SendMessageAsync()
    {
        // Checked again because concurrent executions are allowed and state may have changed after
        // CanExecute was evaluated.
        if (!CanSendMessage())
        {
            return;
        }

        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(MessageText) && PendingAttachments.Count == 0)
        {
            ErrorMessage = UiText.Get("Введите сообщение или прикрепите изображение.");
            return;
        }

        var chatId = ActiveChatId;
        if (chatId is null)
        {
            ErrorMessage = UiText.Get("Сначала откройте сессию из списка.");
            return;
        }
        var sessionId = ActiveSessionId ?? string.Empty;
        var content = MessageText.Trim();
        // If there are attachments and only whitespace text, for example "   " with one image,
        // DefaultImagePrompt is sent and the draft is cleared.
        if (content.Length == 0 && PendingAttachments.Count > 0)
        {
            content = DefaultImagePrompt;
            MessageText = string.Empty;
        }
        // The fourth argument is clearTypedDraft; it is true here, whereas the voice path passes
        // false to keep the typed draft.
        await SendMessageContentAsync(sessionId, chatId, content, true);
    }

}
