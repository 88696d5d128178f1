/*
 * Handles the screenshot attachments of a chat draft and a few helpers for AI requests. A capture
 * is archived, turned into a thumbnail off the UI thread and registered in screenshotUploads under
 * its draft key and draft instance. It is then uploaded once a slot in screenshotUploadSlots is
 * free. After every await, an ownership check compares the authentication revision, the draft
 * instance and the map entry, so results for a replaced draft or a changed account are dropped,
 * and a server attachment that no one owns any longer is deleted. Each upload resolves its
 * completion source when it ends, and WaitForScreenshotUploadsAsync relies on that to stop
 * waiting. Request fingerprints let a repeat of a failed AI request reuse its operation id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using RallaLio.Application.Analytics;
using RallaLio.Application.Contracts;
using RallaLio.Application.Common;
using RallaLio.Application.LocalFiles;
using RallaLio.Application.Settings;
using RallaLio.Desktop.Shared.Navigation;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed partial class ChatViewModel : LocalizedObservableObject, IDisposable
{
    /// <summary>
    /// Set only while WaitForScreenshotUploadsAsync is running; CancelAllScreenshotUploads also
    /// clears it.
    /// </summary>
    [ObservableProperty]
    private bool isWaitingForScreenshotUploads;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CaptureScreenCommand))]
    [NotifyCanExecuteChangedFor(nameof(CaptureRegionCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleVoiceRecordingCommand))]
    private bool isCapturingScreenshot;
    /// <summary>
    /// Incremented by CancelAllScreenshotUploads, so the value after a cancel-all differs from any
    /// value read before it.
    /// </summary>
    private long screenshotCaptureRevision;

    private readonly IAutomaticAudioCaptureService? automaticAudioCaptureService;
    private CancellationTokenSource? automaticListeningCancellation;
    private bool isAutomaticListening;
    private int voiceRecordingModeIndex;
    private CancellationTokenSource? designNavigationCancellation;
    private CancellationTokenSource? designSubmissionCancellation;
    private Task? designSubmissionCompletion;
    private long historyRequestVersion;
    private bool designWindowVisible;
    private bool restoringDesignMode;
    private string? refreshedDesignGeneration;
    private string? designGenerationToReveal;

    [ObservableProperty]
    private bool isSystemDesignMode;

    [ObservableProperty]
    private bool isDesignLoading;

    [ObservableProperty]
    private bool isDesignSubmitting;
    private const string DefaultImagePrompt = "Реши задачу или ответь на вопрос, содержащийся на изображении.";
    /// <summary>
    /// Limit of 64 MiB on the PNG bytes held by all pending uploads together. For example, 60 MiB
    /// already pending plus a 5 MiB capture gives 65 MiB, so AddAndUploadCaptureAsync rejects that
    /// capture.
    /// </summary>
    private const long MaximumPendingScreenshotBytes = 64 * 1024 * 1024;

    private CancellationTokenSource? generationCancellation;
    private CancellationTokenSource? voiceInputCancellation;
    private IAudioCaptureSession? activeVoiceCaptureSession;
    private Task? activeGenerationCompletion;
    private GenerationOwner? activeGenerationOwner;
    private long generationRevision;
    private long chatStateRevision;
    private long voiceInputRevision;
    private string? activeAnswerLanguage;
    private ChatDraftKey? activeDraftKey;
    private bool isRestoringChatDraft;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleVoiceRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendQuickReplyCommand))]
    private string? activeChatId;

    [ObservableProperty]
    private string? activeSessionId;

    [ObservableProperty]
    private bool isLoadingHistory;

    [ObservableProperty]
    private int activeContextVersion;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleVoiceRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(CaptureScreenCommand))]
    [NotifyCanExecuteChangedFor(nameof(CaptureRegionCommand))]
    private bool isGenerating;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVoiceRecording), nameof(IsVoiceTranscribing), nameof(IsVoiceInputBusy), nameof(VoiceInputStatus), nameof(VoiceInputTooltip))]
    [NotifyCanExecuteChangedFor(nameof(ToggleSystemDesignCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleVoiceRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(CaptureScreenCommand))]
    [NotifyCanExecuteChangedFor(nameof(CaptureRegionCommand))]
    private VoiceInputState currentVoiceInputState;

    private readonly DesktopSessionContext sessionContext;
    private readonly IRecordingInputPreferences settings;
    private readonly IBackendApiClient backendApiClient;
    private readonly IScreenCaptureService screenCaptureService;
    private readonly IAudioCaptureService audioCaptureService;
    private readonly IWindowCoordinator windowCoordinator;
    private readonly IAnalyticsService? analytics;
    private readonly ILocalFileStorage? localFileStorage;
    private readonly ClientErrorPresenter errors;
    private readonly ILogger logger;
    private readonly CancellationToken productModuleToken;
    /// <summary>
    /// False when no analytics service was supplied.
    /// </summary>
    internal bool ActivationV2Enabled => analytics?.ActivationV2Enabled == true;
    private bool disposed;
    [ObservableProperty]
    private bool isSystemDesignAvailable;
    [ObservableProperty]
    private string? localArchiveWarning;
    private bool hasAuthoritativeModelCatalog;
    private readonly IPerformanceTelemetryPolicy? performanceTelemetry;
    private bool performanceWindowVisible;
    private long? voiceRecordingStoppedAt;
    private readonly IChatViewPreferences? chatViewPreferences;
    private string? designPreferencesAccountId;
    private VoiceTelemetryAttempt? activeVoiceTelemetry;

    /// <summary>
    /// Reports a presented answer only for a settled chat-mode assistant reply in the active chat.
    /// The reply must still be in Messages, have a server id and non-blank text, and not belong to
    /// a design generation. Every other case returns silently.
    /// </summary>
    internal void ConfirmAnswerPresentation(ChatMessage message)
    {
        if (!ActivationV2Enabled || disposed
            || ActiveChatId is not { } chatId
            || !Messages.Contains(message)
            || !message.IsAssistant
            || message.IsPending
            || message.Mode != "chat"
            || message.DesignGenerationId is not null
            || message.ServerId is not { } serverId
            || string.IsNullOrWhiteSpace(message.Text))
        {
            return;
        }

        analytics?.AnswerPresented(chatId, serverId);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RetryAttachmentUploadAsync(AttachmentPreview? preview)
    {
        // A retry is allowed only for a failed preview that is not uploading, whose upload has no
        // live cancellation source (no run in progress) and whose ownership checks still pass.
        if (preview is null || preview.IsUploading || !preview.HasUploadError
            || !screenshotUploads.TryGetValue(preview, out var upload)
            || upload.Cancellation is not null
            || !OwnsScreenshotUpload(upload))
        {
            return;
        }

        // The earlier completion source is already resolved, so a fresh one makes new waiters
        // block until this retry ends.
        upload.Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (activeDraftKey == upload.Key)
        {
            ErrorMessage = null;
        }

        // The retry is bound only to the module token, not to the token of the original capture.
        await RunScreenshotUploadAsync(upload, productModuleToken);
    }

    private async Task<bool> WaitForScreenshotUploadsAsync(
        IEnumerable<AttachmentPreview> attachments,
        CancellationToken token)
    {
        // Works on a copy so that changes to the collection during the awaits cannot break the
        // loop.
        var snapshot = attachments.ToArray();
        IsWaitingForScreenshotUploads = true;
        try
        {
            foreach (var preview in snapshot)
            {
                if (screenshotUploads.TryGetValue(preview, out var upload) && preview.IsUploading)
                {
                    // Failed and cancelled uploads also resolve Completion, so this wait ends for
                    // them too and the method returns false rather than hanging.
                    await upload.Completion.Task.WaitAsync(token);
                }

                token.ThrowIfCancellationRequested();
            }

            // True only if every attachment finished with a server id; an empty list gives true.
            return snapshot.All(preview => preview.IsReady);
        }
        finally
        {
            IsWaitingForScreenshotUploads = false;
        }
    }

    private void CancelAllScreenshotUploads()
    {
        // Iterates a copy of the values while cancelling each upload.
        foreach (var value in screenshotUploads.Values.ToArray())
        {
            CancelScreenshotUpload(value);
        }

        // Clearing the map makes OwnsScreenshotUpload fail for every running upload, so any late
        // server result is deleted instead of attached.
        screenshotUploads.Clear();
        screenshotCaptureRevision++;
        IsCapturingScreenshot = false;
        IsWaitingForScreenshotUploads = false;
    }

    private void RestoreVoiceDraftAfterFailedUpload(ChatDraftKey key, string content)
    {
        // Nothing is restored once the draft has been removed.
        if (!chatDrafts.TryGetValue(key, out var draft))
        {
            return;
        }

        // Skips the restore when the draft already holds this text. Otherwise a blank draft takes
        // the text as it is, and other text gets it on a new line: "hi" plus "note" gives "hi",
        // newline, "note".
        if (draft.MessageText.Trim() != content)
        {
            draft.MessageText = string.IsNullOrWhiteSpace(draft.MessageText)
                ? content
                : draft.MessageText + Environment.NewLine + content;
        }

        // Changes reach the editor only when the draft is the visible one.
        if (activeDraftKey == key)
        {
            MessageText = draft.MessageText;
        }
    }

    private void DisposeAttachment(AttachmentPreview preview)
    {
        // Removing the entry first means the running upload loses ownership before it sees the
        // cancellation, so it will not update the preview.
        if (screenshotUploads.Remove(preview, out var upload))
        {
            CancelScreenshotUpload(upload);
        }

        preview.Image.Dispose();
    }

    private static void CancelScreenshotUpload(ScreenshotUpload upload)
    {
        upload.Cancellation?.Cancel();
        // Releasing the bytes frees memory counted against MaximumPendingScreenshotBytes.
        upload.Bytes = [];
        upload.Preview.IsUploading = false;
        upload.Preview.HasUploadError = true;
        // TrySetResult because the upload's finally block resolves the same source too; this call
        // unblocks any waiter at once.
        upload.Completion.TrySetResult();
    }

    private void CancelScreenshotUploadsForDraft(ChatDraftKey key)
    {
        // Only uploads of this draft key are removed and cancelled; other drafts keep theirs.
        foreach (var upload in screenshotUploads.Values.Where(item => item.Key == key).ToArray())
        {
            screenshotUploads.Remove(upload.Preview);
            CancelScreenshotUpload(upload);
        }
    }

    private async Task DeleteAbandonedScreenshotAsync(string id, long authenticationRevision)
    {
        // After an account change, the old session's attachment is not deleted.
        if (!IsCurrentAuthentication(authenticationRevision))
        {
            return;
        }

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(productModuleToken);
            // Cleanup is limited to five seconds and also stops when the module token is
            // cancelled.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await backendApiClient.DeleteAttachmentAsync(id, timeout.Token);
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or OperationCanceledException)
        {
            // Failures here are only logged, so the upload path that calls this never fails
            // because of cleanup.
            LogOperationFailure(logger, error, "delete-abandoned-screenshot", null, null);
        }
    }
    private RallaLio.Application.Contracts.RequestOperationContext CreateAiOperation(
        string chatId,
        string fingerprint,
        string inputMode)
    {
        // The operation id of the last failed attempt is reused only when the same chat sends a
        // request with the same fingerprint, so a repeat is sent as the same operation. Otherwise
        // it is null. Each call gets a new request Guid.
        var operationId = failedAiAttempts.TryGetValue(chatId, out var failed) && failed.Fingerprint == fingerprint
            ? failed.OperationId
            : new Guid?();
        return new RallaLio.Application.Contracts.RequestOperationContext(
            Guid.NewGuid(),
            RallaLio.Application.Contracts.InputOrigin.User,
            operationId,
            inputMode);
    }

    private void RememberAiOutcome(
        string chatId,
        RallaLio.Application.Contracts.RequestOperationContext operation,
        string fingerprint,
        bool completed)
    {
        // Success forgets the chat's failed attempt, so the next request starts a new operation.
        if (completed)
        {
            failedAiAttempts.Remove(chatId);
            return;
        }

        // The map is capped by clearing it completely once it reaches 100 entries, not by dropping
        // the oldest entry.
        if (failedAiAttempts.Count >= 100)
        {
            failedAiAttempts.Clear();
        }

        failedAiAttempts[chatId] = (operation.OperationId, fingerprint);
    }

    private static string CreateRequestFingerprint(string content, IReadOnlyList<string> attachments)
    {
        // Putting the length before each part keeps boundaries unambiguous. Sorting attachment ids
        // ordinally makes their order irrelevant. For content "ab" and ids ["y","x"], the text
        // hashed is "2:ab|1:x|1:y".
        var payload = new StringBuilder()
            .Append(content.Length)
            .Append(':')
            .Append(content);
        foreach (var attachment in attachments.Order(StringComparer.Ordinal))
        {
            payload.Append('|').Append(attachment.Length).Append(':').Append(attachment);
        }

        // The result is the SHA-256 of the UTF-8 bytes as uppercase hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload.ToString())));
    }

    private static string? ReadStreamMessageId(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Returns message_id only when the root is an object and the property is a string; any
            // other shape gives null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message_id", out var id)
                && id.ValueKind == JsonValueKind.String
                ? id.GetString()
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated as having no id, not as an error.
            return null;
        }
    }
    private bool OwnsScreenshotUpload(ScreenshotUpload upload)
    {
        // Ownership needs the same authentication revision, the same draft instance under the key,
        // and this exact upload still registered for its preview.
        return IsCurrentAuthentication(upload.Owner.AuthenticationRevision)
            && chatDrafts.TryGetValue(upload.Key, out var draft)
            && ReferenceEquals(draft, upload.Draft)
            && screenshotUploads.TryGetValue(upload.Preview, out var current)
            && ReferenceEquals(current, upload);
    }

    private async Task AddAndUploadCaptureAsync(
        ScreenCapture capture,
        ChatStateOwner owner,
        ChatDraft draft,
        CancellationToken cancellationToken)
    {
        var key = new ChatDraftKey(owner.SessionId, owner.ChatId);
        // Gives up when cancelled, when the account changed or when the draft was replaced since
        // capture started.
        if (cancellationToken.IsCancellationRequested
            || !IsCurrentAuthentication(owner.AuthenticationRevision)
            || !chatDrafts.TryGetValue(key, out var currentDraft)
            || !ReferenceEquals(currentDraft, draft))
        {
            return;
        }
        // Archiving comes before the size check, so a capture rejected for size is still archived.
        ArchiveMedia(
            ArchivedMediaKind.Screenshot,
            capture.PngBytes,
            owner.AuthenticationRevision);
        // The sum covers only uploads still holding bytes, because finished and cancelled uploads
        // set Bytes to empty.
        if (screenshotUploads.Values.Sum(item => item.Bytes.LongLength) + capture.PngBytes.Length
            > MaximumPendingScreenshotBytes)
        {
            // The error is shown only in the draft it belongs to.
            if (activeDraftKey == key)
            {
                ErrorMessage = UiText.Get(
                    "Слишком много изображений ожидают загрузки. Дождитесь загрузки или удалите ненужные снимки.");
            }

            return;
        }

        var timer = Stopwatch.StartNew();
        // The thumbnail is decoded on the thread pool; the ownership check is repeated afterwards
        // because the await may outlast a draft or account switch.
        var bitmap = await Task.Run(() => CreateScreenshotThumbnail(capture.PngBytes), cancellationToken);
        if (cancellationToken.IsCancellationRequested
            || !IsCurrentAuthentication(owner.AuthenticationRevision)
            || !chatDrafts.TryGetValue(key, out currentDraft)
            || !ReferenceEquals(currentDraft, draft))
        {
            // An abandoned thumbnail is disposed here because no preview owns it yet.
            bitmap.Dispose();
            return;
        }

        // A local id marks the preview until the server id replaces it after a successful upload.
        var preview = new AttachmentPreview(
            $"local-{Guid.NewGuid():N}",
            bitmap,
            $"{capture.Width}×{capture.Height}")
        {
            IsUploading = true
        };
        var upload = new ScreenshotUpload(preview, capture.PngBytes, owner, key, draft);
        screenshotUploads.Add(preview, upload);
        // The draft always gets the preview; the visible list gets it only for the active draft.
        draft.Attachments.Add(preview);
        if (activeDraftKey == key)
        {
            PendingAttachments.Add(preview);
        }
        UpdateAttachmentStatus();
        IsCapturingScreenshot = false;
        LogScreenshotThumbnailReady(
            logger,
            capture.Width,
            capture.Height,
            capture.PngBytes.Length,
            timer.ElapsedMilliseconds);
        await RunScreenshotUploadAsync(upload, cancellationToken);
    }

    private async Task RunScreenshotUploadAsync(ScreenshotUpload upload, CancellationToken cancellationToken)
    {
        // Linking the caller's token with the module token lets either one stop the upload;
        // storing the source also marks the upload as running for the retry command.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, productModuleToken);
        upload.Cancellation = cancellation;
        var preview = upload.Preview;
        preview.HasUploadError = false;
        preview.IsUploading = true;
        preview.UploadProgress = 0;
        var entered = false;
        var timer = Stopwatch.StartNew();
        try
        {
            // entered records whether a slot was taken, so finally releases only a slot it
            // actually holds.
            await screenshotUploadSlots.WaitAsync(cancellation.Token);
            entered = true;
            cancellation.Token.ThrowIfCancellationRequested();
            // Ownership is checked again because waiting for a slot may take long.
            if (!OwnsScreenshotUpload(upload))
            {
                return;
            }

            var progress = new ScreenshotProgress(value =>
            {
                if (OwnsScreenshotUpload(upload) && preview.IsUploading)
                {
                    // Progress from 0 to 1 is scaled to a percentage and clamped; for example 0.42
                    // gives 42.
                    preview.UploadProgress = Math.Clamp(value * 100, 0, 100);
                }
            });
            var response = await backendApiClient.UploadAttachmentAsync(
                upload.Owner.SessionId,
                upload.Bytes,
                progress,
                cancellation.Token);
            // A blank id goes down the general failure path, which marks the preview as failed.
            if (string.IsNullOrWhiteSpace(response.Id))
            {
                throw new ApiException("Attachment response did not contain an identifier.");
            }

            // The server already stored the image; if it no longer belongs to anything, it is
            // deleted rather than left behind.
            if (cancellation.IsCancellationRequested || !OwnsScreenshotUpload(upload))
            {
                await DeleteAbandonedScreenshotAsync(response.Id, upload.Owner.AuthenticationRevision);
                return;
            }

            preview.Id = response.Id;
            preview.UploadProgress = 100;
            preview.IsUploading = false;
            // Success removes the upload from the map and drops its bytes; the preview stays in
            // the draft with its server id.
            screenshotUploads.Remove(preview);
            upload.Bytes = [];
            analytics?.Track(AnalyticsEventFactory.Simple(
                AnalyticsEventName.ScreenshotAdded,
                upload.Owner.SessionId,
                upload.Owner.ChatId));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A cancellation that comes from losing ownership leaves the preview alone, because
            // its new owner decides its state.
            if (OwnsScreenshotUpload(upload))
            {
                preview.IsUploading = false;
                preview.HasUploadError = true;
            }
        }
        catch (Exception error)
        {
            LogOperationFailure(logger, error, "upload-screenshot", upload.Owner.SessionId, upload.Owner.ChatId);
            if (OwnsScreenshotUpload(upload))
            {
                preview.IsUploading = false;
                preview.HasUploadError = true;
                if (activeDraftKey == upload.Key)
                {
                    ErrorMessage = error is ApiException serverError
                        ? FormatApiError(serverError, "Не удалось выполнить действие. Попробуйте ещё раз.")
                        : UiText.Get("Не удалось загрузить изображение. Повторите загрузку на миниатюре или удалите его.");
                }
            }
        }
        finally
        {
            if (entered)
            {
                screenshotUploadSlots.Release();
            }

            // Clearing the source lets the retry command accept this upload again.
            upload.Cancellation = null;
            if (activeDraftKey == upload.Key)
            {
                UpdateAttachmentStatus();
            }
            LogScreenshotUploadFinished(logger, preview.IsReady, timer.ElapsedMilliseconds);
            // Runs on every path, including early returns, so waiters are never left blocked.
            upload.Completion.TrySetResult();
        }
    }

    /// <summary>
    /// Source-generated log message for a finished thumbnail, with its size and the time it took.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 3005,
        Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Screenshot thumbnail ready. Width={Width}; Height={Height}; Bytes={Bytes}; ThumbnailMs={ThumbnailMs}")]
    private static partial void LogScreenshotThumbnailReady(
        Microsoft.Extensions.Logging.ILogger logger,
        int width,
        int height,
        int bytes,
        long thumbnailMs);

    /// <summary>
    /// Source-generated log message for the end of an upload run, with whether it is ready and its
    /// duration.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 3006,
        Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Screenshot upload task finished. Ready={Ready}; UploadMs={UploadMs}")]
    private static partial void LogScreenshotUploadFinished(
        Microsoft.Extensions.Logging.ILogger logger,
        bool ready,
        long uploadMs);
}
