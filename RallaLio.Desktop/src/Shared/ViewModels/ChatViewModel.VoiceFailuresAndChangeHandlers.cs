/*
 * Maps voice-input failures to telemetry codes and reacts to changes in the chat view model's
 * generated observable properties. An exception becomes an error, reason and outcome triple. For
 * API errors the server error code is checked first and the HTTP status second, and the event is
 * tracked only when the attempt is finished here. The change handlers store each chat's design
 * mode, keep message drafts keyed by session and chat, mark the active chat in the list, and
 * re-raise dependent computed properties.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using RallaLio.Application.Analytics;
using RallaLio.Application.Common;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Logging;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed partial class ChatViewModel : LocalizedObservableObject, IDisposable
{
    private void FailVoiceTelemetry(VoiceTelemetryAttempt? attempt, string errorCode, string reasonCode, string outcome)
    {
        // A failure event is sent only when FinishVoiceTelemetry returns true for this attempt,
        // and only if an analytics sink is set.
        if (FinishVoiceTelemetry(attempt))
        {
            analytics?.Track(AnalyticsEventFactory.VoiceFailed(
                attempt!.Operation, errorCode, reasonCode, outcome, attempt.SessionId, attempt.ChatId));
        }
    }

    private void FailVoiceTelemetry(VoiceTelemetryAttempt? attempt, Exception exception)
    {
        // The arms are tested in order, so an Unknown capture reason, or any capture failure while
        // the source is SystemAudio, is reported as unknown before the permission arm is reached.
        // For example, PermissionDenied during SystemAudio capture yields unknown_error, not
        // microphone_permission_denied. Cancellation is counted as a timeout.
        var (errorCode, reasonCode, outcome) = exception switch
        {
            AudioCaptureException { Reason: AudioCaptureFailureReason.Unknown } =>
                ("unknown_error", "unknown", "unknown"),
            AudioCaptureException when attempt?.Source == AudioCaptureSource.SystemAudio =>
                ("unknown_error", "unknown", "unknown"),
            AudioCaptureException { Reason: AudioCaptureFailureReason.PermissionDenied } =>
                ("microphone_permission_denied", "permission_denied", "permission_denied"),
            AudioCaptureException =>
                ("microphone_unavailable", "unknown", "unknown"),
            OperationCanceledException or TimeoutException =>
                ("timeout", "timeout", "technical_error"),
            HttpRequestException => ("network_error", "network_error", "technical_error"),
            ApiException api => ClassifyVoiceApiFailure(api),
            _ => ("unknown_error", "unknown", "unknown")
        };

        FailVoiceTelemetry(attempt, errorCode, reasonCode, outcome);
    }

    /// <summary>
    /// A recognised error code wins over the status code, which is checked only when the code is
    /// null or unmatched. For example, an unknown code with status 503 gives service_unavailable,
    /// and with status 402 it gives subscription_required.
    /// </summary>
    private static (string ErrorCode, string ReasonCode, string Outcome) ClassifyVoiceApiFailure(
        ApiException exception) =>
        exception.Error?.Code switch
        {
            "free_limit_reached" => ("free_limit_reached", "free_limit_reached", "access_restriction"),
            "day_pass_not_activated" => ("day_pass_not_activated", "day_pass_not_activated", "access_restriction"),
            "subscription_required" => ("subscription_required", "subscription_required", "access_restriction"),
            "invalid_audio" or "validation_failed" => ("invalid_audio", "invalid_input", "validation_error"),
            "transcription_timeout" => ("transcription_timeout", "timeout", "technical_error"),
            "transcription_provider_unavailable" =>
                ("transcription_provider_unavailable", "provider_error", "technical_error"),
            "rate_limit_exceeded" => ("rate_limit_exceeded", "provider_error", "technical_error"),
            _ when exception.StatusCode == 402 =>
                ("subscription_required", "subscription_required", "access_restriction"),
            _ when exception.StatusCode == 422 => ("validation_failed", "invalid_input", "validation_error"),
            _ when exception.StatusCode >= 500 => ("service_unavailable", "provider_error", "technical_error"),
            _ => ("unknown_error", "unknown", "unknown")
        };

    /// <summary>
    /// Screenshot capture affects whether the recording mode may change, so that computed property
    /// is re-raised.
    /// </summary>
    partial void OnIsCapturingScreenshotChanged(bool value) => OnPropertyChanged(nameof(CanChangeVoiceRecordingMode));

    partial void OnIsSystemDesignModeChanged(bool value)
    {
        // While restoringDesignMode is set, the new value still updates the design window but is
        // not stored again as a preference.
        if (!restoringDesignMode)
        {
            var chatId = ActiveChatId;
            if (chatId is not null)
            {
                // The in-memory per-chat value is always updated. The save is started without
                // awaiting and runs only when a preferences store and an account id are both
                // available.
                designModePreferences[chatId] = value;
                if (chatViewPreferences is not null)
                {
                    var accountId = designPreferencesAccountId;
                    if (accountId is not null)
                        _ = SaveDesignModePreferenceAsync(accountId, chatId, value);
                }
            }
        }

        // The design window is visible only when the mode is on, the window flag is set and the
        // design belongs to the active chat.
        ChatDesign?.SetVisible(value && designWindowVisible && ChatDesign.ChatId == ActiveChatId);
        NotifyChatDesignState();
    }

    partial void OnIsDesignLoadingChanged(bool value) => NotifyChatDesignState();

    partial void OnIsDesignSubmittingChanged(bool value) => NotifyChatDesignState();

    partial void OnMessageTextChanged(string value)
    {
        // Restoring a draft assigns MessageText, and returning here keeps that assignment from
        // being written back into a draft.
        if (isRestoringChatDraft)
            return;
        if (activeDraftKey is { } draftKey)
            GetOrCreateChatDraft(draftKey).MessageText = value;
    }

    partial void OnActiveChatIdChanged(string? value)
    {
        CancelAutomaticListening();
        EndPerformancePresentation();
        chatStateRevision++;
        ResetCurrentChatDesign();
        // A draft key pairs the session with the chat, and a null session becomes an empty string.
        // A null chat leaves no active draft.
        SwitchActiveChatDraft(value is null ? null : new ChatDraftKey(ActiveSessionId ?? string.Empty, value));
        for (var index = 0; index < Chats.Count; index++)
        {
            var item = Chats[index];
            var isActive = item.Id == value;
            // An item is replaced by index only when its flag actually differs, so unchanged chats
            // raise no collection change.
            if (item.IsActive != isActive)
                Chats[index] = item with { IsActive = isActive };
        }
    }

    partial void OnActiveSessionIdChanged(string? value)
    {
        CancelAutomaticListening();
        chatStateRevision++;
        // The key is rebuilt with the current chat, so the same chat id under a different session
        // gets its own draft.
        SwitchActiveChatDraft(ActiveChatId is null ? null : new ChatDraftKey(value ?? string.Empty, ActiveChatId));
    }

    partial void OnIsGeneratingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAnyGenerationActive));
        OnPropertyChanged(nameof(CanChangeVoiceRecordingMode));
    }

    partial void OnCurrentVoiceInputStateChanged(VoiceInputState value)
        => OnPropertyChanged(nameof(CanChangeVoiceRecordingMode));
}
