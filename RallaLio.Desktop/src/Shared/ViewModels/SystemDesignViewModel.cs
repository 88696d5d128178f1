/*
 * Mediates between the Avalonia UI and an ISystemDesignStore that holds one system-design
 * document, opened either from an interview session's document list or bound to a chat. Manual
 * edits are built as new immutable DesignContent values in Edit, which detaches stale detail
 * references, places new nodes, validates, and only then writes content and layout to the store.
 * An autosave helper and a generation poller wrap the same store, and the Changed events of both
 * funnel into NotifyState. NotifyState resyncs text fields, fills missing positions, prunes the
 * selection and raises every derived property. Asynchronous commands run through RunAsync, which
 * rejects overlapping work via IsBusy and uses the chatVersion counter to drop results that finish
 * after a chat switch.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application;
using RallaLio.Application.Analytics;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Application.SystemDesign;
using RallaLio.Desktop.Shared.Layout;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>Managing model for one interview-session document. Avalonia depends only on this view model.</summary>
public sealed partial class SystemDesignViewModel : LocalizedObservableObject, IDisposable
{
    /// <summary>
    /// Holds all document state; every read-only property below is computed from it on demand
    /// rather than cached here.
    /// </summary>
    private readonly ISystemDesignStore store;
    /// <summary>
    /// Built from the same store in the constructor and disposed in Dispose, so its lifetime
    /// matches this view model.
    /// </summary>
    private readonly SystemDesignAutosave autosave;
    private readonly SystemDesignGenerationPoller poller;
    private readonly IBackendApiClient api;
    private readonly IExternalBrowserService browser;
    private readonly IScreenCaptureService capture;
    private readonly IAnalyticsService analytics;
    /// <summary>
    /// Cancelled in Dispose; once cancelled, NotifyState, HandleStoreChanged and RunAsync all
    /// return immediately.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Replaced on each InitializeChatAsync and linked to lifetime and the caller's token, so
    /// cancelling it stops only the current chat's requests.
    /// </summary>
    private CancellationTokenSource? chatLifetime;
    private string sessionId = "";
    /// <summary>
    /// Bumped by every chat initialization and deactivation. Async paths capture it and compare
    /// after awaiting. Example: opening chat A captures 5; switching to chat B raises it to 6; when
    /// A's open completes it sees 5 != 6 and returns without touching IsBusy or fields.
    /// </summary>
    private long chatVersion;
    /// <summary>
    /// Pages are 1-based. RefreshHistoryAsync resets both to 1, and the More commands advance them
    /// only after a page has loaded.
    /// </summary>
    private int generationPage = 1;
    private int revisionPage = 1;
    /// <summary>
    /// Kept in the order the canvas reported it. ConnectSelection uses the first two entries as
    /// source and target, and NotifyState removes ids that are no longer in the graph.
    /// </summary>
    private readonly List<string> selectedNodeIds = [];
    /// <summary>
    /// True while SynchronizeFields copies store values into the text properties, so that their
    /// change handlers do not write the same values back through UpdateMetadata.
    /// </summary>
    private bool synchronizing;
    /// <summary>
    /// Re-entrancy guard for EnsureMissingPositions while it writes a layout to the store.
    /// </summary>
    private bool placingNodes;
    private bool disposed;
    /// <summary>
    /// The last terminal generation for which NotifyState scheduled a history refresh, so that
    /// refresh happens once per generation.
    /// </summary>
    private string? shownGenerationId, selectedEdgeId;
    /// <summary>
    /// When set, Graph shows this revision's content instead of the store's, and CanEdit turns
    /// false.
    /// </summary>
    private DesignRevision? previewRevision;
    public SystemDesignGenerationProgressViewModel Progress { get; } = new();

    public string? ChatId { get; private set; }
    /// <summary>
    /// Always true in document mode (ChatId null). In chat mode both the store's active chat and
    /// its loaded document must belong to this chat; otherwise the graph-related properties report
    /// nothing.
    /// </summary>
    private bool MatchesCurrentChat => ChatId is null || (store.ActiveChatId == ChatId && store.Document?.ChatId == ChatId);
    public ObservableCollection<DesignDocument> Documents { get; } = [];
    public DesignGeneration? Generation => MatchesCurrentChat ? store.Generation : null;
    public ObservableCollection<DesignGeneration> Generations { get; } = [];
    public ISystemDesignStore Store => store;
    /// <summary>
    /// A previewed revision takes precedence over live store content; both are hidden while the
    /// chat does not match.
    /// </summary>
    public DesignContent? Graph => MatchesCurrentChat ? previewRevision?.Content ?? store.Content : null;
    /// <summary>
    /// Never null: a fresh empty layout is returned when the store has none or the chat does not
    /// match.
    /// </summary>
    public DesignLayout Layout => MatchesCurrentChat ? store.Layout ?? new DesignLayout() : new DesignLayout();
    public ObservableCollection<DesignRevision> Revisions { get; } = [];
    public ObservableCollection<DesignDecision> Decisions { get; } = [];
    public ObservableCollection<AttachmentDto> Attachments { get; } = [];
    public IReadOnlyList<string> NodeTypes => store.Capabilities?.NodeTypes ?? [];
    public IReadOnlyList<string> EdgeTypes => store.Capabilities?.EdgeTypes ?? [];
    /// <summary>
    /// Values offered to SendAsync; SendChatAsync always passes "auto".
    /// </summary>
    public string[] Intents { get; } = ["auto", "explain", "edit"];
    /// <summary>
    /// Changing IsBusy re-evaluates the arrange and clear commands, because both require an idle
    /// view model.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ArrangeNodesCommand), nameof(ClearGraphCommand))]
    [NotifyPropertyChangedFor(nameof(CanArrangeNodes), nameof(CanClearGraph))]
    private bool isBusy;
    [ObservableProperty] private bool isInspectorOpen;
    [ObservableProperty] private string? error;
    /// <summary>
    /// Localized once, when the view model is constructed.
    /// </summary>
    [ObservableProperty] private string newTitle = UiText.Get("Новая архитектура");
    [ObservableProperty] private string newRequirements = "";
    [ObservableProperty] private string documentTitle = "";
    [ObservableProperty] private string requirements = "";
    [ObservableProperty] private string constraintsText = "";
    [ObservableProperty] private string nodeType = "service";
    [ObservableProperty] private string edgeType = "http";
    [ObservableProperty] private string selectionLabel = "";
    [ObservableProperty] private string selectionDescription = "";
    [ObservableProperty] private string selectionTechnology = "";
    [ObservableProperty] private bool selectionLocked;
    [ObservableProperty] private string decisionText = "";
    [ObservableProperty] private bool decisionLocked;
    [ObservableProperty] private DesignDecision? selectedDecision;
    [ObservableProperty] private string prompt = "";
    [ObservableProperty] private string intent = "auto";
    [ObservableProperty] private string? selectedDescription;
    public SystemDesignDetailsViewModel Details { get; } = new();
    private string? detailsDocumentId;
    private string? highlightedDetailsGeneration;
    public event EventHandler? GraphChanged, LayoutArranged;
    public bool HasDocument => MatchesCurrentChat && store.Document is not null;
    public bool HasConflict => MatchesCurrentChat && store.HasConflict;
    /// <summary>
    /// Besides the store flag, only these three denial reasons count; capabilities that deny
    /// generation for any other reason do not ask for a subscription.
    /// </summary>
    public bool RequiresSubscription => store.RequiresSubscription ||
        store.Capabilities?.Access is { CanGenerate: false, Reason: "subscription_required" or "free_limit_reached" or "subscription_expired" };
    public bool IsGenerationActive => MatchesCurrentChat && store.HasActiveGeneration;
    /// <summary>
    /// Unlike the graph properties, this checks only the active chat id and not the loaded
    /// document's chat.
    /// </summary>
    public bool HasPendingOperation => ChatId is null
        ? store.PendingOperation is not null
        : store.ActiveChatId == ChatId && store.PendingOperation is not null;
    public bool IsPreview => previewRevision is not null;
    /// <summary>
    /// True both when there is no graph and when it has zero nodes; a graph with only edges or
    /// tables still counts as empty here.
    /// </summary>
    public bool IsGraphEmpty => Graph?.Nodes.Count is null or 0;
    public bool CanEdit => HasDocument && !IsPreview && !store.IsReadOnly;
    public bool CanArrangeNodes => CanEdit && !IsBusy && !HasConflict && Graph?.Nodes.Count > 0;
    /// <summary>
    /// Requires an editable, idle, conflict-free document with no active generation or pending
    /// operation, plus at least one non-empty collection. The nullable detail collections count
    /// only when present.
    /// </summary>
    public bool CanClearGraph {
        get {
            if (!CanEdit || IsBusy || HasConflict || IsGenerationActive || HasPendingOperation || Graph is null) return false;
            return Graph.Nodes.Count > 0 || Graph.Edges.Count > 0 || Graph.Decisions.Count > 0 ||
                   Graph.Tables?.Count > 0 || Graph.TableRelations?.Count > 0 || Graph.Endpoints?.Count > 0 ||
                   Graph.LoadEstimates?.Count > 0;
        }
    }
    public bool IsReadOnly => store.IsReadOnly;
    /// <summary>
    /// The poller's manual-check state is only surfaced while a generation is active.
    /// </summary>
    public bool NeedsManualCheck => IsGenerationActive && poller.NeedsManualCheck;
    /// <summary>
    /// With a known remote copy the message gives its revision, title and node count; otherwise a
    /// generic prompt is shown.
    /// </summary>
    public string ConflictSummary => store.ConflictingDocument is { } remote
        ? UiText.Format($"На сервере версия {remote.ContentRevision}: {remote.Content.Title}, элементов: {remote.Content.Nodes.Count}. Ваш черновик сохранён отдельно.")
        : UiText.Get("Ваши изменения сохранены локально. Выберите, какую версию продолжить редактировать.");
    /// <summary>
    /// Checked in priority order: preview, then conflict, saving, unsaved changes, and finally
    /// saved.
    /// </summary>
    public string SaveStatus => previewRevision is { } p ? UiText.Format($"Просмотр версии {p.ContentRevision}") : store.HasConflict ? UiText.Get("Есть конфликт версий") : store.IsSaving ? UiText.Get("Сохраняем…") : store.IsDirty ? UiText.Get("Изменения ещё не сохранены") : UiText.Get("Сохранено");
    /// <summary>
    /// A needed manual check wins, then an awaited refresh, then the generation status. An unknown
    /// or missing status falls back to the pending-operation message, or to empty text.
    /// </summary>
    public string OperationStatus => NeedsManualCheck ? UiText.Relocalize(poller.ErrorMessage ?? UiText.Get("Не удалось получить состояние генерации.")) : Progress.IsAwaitingRefresh ? UiText.Get("Обновляем результат автоматически…") : Generation?.Status switch {
        "queued" or "running" => Progress.StageText,
        "completed" => UiText.Get("Команда выполнена"),
        "failed" => UiText.Get("Не удалось выполнить команду"),
        "cancelled" => UiText.Get("Команда отменена"),
        "conflict" => UiText.Get("Документ изменился во время выполнения команды"),
        _ when HasPendingOperation => UiText.Get("Восстанавливаем результат предыдущей операции…"),
        _ => ""
    };

    /// <summary>
    /// Platform capabilities default to the Windows set when none are given. Both Changed events
    /// share one handler, and both are detached in Dispose.
    /// </summary>
    public SystemDesignViewModel(ISystemDesignStore store, IBackendApiClient api, IExternalBrowserService browser,
        IScreenCaptureService capture, IAnalyticsService analytics, IPlatformCapabilities? platformCapabilities = null)
    {
        // Feeds CanCaptureScreen, which gates the screen-capture command.
        PlatformCapabilities = platformCapabilities ?? RallaLio.Platform.Abstractions.PlatformCapabilities.Windows;
        this.store = store; this.api = api; this.browser = browser; this.capture = capture; this.analytics = analytics;
        autosave = new SystemDesignAutosave(store);
        poller = new SystemDesignGenerationPoller(store);
        store.Changed += HandleStoreChanged;
        poller.Changed += HandleStoreChanged;
    }

    /// <summary>
    /// Document mode: clears ChatId, loads the session's documents and opens the first one. An
    /// empty list leaves nothing open.
    /// </summary>
    public async Task InitializeAsync(string interviewSessionId)
    {
        ChatId = null; sessionId = interviewSessionId;
        await RunAsync(async () => { await RefreshDocumentsAsync(); if (Documents.Count > 0) await OpenCoreAsync(Documents[0].Id); });
        NotifyState();
    }

    public async Task InitializeChatAsync(string interviewSessionId, string chatId, bool createIfMissing,
        CancellationToken token = default)
    {
        // The increment happens before anything else, so every earlier chat operation is already
        // stale by the time this call awaits.
        var version = ++chatVersion;
        // The previous chat's token is cancelled and disposed before the new linked one replaces
        // it, so requests still running for the old chat are cancelled.
        chatLifetime?.Cancel();
        chatLifetime?.Dispose();
        chatLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, token);
        var cancellation = chatLifetime.Token;
        // Stopped before switching so it does not keep polling the previous chat's generation.
        poller.Stop();
        sessionId = interviewSessionId;
        ChatId = chatId;
        // The state is reset before the first await, so the UI immediately shows an empty, busy
        // view instead of the previous chat's graph.
        IsBusy = true;
        Error = null;
        selectedNodeIds.Clear();
        selectedEdgeId = null;
        previewRevision = null;
        shownGenerationId = null;
        Generations.Clear();
        Revisions.Clear();
        Attachments.Clear();
        NotifyState();
        try
        {
            await store.OpenChatAsync(chatId, createIfMissing, cancellation);
            // Both checks are needed. The token catches cancellation; the version catches a newer
            // call that did not cancel this token. A stale call skips syncing and polling.
            cancellation.ThrowIfCancellationRequested();
            if (version != chatVersion) return;
            SynchronizeFields();
            StartPolling();
            NotifyState();
        }
        catch (Exception exception) when (IsExpected(exception) && !cancellation.IsCancellationRequested)
        {
            Error = FriendlyError(exception);
            throw;
        }
        finally
        {
            // IsBusy is cleared only by the call that still owns the current version; a newer call
            // clears it itself.
            if (version == chatVersion) { IsBusy = false; NotifyState(); }
        }
    }

    /// <summary>
    /// Reloads the same chat without creating it, and does nothing in document mode.
    /// </summary>
    public Task RefreshChatAsync(CancellationToken token = default) => ChatId is null
        ? Task.CompletedTask
        : InitializeChatAsync(sessionId, ChatId, false, token);

    public async Task SendChatAsync(string content, IReadOnlyList<string> attachmentIds,
        CancellationToken token = default)
    {
        // Unlike the RunAsync commands, preconditions here throw, so the caller decides how to
        // show them.
        if (ChatId is null || store.Document?.ChatId != ChatId)
            throw new InvalidOperationException(UiText.Get("Схема чата ещё загружается. Попробуйте через несколько секунд."));
        if (IsBusy) throw new InvalidOperationException(UiText.Get("Дождитесь завершения текущего действия со схемой."));
        if (IsPreview) throw new ArgumentException(UiText.Get("Вернитесь к текущей версии, чтобы отправить команду."));
        var version = chatVersion;
        // Linked to the caller, to lifetime and to the current chat; without a chat token only the
        // first two apply.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token, chatLifetime?.Token ?? CancellationToken.None);
        IsBusy = true;
        Error = null;
        try
        {
            // Same flush-then-generate order as SendAsync, for the same reason.
            await autosave.FlushAsync(linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            await store.GenerateAsync(content, "auto", selectedNodeIds.ToArray(), attachmentIds, linked.Token);
        }
        finally
        {
            // Runs even when generation fails. StartPolling starts the poller only if the store
            // reports an active generation.
            if (version == chatVersion) { IsBusy = false; StartPolling(); NotifyState(); }
        }
    }

    /// <summary>
    /// Not gated by IsBusy, and its exceptions go to the caller.
    /// </summary>
    public async Task CancelChatGenerationAsync(CancellationToken token = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token, chatLifetime?.Token ?? CancellationToken.None);
        await store.CancelGenerationAsync(linked.Token);
        NotifyState();
    }

    /// <summary>
    /// Bumping the version makes every in-flight operation of this chat discard its result. The
    /// token is cancelled here but disposed only by the next InitializeChatAsync or by Dispose.
    /// </summary>
    public async Task DeactivateChatAsync(CancellationToken token = default)
    {
        chatVersion++;
        chatLifetime?.Cancel();
        poller.Stop();
        poller.SetVisible(false);
        Progress.SetVisible(false);
        // A flush failure is shown but does not stop PreserveDraftAsync, whose own exceptions
        // reach the caller.
        try { await autosave.FlushAsync(token); }
        catch (Exception exception) when (IsExpected(exception) && !token.IsCancellationRequested) { Error = FriendlyError(exception); }
        await store.PreserveDraftAsync(token);
        IsBusy = false;
        NotifyState();
    }

    [RelayCommand]
    private async Task ToggleInspectorAsync()
    {
        // History is fetched only when the inspector opens, and only if a document is loaded.
        IsInspectorOpen = !IsInspectorOpen;
        if (IsInspectorOpen && HasDocument) await RunAsync(RefreshHistoryAsync);
    }

    private async Task RefreshDocumentsAsync()
    {
        // Uses the view model's lifetime token, not the chat token.
        var documents = await store.ListDocumentsAsync(sessionId, lifetime.Token);
        Documents.Clear();
        foreach (var document in documents) Documents.Add(document);
    }

    [RelayCommand]
    private Task CreateDocumentAsync() => RunAsync(async () =>
    {
        // After the store call, any preview is cleared and both the document list and the history
        // are reloaded.
        await store.CreateAsync(sessionId, NewTitle, NewRequirements, lifetime.Token);
        previewRevision = null;
        await RefreshDocumentsAsync();
        await RefreshHistoryAsync();
    });

    [RelayCommand]
    private Task OpenDocumentAsync(DesignDocument document) => document is null ? Task.CompletedTask : RunAsync(() => OpenCoreAsync(document.Id));

    /// <summary>
    /// Pending edits of the current document are flushed before switching, and the poller is
    /// stopped so it does not follow the old document. After opening, the selection is reset,
    /// fields are synced and history loaded; polling restarts only if the new document has an
    /// active generation.
    /// </summary>
    private async Task OpenCoreAsync(string documentId)
    {
        await autosave.FlushAsync(lifetime.Token);
        poller.Stop();
        await store.OpenAsync(documentId, lifetime.Token);
        selectedNodeIds.Clear();
        selectedEdgeId = null;
        previewRevision = null;
        Attachments.Clear();
        SynchronizeFields();
        await RefreshHistoryAsync();
        StartPolling();
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(() => autosave.FlushAsync(lifetime.Token));

    [RelayCommand]
    private Task DeleteDocumentAsync() => RunAsync(async () =>
    {
        // The document is deleted on the server first, and local lists are cleared only after that
        // succeeds. The refreshed list is not reopened automatically.
        await store.DeleteAsync(lifetime.Token);
        poller.Stop();
        previewRevision = null;
        Generations.Clear();
        Revisions.Clear();
        Attachments.Clear();
        await RefreshDocumentsAsync();
    });

    private void UpdateMetadata()
    {
        // Skipped while fields are being filled from the store and whenever editing is not
        // allowed. Otherwise all three text fields are written together as one new content value.
        if (synchronizing || !CanEdit || store.Content is not { } content) return;
        store.UpdateContent(content with
        {
            Title = DocumentTitle,
            Requirements = Requirements,
            Constraints = ParseConstraints(ConstraintsText)
        });
    }

    /// <summary>One constraint per non-blank line, trimmed.</summary>
    private static string[] ParseConstraints(string text) =>
        text.Split(['\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    partial void OnDocumentTitleChanged(string value) => UpdateMetadata();
    partial void OnRequirementsChanged(string value) => UpdateMetadata();
    /// <summary>
    /// Constraints are split on '\n' with entries trimmed, so "a\r\n  b \n\n" becomes ["a", "b"];
    /// trimming also removes the '\r' from Windows line endings.
    /// </summary>
    partial void OnConstraintsTextChanged(string value) => UpdateMetadata();

    /// <summary>
    /// Choosing a decision loads its text and lock state into the editors; a null choice resets
    /// both.
    /// </summary>
    partial void OnSelectedDecisionChanged(DesignDecision? value)
    {
        DecisionText = value?.Text ?? "";
        DecisionLocked = value?.Locked ?? false;
    }

    /// <summary>Sync the canvas selection; explicit property updates avoid reflection binding in generated UI.</summary>
    public void Select(IReadOnlyCollection<string> nodes, string? edgeId)
    {
        selectedNodeIds.Clear();
        selectedNodeIds.AddRange(nodes);
        selectedEdgeId = edgeId;
        var first = Graph?.Nodes.FirstOrDefault(item => nodes.Contains(item.Id));
        var edge = Graph?.Edges.FirstOrDefault(item => item.Id == edgeId);
        SelectionLabel = first?.Label ?? edge?.Label ?? "";
        SelectionDescription = first?.Description ?? edge?.Description ?? "";
        SelectionTechnology = first?.Technology ?? "";
        SelectionLocked = first?.Locked ?? edge?.Locked ?? false;
        // The type pickers change only when an element of that kind is selected, so AddNode keeps
        // using the last type chosen.
        if (first is not null) NodeType = first.Type;
        if (edge is not null) EdgeType = edge.Type;
        SelectedDescription = first is not null ? UiText.Format($"Выбрано элементов: {nodes.Count}") : edge is not null ? UiText.Get("Выбрана связь") : UiText.Get("Выберите элемент или связь на схеме");
    }

    /// <summary>
    /// Positions for unknown node ids are ignored. Each undragged node follows its nearest dragged
    /// ancestor by that ancestor's movement.
    /// </summary>
    public void MoveNodes(IReadOnlyList<DesignPosition> positions)
    {
        if (!CanEdit || store.Document is null) return;
        // Both X and Y are clamped to plus or minus this limit after the offsets are applied.
        var maximum = store.Capabilities.Limits.CoordinateAbsMax;
        var nodes = store.Content.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        var draggedParents = positions.Where(position => nodes.ContainsKey(position.NodeId))
                                      .ToDictionary(position => position.NodeId, StringComparer.Ordinal);
        if (draggedParents.Count == 0) return;
        var updatedPositions = new Dictionary<string, DesignPosition>(draggedParents, StringComparer.Ordinal);
        foreach (var node in nodes.Values)
        {
            if (draggedParents.ContainsKey(node.Id)) continue;
            string? parentId = node.ParentId;
            // The visited set stops the ancestor walk if parent ids form a cycle; the walk also
            // ends at a parent id that is not in the graph.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            while (parentId is not null && visited.Add(parentId) && nodes.TryGetValue(parentId, out _))
            {
                // The nearest dragged ancestor wins, and the loop breaks so farther ancestors are
                // not applied on top.
                if (draggedParents.TryGetValue(parentId, out var start))
                {
                    var parentIndex = store.Content.Nodes.ToList().FindIndex(candidate => candidate.Id == parentId);
                    // Nodes without stored positions fall back to a four-column grid: index 5
                    // gives (5 % 4 * 220, 5 / 4 * 120) = (220, 120). Example: a parent moved from
                    // (100, 100) to (150, 80) moves a child at (300, 200) to (350, 180).
                    var oldStart = Layout.Nodes.FirstOrDefault(position => position.NodeId == parentId) ?? new DesignPosition(parentId, parentIndex % 4 * 220, parentIndex / 4 * 120);
                    var childIndex = store.Content.Nodes.ToList().FindIndex(candidate => candidate.Id == node.Id);
                    var oldChild = Layout.Nodes.FirstOrDefault(position => position.NodeId == node.Id) ?? new DesignPosition(node.Id, childIndex % 4 * 220, childIndex / 4 * 120);
                    updatedPositions[node.Id] = oldChild with { X = oldChild.X + start.X - oldStart.X, Y = oldChild.Y + start.Y - oldStart.Y };
                    break;
                }
                parentId = nodes[parentId].ParentId;
            }
        }
        // Clamping comes after the offset. With a limit of 5000, a child pushed to x 5200 stays at
        // 5000.
        var updates = updatedPositions.Values.Select(position => position with
        {
            X = Math.Clamp(position.X, -maximum, maximum),
            Y = Math.Clamp(position.Y, -maximum, maximum)
        }).ToArray();
        // Entries for updated ids are replaced, and the new entries are placed after all untouched
        // ones.
        store.UpdateLayout(new DesignLayout
        {
            Nodes = Layout.Nodes.Where(item => !updates.Any(update => update.NodeId == item.NodeId)).Concat(updates).ToArray()
        });
    }

    [RelayCommand(CanExecute = nameof(CanArrangeNodes))]
    private void ArrangeNodes()
    {
        // Rechecked because the method body runs even if it is called while the command is
        // disabled.
        if (!CanArrangeNodes || store.Content is not { } content) return;
        try
        {
            Error = null;
            // Unlike Edit, stored positions are discarded and every node is placed again. The
            // store is updated only if the result differs, while LayoutArranged is raised either
            // way. Argument errors from arranging or validating become Error.
            var layout = SystemDesignAutoLayout.Arrange(content, Layout, keepStoredPositions: false, store.Capabilities.Limits.CoordinateAbsMax);
            SystemDesignValidation.Validate(content, layout, store.Capabilities);
            if (!layout.Nodes.SequenceEqual(Layout.Nodes)) store.UpdateLayout(layout);
            LayoutArranged?.Invoke(this, EventArgs.Empty);
        }
        catch (ArgumentException exception) { Error = UiText.Relocalize(exception.Message); }
    }

    [RelayCommand(CanExecute = nameof(CanClearGraph))]
    private async Task ClearGraphAsync()
    {
        // The linked token is disposed when this method returns, which happens after RunAsync has
        // finished with it.
        if (!CanClearGraph || store.Content is not { } content) return;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, chatLifetime?.Token ?? CancellationToken.None);
        await RunAsync(async () =>
        {
            cancellation.Token.ThrowIfCancellationRequested();
            // Only the element collections are emptied; every other content field, such as title,
            // requirements and constraints, is carried over by the with expression.
            var cleared = content with
            {
                Nodes = Array.Empty<DesignNode>(),
                Edges = Array.Empty<DesignEdge>(),
                Decisions = Array.Empty<DesignDecision>(),
                Tables = Array.Empty<DesignTable>(),
                TableRelations = Array.Empty<DesignTableRelation>(),
                Endpoints = Array.Empty<DesignEndpoint>(),
                LoadEstimates = Array.Empty<DesignLoadEstimate>()
            };
            var layout = new DesignLayout();
            // Validation runs before any state changes, so a rejection leaves the graph and
            // selection untouched.
            SystemDesignValidation.Validate(cleared, layout, store.Capabilities);
            selectedNodeIds.Clear();
            selectedEdgeId = null;
            store.UpdateContent(cleared);
            store.UpdateLayout(layout);
            // Saved immediately rather than left to autosave.
            await autosave.FlushAsync(cancellation.Token);
        });
    }

    /// <summary>
    /// New ids are GUIDs formatted without dashes. The node-count limit is checked before adding,
    /// and Edit then places the node through auto-layout.
    /// </summary>
    [RelayCommand] private void AddNode() => Edit(content =>
    {
        var id = Guid.NewGuid().ToString("N");
        if (content.Nodes.Count >= store.Capabilities.Limits.MaxNodes)
            throw new ArgumentException(UiText.Get("Достигнут предел элементов схемы."));
        var node = new DesignNode(id, NodeType, UiText.Get("Новый элемент"), "");
        return content with { Nodes = content.Nodes.Append(node).ToArray() };
    });

    /// <summary>
    /// Needs exactly one node or an edge. If one node and an edge are both selected, both get the
    /// same label, description and lock. Blank technology is stored as null.
    /// </summary>
    [RelayCommand] private void ApplySelection() => Edit(content => {
        if (selectedNodeIds.Count != 1 && selectedEdgeId is null) throw new ArgumentException(UiText.Get("Для изменения свойств выберите один элемент или одну связь."));
        return content with
        {
            Nodes = content.Nodes.Select(node => selectedNodeIds.Count == 1 && selectedNodeIds[0] == node.Id ? node with { Label = SelectionLabel, Description = SelectionDescription, Technology = string.IsNullOrWhiteSpace(SelectionTechnology) ? null : SelectionTechnology, Type = NodeType, Locked = SelectionLocked } : node).ToArray(),
            Edges = content.Edges.Select(edge => edge.Id == selectedEdgeId ? edge with { Label = SelectionLabel, Description = SelectionDescription, Type = EdgeType, Locked = SelectionLocked } : edge).ToArray()
        };
    });

    /// <summary>
    /// Exactly two nodes are required, and edge direction follows the selection order: the first
    /// selected node is the source.
    /// </summary>
    [RelayCommand] private void ConnectSelection() => Edit(content =>
    {
        if (selectedNodeIds.Count != 2) throw new ArgumentException(UiText.Get("Выберите два элемента, удерживая Ctrl."));
        if (content.Edges.Count >= store.Capabilities.Limits.MaxEdges)
            throw new ArgumentException(UiText.Get("Достигнут предел связей."));
        var edge = new DesignEdge(Guid.NewGuid().ToString("N"), selectedNodeIds[0], selectedNodeIds[1], EdgeType, "", "");
        return content with { Edges = content.Edges.Append(edge).ToArray() };
    });

    /// <summary>
    /// A new group node is appended after its members. Selected nodes that already had a parent are
    /// moved into the new group.
    /// </summary>
    [RelayCommand] private void GroupSelection() => Edit(content =>
    {
        if (selectedNodeIds.Count == 0) throw new ArgumentException(UiText.Get("Сначала выберите элементы для группы."));
        var id = Guid.NewGuid().ToString("N");
        return content with
        {
            Nodes = content.Nodes.Select(node => selectedNodeIds.Contains(node.Id) ? node with { ParentId = id } : node)
                                 .Append(new DesignNode(id, "group", UiText.Get("Группа"), "")).ToArray()
        };
    });

    /// <summary>
    /// Only the selected nodes lose their parent; the group node itself remains.
    /// </summary>
    [RelayCommand] private void UngroupSelection() => Edit(content => content with
    {
        Nodes = content.Nodes.Select(node => selectedNodeIds.Contains(node.Id) ? node with { ParentId = null } : node).ToArray()
    });

    /// <summary>
    /// Removes the selected nodes and moves their children to the top level. It also removes the
    /// selected edge and every edge touching a removed node.
    /// </summary>
    [RelayCommand] private void DeleteSelection() => Edit(content => content with
    {
        Nodes = content.Nodes.Where(node => !selectedNodeIds.Contains(node.Id))
                             .Select(node => selectedNodeIds.Contains(node.ParentId ?? "") ? node with { ParentId = null } : node).ToArray(),
        Edges = content.Edges.Where(edge => edge.Id != selectedEdgeId && !selectedNodeIds.Contains(edge.Source) && !selectedNodeIds.Contains(edge.Target)).ToArray()
    });

    /// <summary>
    /// Works as an upsert by id: saving an existing decision replaces it and moves it to the end of
    /// the list.
    /// </summary>
    [RelayCommand] private void SaveDecision() => Edit(content =>
    {
        if (string.IsNullOrWhiteSpace(DecisionText)) throw new ArgumentException(UiText.Get("Введите архитектурное решение."));
        var decision = new DesignDecision(SelectedDecision?.Id ?? Guid.NewGuid().ToString("N"), DecisionText, DecisionLocked);
        return content with { Decisions = content.Decisions.Where(item => item.Id != decision.Id).Append(decision).ToArray() };
    });

    /// <summary>
    /// With no selection the filter compares against null, so no decision is removed.
    /// </summary>
    [RelayCommand] private void DeleteDecision() => Edit(content => content with { Decisions = content.Decisions.Where(item => item.Id != SelectedDecision?.Id).ToArray() });
    [RelayCommand] private void NewDecision() { SelectedDecision = null; DecisionText = ""; DecisionLocked = false; }

    /// <summary>
    /// Shared pipeline for every manual edit. Apply the change, detach stale table and endpoint
    /// links, place new nodes, validate, then store. An ArgumentException from any step becomes
    /// Error and nothing is written.
    /// </summary>
    private void Edit(Func<DesignContent, DesignContent> change)
    {
        if (!CanEdit || store.Content is not { } content) return;
        try
        {
            Error = null;
            var updated = DetachInvalidDetailReferences(change(content));
            var layout = SystemDesignAutoLayout.Arrange(updated, Layout, keepStoredPositions: true, store.Capabilities.Limits.CoordinateAbsMax);
            SystemDesignValidation.Validate(updated, layout, store.Capabilities);
            store.UpdateContent(updated);
            // The layout is written only when positions changed, so pure text edits do not produce
            // a layout update.
            if (!layout.Nodes.SequenceEqual(Layout.Nodes)) store.UpdateLayout(layout);
        }
        catch (ArgumentException exception) { Error = UiText.Relocalize(exception.Message); }
    }

    [RelayCommand]
    private Task SendAsync() => RunAsync(async () =>
    {
        // Prompt and attachments are cleared only after GenerateAsync returns, so a failed command
        // keeps them for another try.
        if (IsPreview) throw new ArgumentException(UiText.Get("Вернитесь к текущей версии, чтобы отправить команду."));
        // Preserve local edits before the asynchronous command. The store captures its base revision/content only now,
        // so a remote user's newer graph cannot be silently overwritten afterwards.
        await autosave.FlushAsync(lifetime.Token);
        await store.GenerateAsync(Prompt, Intent, selectedNodeIds.ToArray(), Attachments.Select(item => item.Id).ToArray(), lifetime.Token);
        Prompt = "";
        Attachments.Clear();
        StartPolling();
        await RefreshHistoryAsync();
    });

    [RelayCommand]
    private Task CancelGenerationAsync() => RunAsync(async () =>
    {
        await store.CancelGenerationAsync(lifetime.Token);
        await RefreshHistoryAsync();
    });

    [RelayCommand]
    private Task CheckGenerationAsync() => RunAsync(async () =>
    {
        // Lets the user ask for generation state when the poller needs a manual check; history is
        // refreshed afterwards.
        await poller.CheckNowAsync(lifetime.Token);
        await RefreshHistoryAsync();
    });

    [RelayCommand]
    private Task RetryOperationAsync() => RunAsync(async () =>
    {
        // In document mode the document list is reloaded too, because the retried operation may
        // have changed it.
        await store.RetryPendingAsync(lifetime.Token);
        StartPolling();
        if (ChatId is null) await RefreshDocumentsAsync();
        await RefreshHistoryAsync();
    });

    // Capability-gated instead of false-enabled: macOS needs an explicit, testable permission flow first.
    public IPlatformCapabilities PlatformCapabilities { get; }
    /// <summary>
    /// Backs the command's CanExecute and is checked again inside the command.
    /// </summary>
    private bool CanCaptureScreen() => PlatformCapabilities.ScreenCapture;

    /// <summary>
    /// The attachment limit is checked before anything is tracked. On macOS a permission denial
    /// shows a permission message and uploads nothing; elsewhere the same exception reaches
    /// RunAsync as an expected error.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCaptureScreen))]
    private Task CaptureScreenAsync() => CanCaptureScreen() ? RunAsync(async () =>
    {
        if (Attachments.Count >= store.Capabilities.Limits.MaxAttachments)
            throw new ArgumentException(UiText.Get("Достигнут предел изображений для команды."));
        analytics.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.ScreenCaptureStarted, sessionId));
        ScreenCapture image;
        try
        {
            image = await capture.CaptureFullScreenAsync(lifetime.Token);
        }
        catch (UnauthorizedAccessException) when (OperatingSystem.IsMacOS())
        {
            Error = RallaLio.Desktop.Shared.Localization.PlatformUiText.MacScreenPermission;
            return;
        }
        // The attachment appears locally only after the upload succeeds, and completion is tracked
        // only then.
        var attachment = await api.UploadAttachmentAsync(sessionId, image.PngBytes, lifetime.Token);
        Attachments.Add(attachment);
        analytics.Track(AnalyticsEventFactory.Simple(AnalyticsEventName.ScreenCaptureCompleted, sessionId));
    }) : Task.CompletedTask;

    [RelayCommand]
    private Task RemoveAttachmentAsync(AttachmentDto attachment) => attachment is null ? Task.CompletedTask : RunAsync(async () =>
    {
        // Removed locally only after the server deletion succeeds.
        await api.DeleteAttachmentAsync(attachment.Id, lifetime.Token);
        Attachments.Remove(attachment);
    });

    /// <summary>
    /// Lists are cleared before the no-document early return, so a closed document shows an empty
    /// history. Generations are listed only in document mode. The version is checked after each
    /// await, so a chat switch drops stale pages.
    /// </summary>
    private async Task RefreshHistoryAsync()
    {
        var version = chatVersion;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, chatLifetime?.Token ?? CancellationToken.None);
        generationPage = revisionPage = 1;
        Generations.Clear(); Revisions.Clear();
        if (store.Document is null) return;
        if (ChatId is null)
        {
            var generations = await store.ListGenerationsAsync(1, linked.Token);
            if (version != chatVersion) return;
            foreach (var item in generations) Generations.Add(item);
        }
        var revisions = await store.ListRevisionsAsync(1, linked.Token);
        if (version != chatVersion) return;
        foreach (var item in revisions) Revisions.Add(item);
    }

    [RelayCommand]
    private Task MoreGenerationsAsync() => RunAsync(async () =>
    {
        // The page counter advances only after its items are added, so a failed load retries the
        // same page.
        foreach (var item in await store.ListGenerationsAsync(generationPage + 1, lifetime.Token)) Generations.Add(item);
        generationPage++;
    });

    [RelayCommand]
    private Task MoreRevisionsAsync() => RunAsync(async () =>
    {
        foreach (var item in await store.ListRevisionsAsync(revisionPage + 1, lifetime.Token)) Revisions.Add(item);
        revisionPage++;
    });

    [RelayCommand]
    private Task PreviewRevisionAsync(DesignRevision revision) => revision is null ? Task.CompletedTask : RunAsync(async () =>
    {
        // Pending edits are flushed before the preview replaces the displayed graph.
        await autosave.FlushAsync(lifetime.Token);
        previewRevision = await store.GetRevisionAsync(revision.ContentRevision, lifetime.Token);
        NotifyState();
    });

    [RelayCommand]
    private void EndPreview() { previewRevision = null; NotifyState(); }

    [RelayCommand]
    private Task RestoreRevisionAsync() => previewRevision is null ? Task.CompletedTask : RunAsync(async () =>
    {
        // The preview is cleared only after the restore succeeds.
        await store.RestoreAsync(previewRevision.ContentRevision, lifetime.Token);
        previewRevision = null;
        await RefreshHistoryAsync();
    });

    [RelayCommand]
    private Task KeepLocalAsync() => RunAsync(() => store.KeepLocalAsync(lifetime.Token));

    [RelayCommand]
    // Accept the conflicting remote document. Its revision check remains authoritative on any repeated save.
    private Task AcceptRemoteAsync() => RunAsync(() => store.AcceptRemoteAsync(lifetime.Token));

    [RelayCommand]
    private void OpenAccount() => browser.Open(ProductEndpoints.Account);

    /// <summary>
    /// Returns true only when the flush succeeds and the store reports neither unsaved changes nor
    /// a conflict.
    /// </summary>
    public async Task<bool> FlushBeforeLeavingAsync()
    {
        try
        {
            await autosave.FlushAsync(lifetime.Token);
            return !store.IsDirty && !store.HasConflict;
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            Error = FriendlyError(exception);
            return false;
        }
    }

    public void SetVisible(bool visible)
    {
        // Visibility is passed to both the poller and the progress view.
        poller.SetVisible(visible);
        Progress.SetVisible(visible);
    }

    /// <summary>
    /// Falls back to keeping a local draft; returns true if either the flush or the draft succeeds.
    /// </summary>
    public async Task<bool> PrepareShutdownAsync()
    {
        if (await FlushBeforeLeavingAsync()) return true;
        try
        {
            await store.PreserveDraftAsync(lifetime.Token);
            return true;
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            Error = UiText.Get("Не удалось сохранить черновик на этом компьютере. Оставьте окно открытым и повторите сохранение.");
            return false;
        }
    }

    /// <summary>
    /// Fire-and-forget: ObservePollingAsync handles expected errors itself and notifies once
    /// polling ends.
    /// </summary>
    private void StartPolling() { if (store.HasActiveGeneration) _ = ObservePollingAsync(); }

    private async Task ObservePollingAsync()
    {
        try { await poller.StartAsync(lifetime.Token); }
        catch (Exception exception) when (IsExpected(exception)) { Error = FriendlyError(exception); }
        NotifyState();
    }

    private void HandleStoreChanged(object? sender, EventArgs args)
    {
        // Events can arrive off the UI thread, so notification is posted to the dispatcher unless
        // this is already the UI thread.
        if (lifetime.IsCancellationRequested) return;
        if (Dispatcher.UIThread.CheckAccess()) NotifyState();
        else Dispatcher.UIThread.Post(NotifyState);
    }

    /// <summary>Keeps text controls usable without making the read model depend on its editing state.</summary>
    private void SynchronizeFields()
    {
        // Does nothing when there is no content. The flag stops the property handlers from writing
        // the copied values back.
        if (store.Content is not { } content) return;
        synchronizing = true;
        try
        {
            DocumentTitle = content.Title;
            Requirements = content.Requirements;
            // Text that already reads as the stored list is kept, so a typed newline or space stays.
            if (!ParseConstraints(ConstraintsText).SequenceEqual(content.Constraints))
                ConstraintsText = string.Join('\n', content.Constraints);
            // Decisions are rebuilt only when they differ, and the previous selection is restored
            // by id, so an unchanged list keeps its selected item.
            var selectedId = SelectedDecision?.Id;
            if (!Decisions.SequenceEqual(content.Decisions))
            {
                Decisions.Clear();
                foreach (var decision in content.Decisions) Decisions.Add(decision);
                SelectedDecision = Decisions.FirstOrDefault(item => item.Id == selectedId);
            }
        }
        finally { synchronizing = false; }
    }

    /// <summary>
    /// Order matters: progress and errors first, then fields, missing positions and details, then
    /// selection pruning against the final graph, and finally the change notifications.
    /// </summary>
    private void NotifyState()
    {
        if (lifetime.IsCancellationRequested) return;
        Progress.Update(Generation, Generation?.IsTerminal == true && HasPendingOperation, NeedsManualCheck,
            IsGenerationActive ? poller.ErrorMessage : null, poller.IsPollingSlowly);
        // A store error takes precedence over a poller error, and a poller error counts only while
        // a generation is active.
        if (store.ErrorMessage is not null || (IsGenerationActive && poller.ErrorMessage is not null))
            Error = UiText.Relocalize(store.ErrorMessage ?? poller.ErrorMessage);
        SynchronizeFields();
        EnsureMissingPositions();
        UpdateDetailsState();
        // Drops selected ids and the edge id that no longer exist, for example after a generation
        // or deletion replaced the graph.
        selectedNodeIds.RemoveAll(id => Graph?.Nodes.Any(node => node.Id == id) != true);
        if (Graph?.Edges.Any(edge => edge.Id == selectedEdgeId) != true) selectedEdgeId = null;
        foreach (var name in new[] { nameof(ChatId), nameof(Generation), nameof(HasDocument), nameof(HasConflict), nameof(RequiresSubscription), nameof(IsGenerationActive), nameof(HasPendingOperation), nameof(IsPreview), nameof(IsGraphEmpty), nameof(CanEdit), nameof(CanArrangeNodes), nameof(IsReadOnly), nameof(NeedsManualCheck), nameof(SaveStatus), nameof(OperationStatus), nameof(NodeTypes), nameof(EdgeTypes), nameof(ConflictSummary) })
            OnPropertyChanged(name);
        ArrangeNodesCommand.NotifyCanExecuteChanged();
        // CanClearGraph is not in the name list above, so it is raised here separately.
        OnPropertyChanged(nameof(CanClearGraph));
        ClearGraphCommand.NotifyCanExecuteChanged();
        GraphChanged?.Invoke(this, EventArgs.Empty);
        // The history refresh is scheduled once per terminal generation; in chat mode it happens
        // only while the inspector is open.
        if (!IsBusy && Generation is { IsTerminal: true } completed && shownGenerationId != completed.Id)
        {
            shownGenerationId = completed.Id;
            if (ChatId is null || IsInspectorOpen) _ = RunAsync(RefreshHistoryAsync);
        }
    }

    /// <summary>Places newly generated nodes without changing existing nodes. The operation is local until autosave.</summary>
    private void EnsureMissingPositions()
    {
        // Skipped for previews, conflicts, read-only documents and re-entrant calls. It returns
        // early when every node already has a position.
        if (placingNodes || !HasDocument || IsPreview || store.HasConflict || store.IsReadOnly || store.Content is not { } content) return;
        var existing = Layout.Nodes.Select(position => position.NodeId).ToHashSet(StringComparer.Ordinal);
        if (content.Nodes.All(node => existing.Contains(node.Id))) return;
        placingNodes = true;
        try
        {
            var layout = SystemDesignAutoLayout.Arrange(content, Layout, keepStoredPositions: true, store.Capabilities.Limits.CoordinateAbsMax);
            SystemDesignValidation.Validate(content, layout, store.Capabilities);
            store.UpdateLayout(layout);
        }
        catch (ArgumentException exception) { Error = UiText.Relocalize(exception.Message); }
        finally { placingNodes = false; }
    }

    /// <summary>
    /// Overlapping calls are dropped silently while busy, not queued.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (IsBusy || lifetime.IsCancellationRequested) return;
        // A chat switch owns state restoration and must not be blocked by the completed previous operation.
        var version = chatVersion;
        IsBusy = true;
        Error = null;
        try
        {
            await operation();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested || version != chatVersion) { }
        catch (Exception exception) when (IsExpected(exception))
        {
            if (version != chatVersion) return;
            Error = FriendlyError(exception);
            // A 402 also records a paywall analytics event.
            if (exception is ApiException { StatusCode: 402 }) analytics.Track(AnalyticsEventFactory.Paywall("subscription_required"));
        }
        finally { if (version == chatVersion) { IsBusy = false; NotifyState(); } }
    }

    /// <summary>
    /// Exceptions outside this list are not caught by the handlers that use it and reach the
    /// caller.
    /// </summary>
    private static bool IsExpected(Exception exception) => exception is ApiException or HttpRequestException or
        OperationCanceledException or ArgumentException or InvalidOperationException or IOException or
        UnauthorizedAccessException or JsonException or System.ComponentModel.Win32Exception or
        System.Security.Cryptography.CryptographicException or FormatException;

    /// <summary>
    /// Arms are tested in order: 401 and 402 by status first, then error codes, then other
    /// statuses. A 403 carrying "email_not_verified" therefore gets the e-mail message.
    /// </summary>
    private static string FriendlyError(Exception exception) => exception switch
    {
        ApiException { StatusCode: 401 } => UiText.Get("Время входа истекло. Войдите снова."),
        ApiException { StatusCode: 402 } => UiText.Get("Для продолжения работы с AI нужна подписка. Схему можно редактировать вручную."),
        ApiException { Error.Code: "email_not_verified" } => UiText.Get("Подтвердите адрес электронной почты."),
        ApiException { Error.Code: "design_revision_conflict" } => UiText.Get("Документ изменился на сервере. Ваш черновик сохранён. Выберите, как разрешить конфликт."),
        ApiException { Error.Code: "session_not_active" } => UiText.Get("Сессия завершена. Откройте другую сессию."),
        ApiException { Error.Code: "idempotency_conflict" } => UiText.Get("Не удалось повторить эту операцию. Проверьте состояние документа перед новой командой."),
        ApiException { StatusCode: 403 } => UiText.Get("Это действие недоступно вашему аккаунту."),
        ApiException { StatusCode: 404 } => UiText.Get("Документ или операция больше недоступны."),
        ApiException { StatusCode: 413 or 422 } => UiText.Get("Слишком большой документ или неверные данные. Уменьшите запрос и проверьте поля."),
        ApiException { StatusCode: 429 } => UiText.Get("Слишком много запросов. Подождите немного и повторите проверку."),
        ArgumentException e => UiText.Relocalize(e.Message),
        _ => UiText.Get("Не удалось завершить действие. Черновик сохранён локально; проверьте соединение и попробуйте снова.")
    };


    /// <summary>
    /// Lifetime is cancelled early so that store events raised during teardown are ignored.
    /// Handlers are detached before lifetime is disposed, which happens last.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Progress.Dispose();
        lifetime.Cancel();
        poller.Dispose();
        autosave.Dispose();
        chatLifetime?.Cancel();
        chatLifetime?.Dispose();
        store.Changed -= HandleStoreChanged;
        poller.Changed -= HandleStoreChanged;
        lifetime.Dispose();
    }

    /// <summary>
    /// When the graph holds only tables, relations or endpoints, the message says no components
    /// exist instead of prompting for a description.
    /// </summary>
    public string EmptyGraphMessage => Graph is { Tables.Count: > 0 } or { TableRelations.Count: > 0 } or { Endpoints.Count: > 0 }
        ? UiText.Get("Архитектурных компонентов пока нет.")
        : UiText.Get("Опишите архитектуру в поле сообщения ниже.");

    /// <summary>
    /// Opening a different document resets the details panel and its highlight memory.
    /// </summary>
    private void UpdateDetailsState()
    {
        var id = HasDocument ? store.Document?.Id : null;
        if (id != detailsDocumentId)
        {
            detailsDocumentId = id;
            highlightedDetailsGeneration = null;
            Details.Reset();
        }
        IReadOnlyList<string>? highlight = null;
        // Each completed generation is highlighted at most once, and only after the document has
        // reached the result's revision, with a missing revision treated as 0. A result at
        // revision 12 waits while the document is at 11 and is highlighted at 12.
        if (!IsPreview && !HasConflict && !HasPendingOperation && HasDocument &&
            Generation is { Status: "completed" } completed && completed.Result is { } result &&
            store.Document!.ContentRevision >= (result.ContentRevision ?? 0) &&
            highlightedDetailsGeneration != completed.Id)
        {
            highlightedDetailsGeneration = completed.Id;
            // Only "graph_updated" results name changed sections; other kinds pass an empty list,
            // and null is passed when no new highlight applies.
            highlight = result.Kind == "graph_updated" ? result.ChangedSections : [];
        }
        Details.Update(Graph, store.Capabilities?.Features, highlight);
        OnPropertyChanged(nameof(EmptyGraphMessage));
    }

    /// <summary>Detaches tables and endpoints from nodes that were removed or no longer have a matching type.</summary>
    private static DesignContent DetachInvalidDetailReferences(DesignContent content)
    {
        // Tables keep their link only to an existing "database" node, and endpoints only to an
        // existing "service" or "api_gateway" node; other links are set to null.
        var nodes = content.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        var tables = content.Tables;
        var endpoints = content.Endpoints;
        if (tables?.Any(table => table.DatabaseNodeId is { } id && (!nodes.TryGetValue(id, out var node) || node.Type != "database")) == true)
            tables = tables.Select(table => table.DatabaseNodeId is { } id && (!nodes.TryGetValue(id, out var node) || node.Type != "database")
                ? table with { DatabaseNodeId = null } : table).ToArray();
        if (endpoints?.Any(endpoint => endpoint.ServiceNodeId is { } id && (!nodes.TryGetValue(id, out var node) || node.Type is not ("service" or "api_gateway"))) == true)
            endpoints = endpoints.Select(endpoint => endpoint.ServiceNodeId is { } id && (!nodes.TryGetValue(id, out var node) || node.Type is not ("service" or "api_gateway"))
                ? endpoint with { ServiceNodeId = null } : endpoint).ToArray();
        // The original instance is returned when nothing was detached, so an unchanged edit keeps
        // its reference.
        return ReferenceEquals(tables, content.Tables) && ReferenceEquals(endpoints, content.Endpoints) ? content
            : content with { Tables = tables, Endpoints = endpoints };
    }

    /// <summary>
    /// Re-localizes texts already on screen; nothing is done after disposal.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        if (disposed) return;
        if (Error is not null) Error = UiText.Relocalize(Error);
        if (SelectedDescription is not null) SelectedDescription = UiText.Relocalize(SelectedDescription);
    }
}
