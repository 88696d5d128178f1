/*
 * Handles four jobs for the interview window: reporting which assistant answers were actually on
 * screen, animating the message list down to the newest message, resizing the inline system design
 * panel by pointer or keyboard, and the voice recording menu and shortcuts. ScrollToLatest starts
 * a render-priority timer that AdvanceScrollToLatest drives along an eased curve until the bottom
 * is reached, and any wheel, press, scroll gesture or scroll key cancels it. Every panel height
 * change goes through ConstrainDesignPanelHeight into requestedDesignPanelHeight and is then
 * applied. The global voice hotkey is registered for one window handle and remembers the view
 * model, session and chat it was registered with, and UnregisterGlobalVoiceHotkey clears all of
 * that before each new registration.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RallaLio.Desktop.Shared.Controls;
using RallaLio.Desktop.Shared.Input;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.Settings;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Platform.Abstractions;
using RallaLio.Platform.MacOS;
using RallaLio.Platform.Windows;
using Key = Avalonia.Input.Key;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaLio.Desktop.Views;

public partial class InterviewWindow : Window
{
    /// <summary>
    /// Does nothing unless the chat has ActivationV2Enabled and the window can actually be seen:
    /// visible, not hidden by the shortcut, not minimized and not fully transparent. Each
    /// qualifying assistant message whose rendered text is inside the viewport is passed to
    /// ConfirmAnswerPresentation.
    /// </summary>
    internal void ObserveAnswerPresentations()
    {
        var model = subscribedViewModel?.Chat;
        if (model?.ActivationV2Enabled != true
            || !IsVisible || isShortcutHidden || WindowState == WindowState.Minimized || Opacity <= 0)
            return;
        // The content presenter inside the scroll viewer is the region that scrolls; the viewer
        // itself is used if no presenter is found.
        var viewport = MessageScrollViewer.GetVisualDescendants()
            .OfType<ScrollContentPresenter>()
            .FirstOrDefault()
            ?? (Control)MessageScrollViewer;
        foreach (var view in MessagesList.GetVisualDescendants().OfType<MarkdownMessageView>())
        {
            // Skips views whose text differs from the message's current text, so an answer only
            // counts once the view shows the final content.
            if (view.DataContext is not ChatMessage message
                || !message.IsAssistant
                || message.ServerId == null
                || !view.IsEffectivelyVisible
                || !view.HasRenderedFinalText
                || !string.Equals(view.Text, message.Text, StringComparison.Ordinal))
                continue;
            if (view.GetVisualDescendants()
                .OfType<StreamingTextBlock>()
                .Any(block =>
                    block.HasRenderedCurrentText
                    && TextIntersectsViewport(block, viewport)))
                model.ConfirmAnswerPresentation(message);
        }
    }

    /// <summary>
    /// Reports whether any part of the text control is visible inside the viewport once every
    /// clipping ancestor is taken into account. The far-corner test first rejects text lying
    /// entirely above or to the left of the viewport. Example: text at y = -30 with height 50 in a
    /// 400-high viewport gives a visible strip from 0 to 20, so the method goes on to check the
    /// ancestors.
    /// </summary>
    internal static bool TextIntersectsViewport(Control text, Control viewport)
    {
        if (!text.IsEffectivelyVisible || text.Opacity <= 0
            || !viewport.IsEffectivelyVisible || viewport.Opacity <= 0
            || text.Bounds is not { Width: > 0, Height: > 0 } textBounds
            || text.TranslatePoint(new(textBounds.Width, textBounds.Height), viewport) is not { X: > 0, Y: > 0 } furthestPoint)
            return false;

        var origin = text.TranslatePoint(default, viewport);
        if (origin == null)
            return false;
        // The viewport's own bounds are placed at (0, 0) because every rectangle here is expressed
        // in viewport coordinates.
        var visibleArea = new Rect(
            new(origin.Value.X, origin.Value.Y),
            new Size(textBounds.Width, textBounds.Height))
            .Intersect(new(viewport.Bounds.Size));
        if (visibleArea.Width <= 0 || visibleArea.Height <= 0)
            return false;
        // The walk goes all the way to the root, past the viewport. Any hidden or fully
        // transparent ancestor makes the text invisible, and each ancestor that clips to its
        // bounds narrows the visible area.
        foreach (var ancestor in text.GetVisualAncestors())
        {
            if (!ancestor.IsVisible || ancestor.Opacity <= 0)
                return false;
            if (!ancestor.ClipToBounds)
                continue;
            var ancestorOrigin = ancestor.TranslatePoint(default, viewport);
            if (ancestorOrigin == null)
                return false;
            visibleArea = visibleArea.Intersect(new Rect(
                new(ancestorOrigin.Value.X, ancestorOrigin.Value.Y),
                new Size(ancestor.Bounds.Width, ancestor.Bounds.Height)));
            if (visibleArea.Width <= 0 || visibleArea.Height <= 0)
                return false;
        }
        return true;
    }

    internal bool IsScrollToLatestRunning => scrollToLatestTimer?.IsEnabled == true;

    private void InitializeSmoothScrolling()
    {
        // A 16 ms interval gives roughly one step per frame. The constructor that takes a callback
        // starts the timer, so Stop keeps it idle until ScrollToLatest runs.
        scrollToLatestTimer = new(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => AdvanceScrollToLatest());
        scrollToLatestTimer.Stop();

        // These handlers use handledEventsToo, so a manual scroll cancels the animation even after
        // the scroll viewer has already consumed the input.
        AddHandler(
            PointerWheelChangedEvent,
            HandleManualMessageScroll,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        MessageScrollViewer.AddHandler(
            PointerPressedEvent,
            HandleManualMessageScroll,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        MessageScrollViewer.AddHandler(
            ScrollGestureEvent,
            HandleManualMessageScroll,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        MessageScrollViewer.AddHandler(
            KeyDownEvent,
            HandleMessageScrollKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        ScrollToLatestButton.AddHandler(
            KeyDownEvent,
            HandleMessageScrollKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    private void ScrollToLatest()
    {
        // Cancelling first lets a repeated call restart the animation from the current offset.
        CancelScrollToLatest();
        if (!IsVisible || WindowState == WindowState.Minimized)
            return;
        if (ReferenceEquals(hintedControl, ScrollToLatestButton))
            HideInlineHint();
        // Forces a layout pass so Extent reflects any messages that were just added.
        MessageScrollViewer.UpdateLayout();
        var maximumOffset = Math.Max(
            0,
            MessageScrollViewer.Extent.Height - MessageScrollViewer.Viewport.Height);
        // Within one pixel of the bottom, no animation is started and only the button state is
        // refreshed.
        if (maximumOffset - MessageScrollViewer.Offset.Y <= 1)
        {
            UpdateScrollButton();
            return;
        }
        previousScrollProgress = 0;
        scrollToLatestClock.Restart();
        scrollToLatestTimer!.Start();
    }

    private void AdvanceScrollToLatest()
    {
        if (!IsScrollToLatestRunning) return;
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            CancelScrollToLatest();
            return;
        }
        var progress = Math.Clamp(
            scrollToLatestClock.Elapsed.TotalMilliseconds
                / ScrollToLatestDuration.TotalMilliseconds,
            0,
            1);
        // Cubic ease-out: fast at the start and slowing near the end.
        var easedProgress = 1 - Math.Pow(1 - progress, 3);
        // Turns eased progress into the fraction of the remaining distance to cover in this frame,
        // so the animation still ends at the bottom if the extent grows midway. Example: previous
        // eased 0.5 and current 0.875 gives 0.375 / 0.5 = 0.75 of the remaining gap.
        var deltaRatio = (easedProgress - previousScrollProgress)
            / (1 - previousScrollProgress);
        var offset = MessageScrollViewer.Offset;
        var maximumY = Math.Max(0, MessageScrollViewer.Extent.Height - MessageScrollViewer.Viewport.Height);
        var nextY = progress >= 1 ? maximumY : offset.Y + (maximumY - offset.Y) * deltaRatio;
        previousScrollProgress = easedProgress;
        MessageScrollViewer.Offset = new(offset.X, nextY);
        // Snaps to the exact bottom once the duration has elapsed or less than half a pixel
        // remains.
        if (progress >= 1 || Math.Abs(maximumY - nextY) < 0.5)
        {
            MessageScrollViewer.Offset = new(offset.X, maximumY);
            CancelScrollToLatest();
            UpdateScrollButton();
        }
    }

    private void CancelScrollToLatest()
    {
        scrollToLatestTimer?.Stop();
        scrollToLatestClock.Reset();
    }

    private void HandleManualMessageScroll(object? sender, RoutedEventArgs eventArgs)
    {
        CancelScrollToLatest();
    }

    private void HandleMessageScrollKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        // These are the keys that scroll the list or dismiss it. Other keys, such as typing, leave
        // the animation running.
        if (eventArgs.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown
            or Key.Home or Key.End or Key.Space or Key.Escape)
            CancelScrollToLatest();
    }

    /// <summary>
    /// Returns 0 for a non-finite or non-positive viewport. Otherwise the panel may grow only as
    /// far as leaves MinimumDesignHistoryHeight plus the chrome for the history. The lower bound is
    /// capped at that maximum so Math.Clamp never receives a minimum larger than its maximum. A NaN
    /// or infinite request falls back to DefaultDesignPanelHeight.
    /// </summary>
    internal static double ConstrainDesignPanelHeight(double requestedHeight, double viewportHeight)
    {
        if (!double.IsFinite(viewportHeight) || viewportHeight <= 0) return 0;
        var maximumHeight = Math.Max(
            0,
            viewportHeight - MinimumDesignHistoryHeight - DesignPanelChromeHeight);
        var minimumHeight = Math.Min(MinimumDesignPanelHeight, maximumHeight);
        return Math.Clamp(
            double.IsFinite(requestedHeight) ? requestedHeight : DefaultDesignPanelHeight,
            minimumHeight,
            maximumHeight);
    }

    private void HandleDesignViewportSizeChanged(object? sender, SizeChangedEventArgs eventArgs)
    {
        ApplyDesignPanelHeight();
    }

    private void ApplyDesignPanelHeight()
    {
        // Before layout the area has zero height, and constraining against it would collapse the
        // panel to 0.
        if (ConversationArea.Bounds.Height <= 0) return;
        InlineSystemDesignPanel.Height = ConstrainDesignPanelHeight(
            requestedDesignPanelHeight,
            ConversationArea.Bounds.Height);
    }

    private void HandleDesignResizePointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        // Only the left button starts a drag.
        var point = eventArgs.GetCurrentPoint(SystemDesignResizeHandle);
        if (!point.Properties.IsLeftButtonPressed) return;
        SystemDesignResizeHandle.Focus();
        isResizingDesignPanel = true;
        designResizeStartY = eventArgs.GetPosition(ConversationArea).Y;
        designResizeStartHeight = InlineSystemDesignPanel.Height;
        SystemDesignResizeHandle.Classes.Add("dragging");
        InlineHintHost.IsVisible = false;
        hintedControl = null;
        // Capturing the pointer keeps move and release events arriving at the handle even when the
        // pointer leaves it.
        eventArgs.Pointer.Capture(SystemDesignResizeHandle);
        eventArgs.Handled = true;
    }

    private void HandleDesignResizePointerMoved(object? sender, PointerEventArgs eventArgs)
    {
        if (!isResizingDesignPanel) return;
        // The delta is measured from the press position, so dragging down makes the panel taller.
        // The stored request is already constrained.
        var delta = eventArgs.GetPosition(ConversationArea).Y - designResizeStartY;
        requestedDesignPanelHeight = ConstrainDesignPanelHeight(
            designResizeStartHeight + delta,
            ConversationArea.Bounds.Height);
        ApplyDesignPanelHeight();
        eventArgs.Handled = true;
    }

    private void HandleDesignResizePointerReleased(object? sender, PointerReleasedEventArgs eventArgs)
    {
        if (!isResizingDesignPanel) return;
        EndDesignPanelResize();
        eventArgs.Pointer.Capture(null);
        eventArgs.Handled = true;
    }

    private void HandleDesignResizePointerCaptureLost(object? sender, PointerCaptureLostEventArgs eventArgs)
    {
        // Ends the drag when capture is taken away without a normal release.
        EndDesignPanelResize();
    }

    private void EndDesignPanelResize()
    {
        isResizingDesignPanel = false;
        SystemDesignResizeHandle.Classes.Remove("dragging");
    }

    private void HandleDesignResizeKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        // Only unmodified keys resize the panel, so shortcuts with modifiers pass through.
        if (eventArgs.KeyModifiers != KeyModifiers.None) return;
        // Up and Down change the height in 24-pixel steps. Home requests the minimum, and End
        // requests the full area height, which the constraint reduces to the allowed maximum. NaN
        // marks keys that are not handled.
        var requestedHeight = eventArgs.Key switch
        {
            Key.Up => InlineSystemDesignPanel.Height - 24,
            Key.Down => InlineSystemDesignPanel.Height + 24,
            Key.Home => MinimumDesignPanelHeight,
            Key.End => ConversationArea.Bounds.Height,
            _ => double.NaN
        };
        if (double.IsNaN(requestedHeight)) return;
        requestedDesignPanelHeight = ConstrainDesignPanelHeight(
            requestedHeight,
            ConversationArea.Bounds.Height);
        ApplyDesignPanelHeight();
        eventArgs.Handled = true;
    }

    private void HandleVoiceModeMenuOpening(object? sender, EventArgs args)
    {
        HideInlineHint();
        if (sender is not PopupFlyoutBase flyout) return;
        // Uses a transient flyout when passive activation is available and the window is not
        // active. Otherwise the flyout opens in standard mode.
        flyout.ShowMode = subscribedViewModel?.Capabilities.PassiveActivation == true
            && !IsActive
                ? FlyoutShowMode.Transient
                : FlyoutShowMode.Standard;
    }

    private void HandleVoiceModeMenuOpened(object? sender, EventArgs args)
    {
        // Closes the menu as soon as it opens if the recording mode cannot be changed right now.
        if (subscribedViewModel?.CanChangeVoiceRecordingMode != true)
            CloseVoiceModeMenu();
    }

    private void HandleVoiceModeSelection(object? sender, global::Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Only modes with the integer value 0 or 1 are applied. The menu closes and the click is
        // marked handled in every case.
        if (sender is Button { Tag: VoiceRecordingMode mode }
            && (int)mode is 0 or 1
            && subscribedViewModel is { CanChangeVoiceRecordingMode: true } model)
        {
            model.VoiceRecordingModeIndex = (int)mode;
        }
        CloseVoiceModeMenu();
        args.Handled = true;
    }

    private void CloseVoiceModeMenu()
    {
        VoiceRecordingModeButton.Flyout?.Hide();
    }

    /// <summary>
    /// Returns false, leaving the key for other handlers, when the gesture does not match or
    /// clashes with another binding. isVoiceShortcutHeld ignores key repeats while the key stays
    /// down. When the global hotkey is registered, recording is toggled by the hotkey message path
    /// instead of here, but the key is still consumed.
    /// </summary>
    private bool TryHandleVoiceShortcut(string shortcut, ShellViewModel viewModel)
    {
        if (!ShortcutGesture.Matches(shortcut, viewModel.ToggleVoiceRecordingShortcut)
            || HasVoiceShortcutConflict(viewModel)) return false;
        if (!isVoiceShortcutHeld && !isGlobalVoiceHotkeyRegistered) ExecuteVoiceShortcut(viewModel);
        isVoiceShortcutHeld = true;
        return true;
    }

    private void HandleVoiceShortcutKeyUp(object? sender, KeyEventArgs args)
    {
        // Releasing the configured key allows the next press to toggle again.
        if (DataContext is ShellViewModel viewModel
            && ShortcutGesture.TryParse(viewModel.ToggleVoiceRecordingShortcut, out var key, out _)
            && args.Key == key) isVoiceShortcutHeld = false;
    }

    internal bool TryHandleGlobalVoiceHotkey(nint handle, uint message, nint parameter)
    {
        // Returns false for messages that are not this hotkey's activation, so other handlers can
        // process them.
        if (!isGlobalVoiceHotkeyRegistered
            || globalHotkeyService?.IsActivationMessage(
                handle,
                message,
                parameter,
                voiceRecordingHotkeyId) != true)
            return false;
        // The message is consumed even when the view model, session or chat has changed since
        // registration, but recording is toggled only while all three still match.
        if (DataContext is ShellViewModel viewModel
            && ReferenceEquals(viewModel, voiceHotkeyOwner)
            && viewModel.ActiveSessionId == voiceHotkeySessionId
            && viewModel.ActiveChatId == voiceHotkeyChatId)
            ExecuteVoiceShortcut(viewModel);
        return true;
    }

    private void ExecuteVoiceShortcut(ShellViewModel viewModel)
    {
        if (IsShortcutInteractionBlocked(viewModel)) return;
        // While a mandatory update is pending, the shortcut can only stop a recording that is
        // already running.
        if (!viewModel.IsMandatoryUpdateRequired || viewModel.IsVoiceRecording)
            Execute(viewModel.ToggleVoiceRecordingCommand);
    }

    private void RegisterGlobalVoiceHotkey()
    {
        // Passing a zero handle makes ConfigureGlobalVoiceHotkey only unregister and clear the
        // warning.
        ConfigureGlobalVoiceHotkey(isHotkeyHookAttached
            ? registeredWindowHandle
            : nint.Zero);
    }

    internal void ConfigureGlobalVoiceHotkey(nint handle)
    {
        UnregisterGlobalVoiceHotkey();
        voiceHotkeyWarning = null;
        // The warning is raised only when a window handle exists and the platform supports both
        // global hotkeys and audio capture.
        if (handle != nint.Zero
            && DataContext is ShellViewModel viewModel
            && viewModel.Capabilities.GlobalHotkeys
            && viewModel.Capabilities.AudioCapture)
        {
            // A clash with another binding, an unparsable shortcut or a failed registration each
            // leave the hotkey unregistered and lead to the warning below.
            if (!HasVoiceShortcutConflict(viewModel)
                && TryCreateGlobalGesture(viewModel.ToggleVoiceRecordingShortcut, out var gesture))
            {
                // Each registration attempt takes a new id.
                voiceRecordingHotkeyId = NextGlobalHotkeyId();
                isGlobalVoiceHotkeyRegistered = globalHotkeyService?.TryRegister(
                    handle,
                    voiceRecordingHotkeyId,
                    gesture) == true;
            }
            if (isGlobalVoiceHotkeyRegistered)
            {
                voiceHotkeyWindowHandle = handle;
                voiceHotkeyOwner = viewModel;
                voiceHotkeySessionId = viewModel.ActiveSessionId;
                voiceHotkeyChatId = viewModel.ActiveChatId;
            }
            if (!isGlobalVoiceHotkeyRegistered)
            {
                voiceHotkeyWarning = UiText.Format(
                    $"Не удалось включить запись по клавишам: сочетание {viewModel.ToggleVoiceRecordingShortcut} недоступно или занято. Выберите другое в настройках. Кнопка микрофона по-прежнему работает.");
            }
        }
        // Refreshes the banner even when nothing was registered, so an earlier warning is cleared.
        UpdateGlobalHotkeyWarnings();
    }

    internal void UnregisterGlobalVoiceHotkey()
    {
        // The revision counter advances on every call, including calls that had nothing to
        // unregister.
        hotkeyRegistrationRevision++;
        if (isGlobalVoiceHotkeyRegistered && voiceHotkeyWindowHandle != nint.Zero)
        {
            globalHotkeyService?.Unregister(
                voiceHotkeyWindowHandle,
                voiceRecordingHotkeyId);
        }
        isGlobalVoiceHotkeyRegistered = false;
        voiceHotkeyWindowHandle = nint.Zero;
        voiceHotkeyOwner = null;
        voiceHotkeySessionId = null;
        voiceHotkeyChatId = null;
        isVoiceShortcutHeld = false;
    }

    /// <summary>
    /// Two bindings conflict when any other shortcut binding matches the same gesture as the voice
    /// shortcut.
    /// </summary>
    private static bool HasVoiceShortcutConflict(ShellViewModel model)
        => model.Settings.ShortcutBindings.Any(binding =>
            binding.Key != "ToggleVoiceRecordingShortcut"
            && ShortcutGesture.Matches(binding.Value, model.ToggleVoiceRecordingShortcut));

    /// <summary>
    /// Converts an Avalonia shortcut string into the platform-neutral gesture. The Meta modifier
    /// maps to Command, and the key is passed by its enum name. Returns false with a null gesture
    /// when the string cannot be parsed.
    /// </summary>
    internal static bool TryCreateGlobalGesture(
        string shortcut,
        out GlobalHotkeyGesture? gesture)
    {
        gesture = null;
        if (!ShortcutGesture.TryParse(
            shortcut,
            out var key,
            out var modifiers)) return false;
        var modifierFlags = GlobalHotkeyModifiers.None;
        if (modifiers.HasFlag(KeyModifiers.Alt))
            modifierFlags |= GlobalHotkeyModifiers.Alt;
        if (modifiers.HasFlag(KeyModifiers.Control))
            modifierFlags |= GlobalHotkeyModifiers.Control;
        if (modifiers.HasFlag(KeyModifiers.Shift))
            modifierFlags |= GlobalHotkeyModifiers.Shift;
        if (modifiers.HasFlag(KeyModifiers.Meta))
            modifierFlags |= GlobalHotkeyModifiers.Command;
        gesture = new GlobalHotkeyGesture(key.ToString(), modifierFlags);
        return true;
    }

    private void UpdateGlobalHotkeyWarnings()
    {
        // Joins the toggle, voice and per-chat warnings, one per line, and skips blank entries.
        GlobalHotkeyStatusText.Text = string.Join(
            "\n",
            new[] { toggleHotkeyWarning, voiceHotkeyWarning }
                .Concat(chatHotkeyWarnings)
                .Where(warning => !string.IsNullOrWhiteSpace(warning)));
        // The banner is shown only while at least one warning remains.
        GlobalHotkeyStatusBanner.IsVisible = !string.IsNullOrEmpty(
            GlobalHotkeyStatusText.Text);
    }
}
