using System.Net.Http;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// The chat list of the active session and the history of the active chat.
/// </summary>
public sealed partial class ChatViewModel
{
    internal void SetChats(IEnumerable<ChatDto> chats)
    {
        Chats.Clear();
        foreach (var chat in chats)
        {
            Chats.Add(new ChatListItem(chat.Id, chat.Title, chat.Model, chat.ContextVersion, chat.Id == ActiveChatId));
        }
    }

    /// <summary>
    /// Loads the server history of the owner's chat and merges it in. A newer history request, a
    /// send started meanwhile or a change of chat drops the result.
    /// </summary>
    private async Task SynchronizeHistoryAsync(ChatStateOwner owner, CancellationToken cancellationToken)
    {
        var streamRevision = generationRevision;
        var historyRevision = ++historyRequestVersion;
        var history = await backendApiClient.GetMessagesAsync(owner.ChatId, cancellationToken);
        if (!IsCurrentChatOwner(owner) || streamRevision != generationRevision || historyRevision != historyRequestVersion)
        {
            return;
        }

        if (history.Count > 0)
        {
            provisionalChatIds.Remove(owner.ChatId);
        }

        MergeChatHistory(history);
    }

    /// <summary>
    /// After a broken stream the server may hold more (or less) than the screen shows; once the
    /// failed send has settled, the history is loaded again unless a newer send took over.
    /// </summary>
    private void QueueHistoryReconciliation(GenerationOwner owner)
    {
        var settling = activeGenerationCompletion;
        _ = ReconcileHistoryAsync(owner, settling);
    }

    private async Task ReconcileHistoryAsync(GenerationOwner owner, Task? settling)
    {
        if (settling is not null)
        {
            await settling;
        }

        if (owner.Revision != generationRevision || !IsCurrentChatOwner(owner.Chat))
        {
            return;
        }

        try
        {
            await SynchronizeHistoryAsync(owner.Chat, productModuleToken);
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or OperationCanceledException)
        {
            LogOperationFailure(logger, exception, "reconcile-chat-history", owner.Chat.SessionId, owner.Chat.ChatId);
        }
    }

    /// <summary>
    /// A chat created here that never received a message is deleted when the user leaves it, so
    /// empty "new chats" do not pile up in the session.
    /// </summary>
    internal async Task DeleteEmptyActiveChatAsync(CancellationToken cancellationToken)
    {
        if (ActiveChatId is not { } chatId || !provisionalChatIds.Contains(chatId))
        {
            return;
        }

        var sessionId = ActiveSessionId ?? string.Empty;
        var authenticationOwner = sessionContext.AuthenticationRevision;
        try
        {
            await backendApiClient.DeleteChatAsync(chatId, cancellationToken);
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            LogOperationFailure(logger, exception, "delete-empty-chat", sessionId, chatId);
            return;
        }

        if (!IsCurrentAuthentication(authenticationOwner))
        {
            return;
        }

        provisionalChatIds.Remove(chatId);
        var key = new ChatDraftKey(sessionId, chatId);
        CancelScreenshotUploadsForDraft(key);
        if (chatDrafts.Remove(key, out var draft))
        {
            DisposeAttachments(draft.Attachments);
        }

        if (Chats.FirstOrDefault(item => item.Id == chatId) is { } chat)
        {
            Chats.Remove(chat);
            SynchronizeActiveSessionSnapshot();
        }
    }

    /// <summary>
    /// True while a chat still carries the name it was created with (or none), so the first
    /// message may name it.
    /// </summary>
    private static bool IsGeneratedChatTitle(string? title) =>
        string.IsNullOrWhiteSpace(title)
        || title is "Новый чат" or "New chat";

    /// <summary>
    /// Names the chat after its first message: up to 32 characters, longer text cut with "…".
    /// </summary>
    private async Task RenameChatFromMessageAsync(
        ChatStateOwner owner,
        ChatListItem chat,
        string content,
        CancellationToken cancellationToken)
    {
        content = content.Trim();
        var title = content.Length <= 32 ? content : content[..32] + "…";
        try
        {
            var updated = await backendApiClient.UpdateChatTitleAsync(chat.Id, title, cancellationToken);
            if (!IsCurrentChatOwner(owner)
                || Chats.FirstOrDefault(item => string.Equals(item.Id, updated.Id, StringComparison.Ordinal)) is not { } current)
            {
                return;
            }

            Chats[Chats.IndexOf(current)] = new ChatListItem(
                updated.Id,
                updated.Title,
                updated.Model,
                updated.ContextVersion,
                updated.Id == ActiveChatId);
            SynchronizeActiveSessionSnapshot();
        }
        catch (ApiException)
        {
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            LogOperationFailure(logger, exception, "rename-chat-from-message", owner.SessionId, owner.ChatId);
        }
    }
}
