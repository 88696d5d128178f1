using Avalonia.Threading;
using RallaLio.Application.Audio;
using RallaLio.Desktop.Shared.Localization;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// The answering half and the status line of automatic listening.
/// </summary>
public sealed partial class ChatViewModel
{
    /// <summary>
    /// Posts delayed stream renders to the UI thread.
    /// </summary>
    private static Dispatcher UiDispatcher => Dispatcher.UIThread;

    /// <summary>
    /// Answers one heard question in the listening chat. The question is kept in the draft until
    /// the answer completes, so a failed answer can be offered again once listening stops; a
    /// running answer is waited for, never overlapped.
    /// </summary>
    private Task AnswerAutomaticQuestionAsync(
        ChatStateOwner owner,
        CancellationTokenSource cancellation,
        string? language,
        string question,
        CancellationToken token) =>
        OnVoiceUiThreadAsync(async () =>
        {
            EnsureAutomaticListeningOwner(owner, cancellation, token);
            var draft = GetOrCreateChatDraft(new ChatDraftKey(owner.SessionId, owner.ChatId));
            draft.AutomaticUnansweredQuestion = question;
            NotifyAutomaticRecovery();
            while (activeGenerationCompletion is { } running)
            {
                await running.WaitAsync(token);
                EnsureAutomaticListeningOwner(owner, cancellation, token);
            }

            var answered = await SendMessageContentAsync(
                owner.SessionId,
                owner.ChatId,
                question,
                clearTypedDraft: false,
                inputMode: "voice",
                automaticVoice: true,
                cancellationToken: token);
            EnsureAutomaticListeningOwner(owner, cancellation, token);
            if (!answered)
            {
                throw new AutomaticReplyFailedException();
            }

            draft.AutomaticUnansweredQuestion = string.Empty;
            NotifyAutomaticRecovery();
            return true;
        });

    /// <summary>
    /// Status changes arrive from the session's worker threads; only the run that still owns
    /// listening updates the line. Pieces are joined with " · " so a language change can relocalize
    /// each one.
    /// </summary>
    private void ApplyAutomaticListeningStatus(
        ChatStateOwner owner,
        CancellationTokenSource cancellation,
        AutomaticListeningStatus status)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyAutomaticListeningStatus(owner, cancellation, status));
            return;
        }

        if (!OwnsAutomaticListening(owner, cancellation)) return;
        var pieces = new List<string>
        {
            status.IsAnswering
                ? UiText.Get("Отвечаем на вопрос…")
                : status.IsTranscribing
                    ? UiText.Get("Распознаём речь…")
                    : status.IsListening
                        ? UiText.Get("Слушаем системный звук…")
                        : UiText.Get("Подключаем системный звук…")
        };
        if (status.IsRateLimited)
        {
            pieces.Add(UiText.Get("Ожидаем доступности распознавания…"));
        }

        if (status.QueuedAudioSegments + status.QueuedAnswers > 0)
        {
            pieces.Add(UiText.Format($"В очереди: {status.QueuedAudioSegments + status.QueuedAnswers}"));
        }

        automaticListeningStatusText = string.Join(" · ", pieces);
        NotifyAutomaticListeningState();
    }
}
