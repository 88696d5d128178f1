namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// Per-chat drafts: the composer shows the draft of the active (session, chat) key, and a send
/// detaches the draft's screenshots and hands them back when it fails.
/// </summary>
public sealed partial class ChatViewModel
{
    private ChatDraft GetOrCreateChatDraft(ChatDraftKey key)
    {
        if (!chatDrafts.TryGetValue(key, out var draft))
        {
            draft = new ChatDraft();
            chatDrafts[key] = draft;
        }

        return draft;
    }

    /// <summary>
    /// Shows the draft of another chat in the composer. The restore flag keeps the copied text from
    /// being written back into the draft it came from.
    /// </summary>
    private void SwitchActiveChatDraft(ChatDraftKey? key)
    {
        activeDraftKey = key;
        var draft = key is { } value && chatDrafts.TryGetValue(value, out var existing) ? existing : null;
        isRestoringChatDraft = true;
        try
        {
            MessageText = draft?.MessageText ?? string.Empty;
            PendingAttachments.Clear();
            foreach (var preview in draft?.Attachments ?? [])
            {
                PendingAttachments.Add(preview);
            }
        }
        finally
        {
            isRestoringChatDraft = false;
        }

        NotifyAutomaticRecovery();
        UpdateAttachmentStatus();
    }

    private string[] GetPendingAttachmentIds(ChatDraftKey key) =>
        chatDrafts.TryGetValue(key, out var draft)
            ? draft.Attachments.Select(preview => preview.Id).ToArray()
            : [];

    /// <summary>
    /// Takes the listed attachments out of the draft (and the composer, when it shows that draft)
    /// while they are being sent.
    /// </summary>
    private List<AttachmentPreview> DetachSentAttachments(ChatDraftKey key, IReadOnlyList<string> attachmentIds)
    {
        if (!chatDrafts.TryGetValue(key, out var draft))
        {
            return [];
        }

        var detached = draft.Attachments
            .Where(preview => attachmentIds.Contains(preview.Id, StringComparer.Ordinal))
            .ToList();
        foreach (var preview in detached)
        {
            draft.Attachments.Remove(preview);
            if (activeDraftKey == key)
            {
                PendingAttachments.Remove(preview);
            }
        }

        UpdateAttachmentStatus();
        return detached;
    }

    /// <summary>
    /// Puts attachments of a failed send back in front of anything attached since, in their order.
    /// </summary>
    private void RestoreDetachedAttachments(ChatDraftKey key, IReadOnlyList<AttachmentPreview> attachments)
    {
        if (!chatDrafts.TryGetValue(key, out var draft))
        {
            DisposeAttachments(attachments);
            return;
        }

        var restored = attachments.Where(preview => !draft.Attachments.Contains(preview)).ToArray();
        draft.Attachments.InsertRange(0, restored);
        if (activeDraftKey == key)
        {
            for (var index = 0; index < restored.Length; index++)
            {
                PendingAttachments.Insert(index, restored[index]);
            }
        }

        UpdateAttachmentStatus();
    }

    private void DisposeAttachments(IEnumerable<AttachmentPreview> attachments)
    {
        foreach (var preview in attachments.ToArray())
        {
            DisposeAttachment(preview);
        }
    }

    /// <summary>
    /// Hands typed text that a failed send cleared back to its draft, ahead of anything typed since.
    /// </summary>
    private void RestoreTypedDraftAfterFailedSend(ChatDraftKey key, string content)
    {
        if (!chatDrafts.TryGetValue(key, out var draft))
        {
            return;
        }

        if (draft.MessageText.Trim() != content)
        {
            draft.MessageText = string.IsNullOrWhiteSpace(draft.MessageText)
                ? content
                : content + Environment.NewLine + draft.MessageText;
        }

        if (activeDraftKey == key)
        {
            MessageText = draft.MessageText;
        }
    }

    private void DiscardAllChatDrafts()
    {
        foreach (var draft in chatDrafts.Values)
        {
            DisposeAttachments(draft.Attachments);
        }

        chatDrafts.Clear();
        SwitchActiveChatDraft(null);
    }

    /// <summary>
    /// Drops every draft of a deleted session with its screenshots and uploads.
    /// </summary>
    internal void DiscardSessionDrafts(string sessionId)
    {
        foreach (var key in chatDrafts.Keys.Where(key => key.SessionId == sessionId).ToArray())
        {
            CancelScreenshotUploadsForDraft(key);
            chatDrafts.Remove(key, out var draft);
            DisposeAttachments(draft!.Attachments);
            if (activeDraftKey == key)
            {
                SwitchActiveChatDraft(key);
            }
        }
    }
}
