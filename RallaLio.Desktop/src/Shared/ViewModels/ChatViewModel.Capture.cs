using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application.Analytics;
using RallaLio.Desktop.Shared.Localization;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// Region screenshots, removal of attachments and the attachment status line.
/// </summary>
public sealed partial class ChatViewModel
{
    /// <summary>Thumbnails are decoded at twice the 126 px card width, sharp on HiDPI screens.</summary>
    private const int ScreenshotThumbnailWidth = 252;

    /// <summary>
    /// Same flow as CaptureScreenAsync, with the region picked on the overlay first; closing the
    /// overlay without a selection ends it quietly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCapture), AllowConcurrentExecutions = true)]
    private async Task CaptureRegionAsync()
    {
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
        var outcome = "cancelled";
        ErrorMessage = null;
        var captureRevision = ++screenshotCaptureRevision;
        var draft = GetOrCreateChatDraft(new ChatDraftKey(owner.SessionId, owner.ChatId));
        IsCapturingScreenshot = true;
        UpdateAttachmentStatus();
        try
        {
            var region = await windowCoordinator.SelectScreenRegionAsync();
            if (region is not null && IsCurrentChatOwner(owner))
            {
                var screenshot = await screenCaptureService.CaptureRegionAsync(region, cancellationToken);
                await AddAndUploadCaptureAsync(screenshot, owner, draft, cancellationToken);
                outcome = "completed";
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            outcome = "failed";
            HandleCaptureFailure(ex, "region", owner);
        }
        finally
        {
            if (captureRevision == screenshotCaptureRevision)
            {
                IsCapturingScreenshot = false;
            }
            captureDuration.Stop();
            LogCaptureFinished(logger, "region", outcome, captureDuration.ElapsedMilliseconds);
            if (IsCurrentChatOwner(owner)
                && PendingAttachments.Count == 0
                && ErrorMessage is null)
            {
                AttachmentStatus = string.Empty;
            }
            else if (IsCurrentChatOwner(owner))
            {
                UpdateAttachmentStatus();
            }
        }
    }

    private void HandleCaptureFailure(Exception error, string kind, ChatStateOwner owner)
    {
        LogOperationFailure(logger, error, "capture-" + kind, owner.SessionId, owner.ChatId);
        if (!IsCurrentChatOwner(owner)) return;
        // On macOS a refused or timed-out capture means the screen recording permission is off.
        ErrorMessage = OperatingSystem.IsMacOS() && error is UnauthorizedAccessException or IOException
            ? PlatformUiText.MacScreenPermission
            : UiText.Get("Не удалось сделать снимок экрана. Попробуйте ещё раз.");
    }

    private static Bitmap CreateScreenshotThumbnail(byte[] png)
    {
        using var stream = new MemoryStream(png, writable: false);
        return Bitmap.DecodeToWidth(stream, ScreenshotThumbnailWidth, BitmapInterpolationMode.MediumQuality);
    }

    /// <summary>
    /// Removes a screenshot from the composer; one the server already holds is deleted there too.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAttachmentAsync(AttachmentPreview? preview)
    {
        if (preview is null
            || activeDraftKey is not { } key
            || !chatDrafts.TryGetValue(key, out var draft)
            || !draft.Attachments.Remove(preview))
        {
            return;
        }

        PendingAttachments.Remove(preview);
        var uploadedId = preview.IsReady ? preview.Id : null;
        DisposeAttachment(preview);
        UpdateAttachmentStatus();
        if (uploadedId is not null)
        {
            await DeleteAbandonedScreenshotAsync(uploadedId, sessionContext.AuthenticationRevision);
        }
    }

    private void HandlePendingAttachmentsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        SendMessageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// One line under the composer: capturing, uploading n of m, a failed upload, or how many
    /// screenshots go with the next message.
    /// </summary>
    private void UpdateAttachmentStatus()
    {
        var total = PendingAttachments.Count;
        var uploading = PendingAttachments.Count(preview => preview.IsUploading);
        AttachmentStatus = IsCapturingScreenshot
            ? UiText.Get("Делаем снимок экрана…")
            : total == 0
                ? string.Empty
                : uploading > 0
                    ? UiText.Format($"Загружаем изображения: {total - uploading} из {total}")
                    : PendingAttachments.Any(preview => preview.HasUploadError)
                        ? UiText.Get("Не все изображения загрузились")
                        : UiText.Format($"Прикреплено изображений: {total}");
    }
}
