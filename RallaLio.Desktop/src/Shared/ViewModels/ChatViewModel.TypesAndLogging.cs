/*
 * Defines the private helper types, render interval and source-generated log calls for the chat
 * view model. The progress wrapper delivers screenshot progress callbacks on the Avalonia UI
 * thread. The upload holder keeps one screenshot's bytes together with its draft, owner and
 * completion signal. The owner records compare by value, so a session, a chat and their revision
 * counters can be matched as one key.
 */
using Avalonia.Threading;
using RallaLio.Application.Audio;
using RallaLio.Application.LocalFiles;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Logging;

namespace RallaLio.Desktop.Shared.ViewModels;

public sealed partial class ChatViewModel : LocalizedObservableObject, IDisposable
{
    private sealed class ScreenshotProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value)
        {
            // A report made on the UI thread runs the callback at once. A report from any other
            // thread is queued with Post, so the callback still runs on the UI thread but after
            // Report has returned.
            if (Dispatcher.UIThread.CheckAccess())
                report(value);
            else
                Dispatcher.UIThread.Post(() => report(value));
        }
    }

    private sealed class ScreenshotUpload(
        AttachmentPreview preview,
        byte[] bytes,
        ChatStateOwner owner,
        ChatDraftKey key,
        ChatDraft draft)
    {
        public AttachmentPreview Preview { get; } = preview;
        public byte[] Bytes { get; set; } = bytes;
        public ChatStateOwner Owner { get; } = owner;
        public ChatDraftKey Key { get; } = key;
        public ChatDraft Draft { get; } = draft;
        public CancellationTokenSource? Cancellation { get; set; }
        /// <summary>
        /// RunContinuationsAsynchronously stops code awaiting this task from running inline on the
        /// thread that completes it.
        /// </summary>
        public TaskCompletionSource Completion { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    /// <summary>
    /// Passes each call and its cancellation token straight to the matching delegate.
    /// </summary>
    private sealed class AutomaticListeningHandler(
        Func<AudioSpeechSegment, CancellationToken, Task<string>> transcribe,
        Func<string, CancellationToken, Task> answer) : IAutomaticListeningHandler
    {
        public Task<string> TranscribeAsync(AudioSpeechSegment segment, CancellationToken cancellationToken)
            => transcribe(segment, cancellationToken);

        public Task AnswerAsync(string text, CancellationToken cancellationToken)
            => answer(text, cancellationToken);
    }

    private sealed class AutomaticReplyFailedException : Exception;

    /// <summary>
    /// As a record struct, two owners are equal only when the session, the chat and both revision
    /// numbers all match.
    /// </summary>
    private readonly record struct ChatStateOwner(
        string SessionId,
        string ChatId,
        long Revision,
        long AuthenticationRevision);
    /// <summary>
    /// Equal only when the whole chat owner and this revision both match.
    /// </summary>
    private readonly record struct GenerationOwner(ChatStateOwner Chat, long Revision);
    private readonly record struct ChatDraftKey(string SessionId, string ChatId);
    /// <summary>
    /// At 32 ms, the render rate is at most about 31 times per second.
    /// </summary>
    private static readonly TimeSpan StreamRenderInterval = TimeSpan.FromMilliseconds(32);

    /// <summary>
    /// SkipEnabledCheck makes the generated method call the logger without first checking IsEnabled
    /// for Information.
    /// </summary>
    [LoggerMessage(3002, LogLevel.Information,
        "Chat stream started. SessionId={SessionId}; ChatId={ChatId}; AttachmentCount={AttachmentCount}",
        SkipEnabledCheck = true)]
    private static partial void LogStreamStarted(
        Microsoft.Extensions.Logging.ILogger logger,
        string sessionId,
        string chatId,
        int attachmentCount);

    [LoggerMessage(3003, LogLevel.Information,
        "Chat stream finished. SessionId={SessionId}; ChatId={ChatId}; Completed={Completed}; ElapsedMs={ElapsedMs}",
        SkipEnabledCheck = true)]
    private static partial void LogStreamFinished(
        Microsoft.Extensions.Logging.ILogger logger,
        string sessionId,
        string chatId,
        bool completed,
        long elapsedMs);

    [LoggerMessage(3004, LogLevel.Information,
        "Screenshot flow finished. Kind={Kind}; Outcome={Outcome}; ElapsedMs={ElapsedMs}",
        SkipEnabledCheck = true)]
    private static partial void LogCaptureFinished(
        Microsoft.Extensions.Logging.ILogger logger,
        string kind,
        string outcome,
        long elapsedMs);
}
