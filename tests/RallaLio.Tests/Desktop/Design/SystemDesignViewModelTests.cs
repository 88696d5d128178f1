/*
 * Drives SystemDesignViewModel and the shell's design features through the program host that
 * ShellTestHost builds, against BackendStandIn. The tests cover design detection at sign-in, a
 * chat prompt refused while unpaid and then drawing a graph, and canvas editing with save and
 * delete. They also cover opening the workspace from the shell, revision preview and restore,
 * saving on shutdown with cleanup on sign-out, and the node rules for tables and groups. Every
 * test runs on the UI thread through OnUiThreadAsync and calls SignInAsync first. The "Desktop
 * shell" collection keeps these tests from running in parallel with the others in it.
 */
using Microsoft.Extensions.DependencyInjection;
using RallaLio.Application.Common;
using RallaLio.Application.Contracts;
using RallaLio.Application.SystemDesign;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Tests.Desktop.Shell;

namespace RallaLio.Tests.Desktop.Design;

/// <summary>The design jobs through SystemDesignViewModel as the program's host joins it, against the backend stand-in.</summary>
[Collection("Desktop shell")]
public sealed class SystemDesignViewModelTests
{
    private const string Password = "design-pass-1";

    /// <summary>
    /// Registers through the test host, signs the shell in and waits for design to be reported
    /// available. It then creates a session and chat through the same provider's API client, so the
    /// shell works on data of the signed-in account.
    /// </summary>
    private static async Task<(ShellViewModel Shell, string SessionId, string ChatId)> SignInAsync(ShellTestHost test, IServiceProvider services, string email)
    {
        await test.RegisterAsync(email, Password);
        var shell = await ShellTestHost.SignInAsync(services, email, Password);
        // Feature detection runs after sign-in without being awaited.
        await ShellTestHost.WaitUntilAsync(() => shell.IsSystemDesignAvailable);
        var api = services.GetRequiredService<IBackendApiClient>();
        var session = await api.CreateSessionAsync(new CreateSessionRequest("Design", null, null, null, "ru", [], null), CancellationToken.None);
        var chat = await api.CreateChatAsync(session.Id, new CreateChatRequest("Design chat", "auto"), CancellationToken.None);
        return (shell, session.Id, chat.Id);
    }

    [Fact]
    public Task Sign_in_detects_design_and_the_chat_prompt_is_refused_unpaid_then_draws_a_graph() => ShellTestHost.OnUiThreadAsync(async () =>
    {
        await using var test = await ShellTestHost.StartAsync();
        using var host = test.CreateProgramHost();
        var (shell, sessionId, chatId) = await SignInAsync(test, host.Services, "chat-design@example.com");
        var design = shell.ChatDesign!;
        var redraws = 0;
        // Counting GraphChanged events checks that the view is told to redraw, not only that Graph
        // gets a value.
        design.GraphChanged += (_, _) => redraws++;

        await design.InitializeChatAsync(sessionId, chatId, createIfMissing: true);
        Assert.True(design.HasDocument);
        // Before SetPaid the backend answers 402, which surfaces as an ApiException and also
        // switches RequiresSubscription on.
        var refused = await Assert.ThrowsAsync<ApiException>(() => design.SendChatAsync("Сервис заказов с кэшем и очередью", []));
        Assert.Equal(402, refused.StatusCode);
        Assert.True(design.RequiresSubscription);

        test.Backend.Store.SetPaid("chat-design@example.com");
        await design.SendChatAsync("Сервис заказов с кэшем и очередью", []);
        Assert.True(design.IsGenerationActive);
        // A manual check during the active generation must leave no error and must not ask for a
        // further manual check. The test then polls until the status is "completed" and nothing is
        // active.
        await design.CheckGenerationCommand.ExecuteAsync(null);
        Assert.Null(design.Error);
        Assert.False(design.NeedsManualCheck);
        await ShellTestHost.WaitUntilAsync(() => design.Generation?.Status == "completed" && !design.IsGenerationActive);

        Assert.Equal("Команда выполнена", design.OperationStatus);
        Assert.NotEmpty(design.Graph!.Nodes);
        Assert.True(redraws > 0);
        // The server offers capacity estimates, so the load tab can be opened.
        design.Details.IsLoadSelected = true;
        Assert.True(design.Details.IsLoadSelected);
        // Newly placed nodes get positions that the autosave sends as a layout-only save.
        await ShellTestHost.WaitUntilAsync(() => design.Layout.Nodes.Count == design.Graph.Nodes.Count && design.SaveStatus == "Сохранено");
    });

    [Fact]
    public Task Workspace_document_is_created_edited_on_the_canvas_saved_and_deleted() => ShellTestHost.OnUiThreadAsync(async () =>
    {
        await using var test = await ShellTestHost.StartAsync();
        using var host = test.CreateProgramHost();
        var (_, sessionId, _) = await SignInAsync(test, host.Services, "workspace@example.com");
        // Resolved from the host and disposed by using when the test ends.
        using var workspace = host.Services.GetRequiredService<SystemDesignViewModel>();
        await workspace.InitializeAsync(sessionId);
        Assert.Empty(workspace.Documents);

        workspace.NewTitle = "Платежи";
        await workspace.CreateDocumentCommand.ExecuteAsync(null);
        // The first node uses the default NodeType and the second "database"; both get the default
        // label checked below.
        workspace.AddNodeCommand.Execute(null);
        workspace.NodeType = "database";
        workspace.AddNodeCommand.Execute(null);
        var ids = workspace.Graph!.Nodes.Select(node => node.Id).ToArray();
        // Selecting both nodes with no edge lets ConnectSelectionCommand join them with one edge.
        workspace.Select(ids, null);
        workspace.ConnectSelectionCommand.Execute(null);
        // With several nodes and an edge selected, the fields apply to the edge alone.
        workspace.Select(ids, workspace.Graph!.Edges[0].Id);
        workspace.SelectionLabel = "gRPC";
        workspace.ApplySelectionCommand.Execute(null);
        Assert.Equal(["Новый элемент", "Новый элемент", "gRPC"], workspace.Graph!.Nodes.Select(node => node.Label).Append(workspace.Graph.Edges[0].Label));
        // Grouping adds a group node, which is why the saved content holds three nodes.
        workspace.GroupSelectionCommand.Execute(null);
        // Moving a node marks the document unsaved until SaveCommand runs.
        workspace.MoveNodes([new DesignPosition(ids[0], 400, 80)]);
        Assert.Equal("Изменения ещё не сохранены", workspace.SaveStatus);
        await workspace.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Сохранено", workspace.SaveStatus);
        Assert.Single(workspace.Documents);
        var saved = workspace.Store.Document!;
        Assert.Equal(3, saved.Content.Nodes.Count);
        Assert.Single(saved.Content.Edges);
        // The moved position is saved in the layout together with the document.
        Assert.Contains(saved.Layout.Nodes, position => position is { X: 400, Y: 80 } && position.NodeId == ids[0]);
        // Deleting leaves no error, an empty document list and no open document.
        await workspace.DeleteDocumentCommand.ExecuteAsync(null);
        Assert.Null(workspace.Error);
        Assert.Empty(workspace.Documents);
        Assert.False(workspace.HasDocument);
    });

    [Fact]
    public Task The_documents_button_opens_the_active_sessions_workspace() => ShellTestHost.OnUiThreadAsync(async () =>
    {
        await using var test = await ShellTestHost.StartAsync();
        using var host = test.CreateProgramHost();
        var (shell, sessionId, _) = await SignInAsync(test, host.Services, "documents@example.com");
        // The document is created directly through ISystemDesignApi before the shell opens the
        // workspace, so the workspace finds an existing document to open.
        var document = await host.Services.GetRequiredService<ISystemDesignApi>().CreateDocumentAsync(
            sessionId, new DesignCreateRequest("Платежи", ""), Guid.NewGuid().ToString());
        // OpenSystemDesignCommand reads ActiveSessionId to pick whose documents to list.
        shell.ActiveSessionId = sessionId;

        await shell.OpenSystemDesignCommand.ExecuteAsync(null);

        // The workspace window lists the session's documents and opens the first in the shared store.
        var store = host.Services.GetRequiredService<ISystemDesignStore>();
        // Opening through the documents button binds the store to the document alone, with no
        // chat.
        Assert.Null(store.ActiveChatId);
        Assert.Equal(document.Id, store.Document?.Id);
        // Closes the design window so it does not outlive the test.
        host.Services.GetRequiredService<RallaLio.Desktop.Shared.Navigation.IWindowCoordinator>().CloseSystemDesignForSignOut();
    });

    [Fact]
    public Task A_revision_is_previewed_read_only_and_restored() => ShellTestHost.OnUiThreadAsync(async () =>
    {
        await using var test = await ShellTestHost.StartAsync();
        using var host = test.CreateProgramHost();
        var (_, sessionId, _) = await SignInAsync(test, host.Services, "history@example.com");
        using var workspace = host.Services.GetRequiredService<SystemDesignViewModel>();
        await workspace.InitializeAsync(sessionId);
        // The new document starts at content revision 1, and saving the title change makes
        // revision 2.
        await workspace.CreateDocumentCommand.ExecuteAsync(null);
        workspace.DocumentTitle = "Вторая версия";
        await workspace.SaveCommand.ExecuteAsync(null);

        await workspace.ToggleInspectorCommand.ExecuteAsync(null);
        // Revisions are listed newest first, so index 1 is the original revision.
        Assert.Equal([2L, 1L], workspace.Revisions.Select(revision => revision.ContentRevision));
        // Previewing revision 1 shows its graph with its original title and makes the workspace
        // read-only.
        await workspace.PreviewRevisionCommand.ExecuteAsync(workspace.Revisions[1]);
        Assert.True(workspace.IsPreview);
        Assert.False(workspace.CanEdit);
        Assert.Equal("Новая архитектура", workspace.Graph!.Title);

        // Restoring writes the previewed content as a new newest revision with Source "restore",
        // leaves preview mode and brings the old title back.
        await workspace.RestoreRevisionCommand.ExecuteAsync(null);
        Assert.Null(workspace.Error);
        Assert.False(workspace.IsPreview);
        Assert.Equal("Новая архитектура", workspace.DocumentTitle);
        Assert.Equal("restore", workspace.Revisions[0].Source);
    });

    [Fact]
    public Task Shutdown_saves_pending_edits_and_sign_out_clears_the_design() => ShellTestHost.OnUiThreadAsync(async () =>
    {
        await using var test = await ShellTestHost.StartAsync();
        using var host = test.CreateProgramHost();
        var (shell, sessionId, _) = await SignInAsync(test, host.Services, "leave@example.com");
        using var workspace = host.Services.GetRequiredService<SystemDesignViewModel>();
        await workspace.InitializeAsync(sessionId);
        await workspace.CreateDocumentCommand.ExecuteAsync(null);
        // Each line of ConstraintsText becomes one stored constraint.
        workspace.ConstraintsText = "p99 < 200 мс\n";
        // The typed line break stays in the box while the stored list drops the empty line.
        Assert.Equal("p99 < 200 мс\n", workspace.ConstraintsText);

        // PrepareShutdownAsync saves pending edits and returns true when closing may go ahead. The
        // stored list shows the empty trailing line was dropped.
        var prepared = await workspace.PrepareShutdownAsync();
        Assert.Null(workspace.Error);
        Assert.True(prepared);
        Assert.Equal(["p99 < 200 мс"], workspace.Store.Document!.Content.Constraints);

        // Logging out clears the store without the command awaiting it, so the test polls until
        // Document is null before checking that Capabilities is cleared too.
        await shell.LogoutCommand.ExecuteAsync(null);
        await ShellTestHost.WaitUntilAsync(() => workspace.Store.Document is null);
        Assert.Null(workspace.Store.Capabilities);
    });

    [Fact]
    public Task Deleting_a_database_node_detaches_its_table_and_moving_a_group_moves_its_children() => ShellTestHost.OnUiThreadAsync(async () =>
    {
        await using var test = await ShellTestHost.StartAsync();
        using var host = test.CreateProgramHost();
        var (_, sessionId, _) = await SignInAsync(test, host.Services, "rules@example.com");
        using var workspace = host.Services.GetRequiredService<SystemDesignViewModel>();
        await workspace.InitializeAsync(sessionId);
        await workspace.CreateDocumentCommand.ExecuteAsync(null);
        var store = workspace.Store;
        // Sets content straight through the store: a database node "db" holding table "orders",
        // and a group "box" containing "api".
        store.UpdateContent(store.Content! with
        {
            Nodes = [new DesignNode("db", "database", "DB", ""), new DesignNode("box", "group", "Box", ""), new DesignNode("api", "service", "API", "", ParentId: "box")],
            Tables = [new DesignTable { Id = "orders", Name = "orders", DatabaseNodeId = "db" }]
        });
        store.UpdateLayout(new DesignLayout { Nodes = [new("db", 0, 0), new("box", 100, 50), new("api", 120, 80)] });

        // Moving the group by (+60, +20) moves its child by the same amount, so api goes from
        // (120, 80) to (180, 100).
        workspace.MoveNodes([new DesignPosition("box", 160, 70)]);
        Assert.Contains(new DesignPosition("api", 180, 100), workspace.Layout.Nodes);
        workspace.Select(["db"], null);
        // Deleting the database node keeps the table but clears its DatabaseNodeId, and removes
        // the node's layout position.
        workspace.DeleteSelectionCommand.Execute(null);

        Assert.Null(workspace.Error);
        Assert.Null(workspace.Graph!.Tables!.Single().DatabaseNodeId);
        Assert.DoesNotContain(workspace.Layout.Nodes, position => position.NodeId == "db");
    });
}
