/*
 * Wires the interview window to its services and view model, and ties the platform registrations
 * to the time the window is open. HandleOpened registers capture protection, attaches one hotkey
 * delivery path and registers the toggle, chat and voice hotkeys. HandleClosed undoes each of
 * these and drops the view model subscription. HandleDataContextChanged moves the property and
 * design-graph subscriptions to the new ShellViewModel. Property changes renew any hotkeys whose
 * captured shortcut, session or chat has gone stale, and routed events drive the keyboard
 * handling, hover hints and auto-scroll to the newest message.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using RallaLio.Desktop.Shared.Branding;
using RallaLio.Desktop.Shared.Input;
using RallaLio.Desktop.Shared.Privacy;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Views;

/// <summary>
/// The window's life: construction, the view model subscription, privacy and hotkey registration
/// while open, keyboard shortcuts, inline hints and the scroll-to-latest button.
/// </summary>
public partial class InterviewWindow : Window
{
    /// <summary>
    /// A global chat hotkey, bound to the view model, session and chat that were active when it was
    /// registered.
    /// </summary>
    private sealed record ChatHotkeyRegistration(
        ChatShortcutAction Action,
        ShellViewModel Owner,
        string? SessionId,
        string? ChatId);

    /// <summary>
    /// Any of the services may be null. Only the privacy, hotkey and activation services are kept
    /// in fields; the cursor service, task-switcher service and logger go straight to helpers.
    /// </summary>
    public InterviewWindow(
        IWindowPrivacyService? windowPrivacyService,
        IGlobalHotkeyService? globalHotkeyService,
        IWindowActivationService? windowActivationService,
        IWindowCursorService? windowCursorService,
        IWindowTaskSwitcherService? windowTaskSwitcherService,
        ILogger<InterviewWindow>? logger)
    {
        this.windowPrivacyService = windowPrivacyService;
        this.globalHotkeyService = globalHotkeyService;
        this.windowActivationService = windowActivationService;
        fixedArrowCursorGuard = new FixedArrowCursorGuard(this, windowCursorService);
        macOSWindowResizeController = new MacOSWindowResizeController(this);
        passiveWindowDragController = new PassiveWindowDragController(this);
        focusDiagnostics = WindowFocusDiagnostics.FromEnvironment(logger);
        // InitializeComponent creates the named controls, so it must run before any of them is
        // touched below.
        InitializeComponent();
        Icon = ApplicationBranding.TryGetIcon();

        InitializeAnswerPresentation();
        InitializeSmoothScrolling();
        AttachmentsList.ItemTemplate = CreateAttachmentPreviewTemplate();
        if (windowTaskSwitcherService is not null)
        {
            WindowTaskSwitcher.Attach(this, windowTaskSwitcherService, windowActivationService, logger);
        }

        Opened += HandleOpened;
        Closed += HandleClosed;
        Activated += OnWindowActivated;
        Deactivated += OnWindowDeactivated;
        PropertyChanged += OnWindowPropertyChanged;
        DataContextChanged += HandleDataContextChanged;
        // Tunnel routing lets the window see shortcut keys before the focused control, such as the
        // message box, handles them.
        AddHandler(KeyDownEvent, HandleShortcutKeyDown, RoutingStrategies.Tunnel);
        KeyUp += HandleChatShortcutKeyUp;
        KeyUp += HandleVoiceShortcutKeyUp;
        // This handler is also tunnelled, so Enter reaches it before the text box can act on the
        // key.
        MessageBox.AddHandler(KeyDownEvent, HandleMessageBoxKeyDown, RoutingStrategies.Tunnel);
        ConversationArea.SizeChanged += HandleDesignViewportSizeChanged;
        MessageScrollViewer.ScrollChanged += HandleMessageScrollChanged;
        // Canvas edits flow back to the current view model's design; when no model or design is
        // subscribed, they are dropped.
        InlineDesignCanvas.SelectionChanged += (_, _) => subscribedViewModel?.ChatDesign?.Select(
            InlineDesignCanvas.SelectedNodeIds,
            InlineDesignCanvas.SelectedEdgeId);
        InlineDesignCanvas.NodesMoved += (_, positions) => subscribedViewModel?.ChatDesign?.MoveNodes(positions);
    }

    /// <summary>
    /// Brings the window back when the session is opened again while it is hidden.
    /// </summary>
    public void RestoreFromActivation()
    {
        // A window hidden by the toggle shortcut is brought back through SetShortcutHidden, so the
        // hidden flag stays in step with the window; otherwise a plain Show is enough.
        if (isShortcutHidden)
        {
            SetShortcutHidden(false);
        }
        else
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        // Activate runs on every path, so the restored window also takes focus.
        Activate();
    }

    private void HandleOpened(object? sender, EventArgs args)
    {
        // The handle is stored because privacy and hotkey registration, and their later removal,
        // all need the same value. It is zero when the platform gives none, and then neither
        // hotkey hook below is attached.
        registeredWindowHandle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (subscribedViewModel?.Capabilities.CaptureProtection == true && windowPrivacyService is not null)
        {
            // A failed registration is reported to the view model, but the cursor guard below
            // still starts.
            isWindowPrivacyRegistered = windowPrivacyService.RegisterWindow(registeredWindowHandle);
            if (!isWindowPrivacyRegistered)
            {
                subscribedViewModel.ReportCaptureProtectionRegistrationFailure();
            }

            fixedArrowCursorGuard.Start();
        }

        // Windows delivers hotkeys as window messages; the other platforms raise Activated. Opened
        // comes again with each Show after Hide, while the hook stays attached until Closed.
        if (!isHotkeyHookAttached && OperatingSystem.IsWindows() && registeredWindowHandle != IntPtr.Zero)
        {
            Win32Properties.AddWndProcHookCallback(this, HandleWndProc);
            isHotkeyHookAttached = true;
        }
        else if (!isHotkeyHookAttached && globalHotkeyService is not null && registeredWindowHandle != IntPtr.Zero)
        {
            globalHotkeyService.Activated += HandleGlobalHotkeyActivated;
            isHotkeyHookAttached = true;
        }

        // These calls run on every Opened, so each Show after Hide registers the hotkeys again.
        AttachActivationPolicy();
        RegisterGlobalToggleHotkey();
        RegisterGlobalChatHotkeys();
        RegisterGlobalVoiceHotkey();
        UpdateAnswerPresentationObservation();
    }

    /// <summary>
    /// Undoes HandleOpened. Hotkeys are unregistered before their delivery hook is removed, and
    /// privacy is unregistered with the same handle it was registered with. The view model is told
    /// that the design and performance views are no longer visible before its subscriptions are
    /// dropped.
    /// </summary>
    private void HandleClosed(object? sender, EventArgs args)
    {
        UnregisterGlobalToggleHotkey();
        UnregisterGlobalChatHotkeys();
        UnregisterGlobalVoiceHotkey();
        if (isHotkeyHookAttached)
        {
            // This branch mirrors the one in HandleOpened, so the path removed is the one that was
            // attached there.
            if (OperatingSystem.IsWindows())
            {
                Win32Properties.RemoveWndProcHookCallback(this, HandleWndProc);
            }
            else if (globalHotkeyService is not null)
            {
                globalHotkeyService.Activated -= HandleGlobalHotkeyActivated;
            }

            isHotkeyHookAttached = false;
        }

        DetachActivationPolicy();
        if (isWindowPrivacyRegistered)
        {
            windowPrivacyService?.UnregisterWindow(registeredWindowHandle);
            isWindowPrivacyRegistered = false;
        }

        fixedArrowCursorGuard.Close();
        macOSWindowResizeController.Dispose();
        passiveWindowDragController.Dispose();
        answerPresentationTimer?.Stop();
        CancelScrollToLatest();
        if (subscribedViewModel is { } model)
        {
            model.SetDesignWindowVisible(false);
            model.Chat.SetPerformanceWindowVisible(false);
            model.PropertyChanged -= HandleViewModelPropertyChanged;
            if (model.ChatDesign is { } design)
            {
                design.GraphChanged -= HandleInlineDesignChanged;
                design.LayoutArranged -= HandleInlineDesignChanged;
            }

            // Clearing the field makes later canvas selection, move and design-change events do
            // nothing.
            subscribedViewModel = null;
        }
    }

    private void HandleDataContextChanged(object? sender, EventArgs args)
    {
        // The old model's subscriptions are removed before the field is replaced; otherwise the
        // old model would keep calling into this window.
        if (subscribedViewModel is not null)
        {
            subscribedViewModel.PropertyChanged -= HandleViewModelPropertyChanged;
        }

        if (subscribedViewModel?.ChatDesign is { } previousDesign)
        {
            previousDesign.GraphChanged -= HandleInlineDesignChanged;
            previousDesign.LayoutArranged -= HandleInlineDesignChanged;
        }

        subscribedViewModel = DataContext as ShellViewModel;
        if (subscribedViewModel is not null)
        {
            subscribedViewModel.PropertyChanged += HandleViewModelPropertyChanged;
        }

        if (subscribedViewModel?.ChatDesign is { } design)
        {
            design.GraphChanged += HandleInlineDesignChanged;
            design.LayoutArranged += HandleInlineDesignChanged;
            // Calling the handler once directly makes the canvas show the new design's current
            // graph without waiting for a change event.
            HandleInlineDesignChanged(design, EventArgs.Empty);
        }

        // The model menu and answer observation are refreshed even when the new DataContext is not
        // a ShellViewModel.
        RebuildModelMenu();
        UpdateAnswerPresentationObservation();
    }

    /// <summary>
    /// The inline panel draws the chat's design; changes may come from any thread.
    /// </summary>
    private void HandleInlineDesignChanged(object? sender, EventArgs args)
    {
        // Re-posting to the UI thread and returning keeps SetGraph on the thread that owns the
        // canvas. The design is read again there, so a model swapped in meanwhile is the one
        // drawn.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => HandleInlineDesignChanged(sender, args));
            return;
        }

        if (subscribedViewModel?.ChatDesign is { } design)
        {
            InlineDesignCanvas.SetGraph(design.Graph, design.Layout);
        }
    }

    /// <summary>
    /// Registrations capture the shortcut text and the active session and chat, so they are
    /// renewed when any of these changes.
    /// </summary>
    private void HandleViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            // A language switch announces every property at once (null); the menu texts follow it.
            case null or nameof(ShellViewModel.ModelOptions):
                RebuildModelMenu();
                return;
            case nameof(ShellViewModel.SelectedModel):
                UpdateModelMenuSelection();
                return;
            // Changing the toggle shortcut renews the toggle and chat registrations but not the
            // voice one.
            case nameof(ShellViewModel.ToggleWindowShortcut):
                RegisterGlobalToggleHotkey();
                RegisterGlobalChatHotkeys();
                return;
            case nameof(ShellViewModel.ActiveSessionId) or nameof(ShellViewModel.ActiveChatId):
                RegisterGlobalChatHotkeys();
                RegisterGlobalVoiceHotkey();
                return;
            // Any other property whose name ends in Shortcut renews the chat and voice hotkeys.
            // This arm comes after the exact names, so ToggleWindowShortcut is caught by its own
            // arm first.
            case { } name when name.EndsWith("Shortcut", StringComparison.Ordinal):
                RegisterGlobalChatHotkeys();
                RegisterGlobalVoiceHotkey();
                return;
        }
    }

    /// <summary>
    /// Activated arrives on the hotkey service's thread; it is handled on the UI thread against the
    /// registrations current there.
    /// </summary>
    private void HandleGlobalHotkeyActivated(object? sender, GlobalHotkeyActivatedEventArgs args) =>
        Dispatcher.UIThread.Post(() =>
        {
            // The voice hotkey is checked first. Once its id and handle match, it returns even if
            // the model, session or chat has changed since registration, so a stale voice press is
            // swallowed rather than tried against the chat or toggle hotkeys.
            if (isGlobalVoiceHotkeyRegistered && args.Id == voiceRecordingHotkeyId
                && args.WindowHandle == voiceHotkeyWindowHandle)
            {
                if (DataContext is ShellViewModel viewModel
                    && ReferenceEquals(viewModel, voiceHotkeyOwner)
                    && viewModel.ActiveSessionId == voiceHotkeySessionId
                    && viewModel.ActiveChatId == voiceHotkeyChatId)
                {
                    ExecuteVoiceShortcut(viewModel);
                }

                return;
            }

            // A chat hotkey is looked up by id only when the press came for the handle the chat
            // hotkeys were registered on.
            if (args.WindowHandle == chatHotkeyWindowHandle
                && chatHotkeys.TryGetValue(args.Id, out var registration))
            {
                DispatchGlobalChatShortcut(registration);
                return;
            }

            if (isGlobalToggleHotkeyRegistered && args.Id == toggleWindowHotkeyId
                && args.WindowHandle == registeredWindowHandle)
            {
                SetShortcutHidden(!isShortcutHidden);
            }
        });

    private void HandleShortcutKeyDown(object? sender, KeyEventArgs args)
    {
        // A key already handled by an inner control, or a window without a ShellViewModel, is left
        // alone.
        if (args.Handled || DataContext is not ShellViewModel model)
        {
            return;
        }

        // The voice shortcut is tried first, and the chat shortcut only when voice did not take
        // the key. Handled is set when either one did.
        if (TryHandleVoiceShortcut(ShortcutGesture.Format(args.Key, args.KeyModifiers), model)
            || TryHandleChatShortcut(args, model))
        {
            args.Handled = true;
        }
    }

    /// <summary>
    /// Enter sends the message; Shift+Enter starts a new line.
    /// </summary>
    private void HandleMessageBoxKeyDown(object? sender, KeyEventArgs args)
    {
        // Only bare Enter is taken; a key with any modifier is left to the text box.
        if (args.Key != Key.Enter || args.KeyModifiers != KeyModifiers.None
            || DataContext is not ShellViewModel model)
        {
            return;
        }

        // Handled is set even when the send command cannot run, so a bare Enter never reaches the
        // text box.
        args.Handled = true;
        // The text is copied into the model before the command runs, so the command sends exactly
        // what the box shows.
        model.MessageText = MessageBox.Text ?? string.Empty;
        Execute(model.SendMessageCommand);
    }

    /// <summary>
    /// Checking CanExecute first makes a disabled command a silent no-op.
    /// </summary>
    private static void Execute(ICommand command)
    {
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    private void HandleHintPointerEntered(object? sender, PointerEventArgs args)
    {
        if (sender is Control control)
        {
            ShowInlineHint(control);
        }
    }

    private void HandleHintPointerExited(object? sender, PointerEventArgs args)
    {
        // Only the control whose hint is showing may hide it, so leaving an older control does not
        // close a newer hint.
        if (ReferenceEquals(sender, hintedControl))
        {
            HideInlineHint();
        }
    }

    /// <summary>
    /// Shows the control's Tag as a hint under it, or above it when there is no room below, kept
    /// inside the window by InlineHintEdgeInset.
    /// </summary>
    private void ShowInlineHint(Control control)
    {
        // The hint is hidden when there is no text, or when TranslatePoint gives no position
        // relative to this window.
        if (control.Tag is not string text || string.IsNullOrWhiteSpace(text)
            || control.TranslatePoint(default, this) is not { } origin)
        {
            HideInlineHint();
            return;
        }

        hintedControl = control;
        InlineHintText.Text = text;
        // The hint width is capped by InlineHintMaxWidth and by the window width minus both
        // insets, and it never goes below zero.
        InlineHintHost.MaxWidth = Math.Min(InlineHintMaxWidth, Math.Max(0, Bounds.Width - 2 * InlineHintEdgeInset));
        InlineHintHost.IsVisible = true;
        // Measuring at infinite size gives the hint's natural size under that MaxWidth, which is
        // needed before it can be placed.
        InlineHintHost.Measure(Size.Infinity);
        var size = InlineHintHost.DesiredSize;
        // The hint is centred under the control, then clamped between the insets. The outer Max
        // stops the upper bound falling below the lower one when the hint is wider than the room.
        // For example, a 400-wide window with a 300-wide hint and an inset of 8 allows left from 8
        // to 92.
        var left = Math.Clamp(
            origin.X + (control.Bounds.Width - size.Width) / 2,
            InlineHintEdgeInset,
            Math.Max(InlineHintEdgeInset, Bounds.Width - size.Width - InlineHintEdgeInset));
        var top = origin.Y + control.Bounds.Height + InlineHintGap;
        // When the bottom edge would cross the lower inset, the hint moves above the control. Max
        // keeps the moved hint from rising past the top inset.
        if (top + size.Height > Bounds.Height - InlineHintEdgeInset)
        {
            top = Math.Max(InlineHintEdgeInset, origin.Y - size.Height - InlineHintGap);
        }

        Canvas.SetLeft(InlineHintHost, left);
        Canvas.SetTop(InlineHintHost, top);
    }

    private void HideInlineHint()
    {
        hintedControl = null;
        InlineHintHost.IsVisible = false;
    }

    private void HandleScrollToLatestClick(object? sender, RoutedEventArgs args) => ScrollToLatest();

    /// <summary>
    /// Follows the newest text while the view sits at the bottom; once the user scrolled up, the
    /// button offers the way back instead.
    /// </summary>
    private void HandleMessageScrollChanged(object? sender, ScrollChangedEventArgs args)
    {
        // When the content grew and no scroll-to-latest run is active, the gap to the bottom
        // before this change is rebuilt by taking off this change's deltas.
        if (args.ExtentDelta.Y > 0 && !IsScrollToLatestRunning)
        {
            // Example: extent 1000 after growing by 100, viewport 400 and offset 500 with no
            // offset change give 1000-100-400-500 = 0, so the view was at the bottom and follows
            // the new text.
            var previousGap = MessageScrollViewer.Extent.Height - args.ExtentDelta.Y
                - MessageScrollViewer.Viewport.Height - (MessageScrollViewer.Offset.Y - args.OffsetDelta.Y);
            // A gap of up to 24 units still counts as being at the bottom.
            if (previousGap <= 24)
            {
                MessageScrollViewer.ScrollToEnd();
            }
        }

        UpdateScrollButton();
    }

    private void UpdateScrollButton()
    {
        var gap = MessageScrollViewer.Extent.Height - MessageScrollViewer.Viewport.Height - MessageScrollViewer.Offset.Y;
        // The button appears once more than 24 units remain below the view, and stays hidden while
        // scroll-to-latest runs.
        ScrollToLatestButton.IsVisible = gap > 24 && !IsScrollToLatestRunning;
    }
}
