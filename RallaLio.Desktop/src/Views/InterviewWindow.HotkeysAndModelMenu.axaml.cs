/*
 * Manages the window's system-wide hotkeys through globalHotkeyService, builds the model picker
 * menu, copies chat messages to the clipboard and reports when painted answer text is really on
 * screen. One toggle hotkey hides and reshows the window, and a set of chat hotkeys each get a
 * fresh id mapped to a ChatShortcutAction. HandleWndProc receives native messages and tries
 * TryHandleGlobalVoiceHotkey, then the chat hotkeys, then the toggle. Chat actions also fire from
 * in-window key presses when no global registration exists for that action. Shared state includes
 * registeredWindowHandle, chatHotkeyWindowHandle, chatHotkeys, heldChatShortcutKeys and
 * hotkeyRegistrationRevision, which every unregister call increments.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using RallaLio.Desktop.Shared.Branding;
using RallaLio.Desktop.Shared.Controls;
using RallaLio.Desktop.Shared.Input;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Platform.Abstractions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Buffers;
using System.Linq;
using System.Windows.Input;
using WindowState = Avalonia.Controls.WindowState;
using Button = Avalonia.Controls.Button;
using Grid = Avalonia.Controls.Grid;
using TextBox = Avalonia.Controls.TextBox;
using MenuItem = Avalonia.Controls.MenuItem;
using ScrollViewer = Avalonia.Controls.ScrollViewer;
using Key = Avalonia.Input.Key;
using Application = Avalonia.Application;
using Avalonia;
using Avalonia.VisualTree;
using RallaLio.Desktop.Shared.Localization;

namespace RallaLio.Desktop.Views {
    public partial class InterviewWindow : Window {
        /// <summary>
        /// Hiding is refused while a native hook is attached but the toggle hotkey failed to
        /// register, because no shortcut could then bring the window back; a warning is shown
        /// instead. Hiding clears Topmost and hit testing before Hide, and showing restores them
        /// before Show.
        /// </summary>
        private void SetShortcutHidden(bool isHidden)
        {
            // Asking for the state the window is already in does nothing, so Hide, Show and the
            // warning never run twice.
            if (isShortcutHidden == isHidden)
            {
                return;
            }

            if (isHidden)
            {
                // Example: hook attached (true) and toggle not registered (false) makes
                // CanHideWithShortcut return false, so the window stays visible.
                if (!CanHideWithShortcut(isHotkeyHookAttached, isGlobalToggleHotkeyRegistered))
                {
                    ShowGlobalHotkeyWarning(GetGlobalHotkeyUnavailableMessage());
                    return;
                }

                isShortcutHidden = true;
                HideInlineHint();
                Topmost = false;
                IsHitTestVisible = false;
                Hide();
                return;
            }

            isShortcutHidden = false;
            IsHitTestVisible = true;
            Topmost = true;
            Show();
        }

        /// <summary>
        /// Handlers run in a fixed order and the first match sets handled and returns zero. A
        /// message that matches none leaves handled unchanged, so it passes on to other processing.
        /// </summary>
        private IntPtr HandleWndProc(IntPtr windowHandle, uint message, IntPtr wordParameter, IntPtr longParameter, ref bool handled)
        {
            if (TryHandleGlobalVoiceHotkey(windowHandle, message, wordParameter))
            {
                handled = true;
                return IntPtr.Zero;
            }

            if (TryHandleGlobalChatHotkey(windowHandle, message, wordParameter))
            {
                handled = true;
                return IntPtr.Zero;
            }

            // The `!= true` comparison treats a null globalHotkeyService the same as a message
            // that doesn't match the toggle id.
            if (!isGlobalToggleHotkeyRegistered ||
                globalHotkeyService?.IsActivationMessage(windowHandle, message, wordParameter, toggleWindowHotkeyId) != true)
            {
                return IntPtr.Zero;
            }

            handled = true;
            SetShortcutHidden(!isShortcutHidden);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Any hidden window is shown first, so replacing the registration never leaves it hidden
        /// while the old hotkey is gone. Registration is skipped silently when there is no hook, no
        /// handle, no ShellViewModel, or capabilities without GlobalHotkeys.
        /// </summary>
        private void RegisterGlobalToggleHotkey()
        {
            if (isShortcutHidden)
            {
                SetShortcutHidden(false);
            }

            UnregisterGlobalToggleHotkey();
            if (!isHotkeyHookAttached ||
                registeredWindowHandle == IntPtr.Zero ||
                DataContext is not ShellViewModel model ||
                model.Capabilities is not { GlobalHotkeys: true })
            {
                return;
            }

            // A shortcut that TryCreateGlobalGesture can't turn into a native gesture produces a
            // warning naming it, and no registration is attempted.
            if (!TryCreateGlobalGesture(model.ToggleWindowShortcut, out GlobalHotkeyGesture gesture))
            {
                ShowGlobalHotkeyWarning(UiText.Format($"Сочетание {model.ToggleWindowShortcut} не поддерживается. Выберите другое сочетание в настройках."));
                return;
            }

            // Each registration takes a new id from the shared counter, so it never reuses the id
            // the previous toggle registration held.
            toggleWindowHotkeyId = NextGlobalHotkeyId();
            // A null service counts as a failed registration, and the failure path shows the
            // "shortcut taken" warning.
            isGlobalToggleHotkeyRegistered = globalHotkeyService?.TryRegister(registeredWindowHandle, toggleWindowHotkeyId, gesture) == true;
            if (isGlobalToggleHotkeyRegistered)
            {
                HideGlobalHotkeyWarning();
            }
            else
            {
                ShowGlobalHotkeyWarning(GetGlobalHotkeyUnavailableMessage());
            }
        }

        /// <summary>
        /// The revision is incremented on every call, including the early return when nothing was
        /// registered.
        /// </summary>
        private void UnregisterGlobalToggleHotkey()
        {
            hotkeyRegistrationRevision++;
            if (!isGlobalToggleHotkeyRegistered || registeredWindowHandle == IntPtr.Zero)
            {
                return;
            }

            globalHotkeyService?.Unregister(registeredWindowHandle, toggleWindowHotkeyId);
            isGlobalToggleHotkeyRegistered = false;
        }

        /// <summary>
        /// With no ShellViewModel as DataContext, a localized generic phrase stands in for the
        /// shortcut text.
        /// </summary>
        private string GetGlobalHotkeyUnavailableMessage() =>
            CreateGlobalHotkeyUnavailableMessage((DataContext as ShellViewModel)?.ToggleWindowShortcut ?? UiText.Get("выбранное сочетание"));

        /// <summary>
        /// Returns false only when native registration is required and did not succeed. Every other
        /// combination allows hiding.
        /// </summary>
        internal static bool CanHideWithShortcut(bool nativeRegistrationRequired, bool isRegistered) =>
            !nativeRegistrationRequired || isRegistered;

        internal static string CreateGlobalHotkeyUnavailableMessage(string shortcut) =>
            UiText.Format($"Не удалось включить скрытие окна: сочетание {shortcut} занято другой программой. Выберите другое сочетание в настройках.");

        /// <summary>
        /// The toggle warning is a single slot: a new message replaces the previous one before
        /// UpdateGlobalHotkeyWarnings refreshes the display.
        /// </summary>
        private void ShowGlobalHotkeyWarning(string message)
        {
            toggleHotkeyWarning = message;
            UpdateGlobalHotkeyWarnings();
        }

        private void HideGlobalHotkeyWarning()
        {
            toggleHotkeyWarning = null;
            UpdateGlobalHotkeyWarnings();
        }

        /// <summary>
        /// Each edge lights its side, and a corner lights two sides. Example: a lone NorthWest
        /// gives Thickness(1.5, 1.5, 0, 0). An empty sequence gives zero on all four sides.
        /// </summary>
        private static Thickness CreateResizeFeedbackThickness(IEnumerable<WindowEdge> edges)
        {
            var highlightLeft = false;
            var highlightTop = false;
            var highlightRight = false;
            var highlightBottom = false;

            foreach (var edge in edges)
            {
                highlightLeft |= edge is WindowEdge.West or WindowEdge.NorthWest or WindowEdge.SouthWest;
                highlightTop |= edge is WindowEdge.North or WindowEdge.NorthWest or WindowEdge.NorthEast;
                highlightRight |= edge is WindowEdge.East or WindowEdge.NorthEast or WindowEdge.SouthEast;
                highlightBottom |= edge is WindowEdge.South or WindowEdge.SouthWest or WindowEdge.SouthEast;
            }

            const double thickness = 1.5;
            return new Thickness(
                highlightLeft ? thickness : 0,
                highlightTop ? thickness : 0,
                highlightRight ? thickness : 0,
                highlightBottom ? thickness : 0);
        }

        /// <summary>
        /// The event is marked handled before the await. Only a Button whose CommandParameter is a
        /// ChatMessage is acted on.
        /// </summary>
        private async void HandleCopyMessageClick(object? sender, RoutedEventArgs eventArgs)
        {
            eventArgs.Handled = true;
            if (sender is not Button { CommandParameter: ChatMessage message } button)
            {
                return;
            }

            var copied = false;
            var topLevel = TopLevel.GetTopLevel(this);
            // With no clipboard available, or when the write fails, copied stays false and the
            // button shows the failure hint instead.
            if (topLevel?.Clipboard is not null)
            {
                try
                {
                    await topLevel.Clipboard.SetTextAsync(message.Text);
                    copied = true;
                }
                catch (Exception)
                {
                }
            }

            SetCopyMessageHint(button, copied
                ? UiText.Get("Скопировано")
                : UiText.Get("Не удалось скопировать ответ"));
        }

        /// <summary>
        /// Tag carries the hint text and the accessible name mirrors it. If the inline hint is
        /// currently shown for this same button, it is shown again so the new text appears at once.
        /// </summary>
        private void SetCopyMessageHint(Button button, string hint)
        {
            button.Tag = hint;
            AutomationProperties.SetName(button, hint);
            if (ReferenceEquals(hintedControl, button))
            {
                ShowInlineHint(button);
            }
        }

        /// <summary>
        /// Once 0xBFFF has been handed out, the next call resets the counter to 0x100 and returns
        /// 0x101. Ids therefore cycle through a bounded range rather than growing without limit.
        /// </summary>
        private int NextGlobalHotkeyId()
        {
            if (nextGlobalHotkeyId == 0xBFFF)
            {
                nextGlobalHotkeyId = 0x100;
            }

            return ++nextGlobalHotkeyId;
        }

        /// <summary>
        /// The fixed order sets precedence. In ConfigureGlobalChatHotkeys the earlier of two
        /// matching shortcuts wins registration, and in TryHandleChatShortcut the first match
        /// decides the action.
        /// </summary>
        private static IEnumerable<(ChatShortcutAction, string)> GetChatShortcuts(ShellViewModel model)
        {
            yield return new(ChatShortcutAction.CaptureRegion, model.CaptureRegionShortcut);
            yield return new(ChatShortcutAction.CaptureScreen, model.CaptureScreenShortcut);
            yield return new(ChatShortcutAction.ClearContext, model.ClearContextShortcut);
            yield return new(ChatShortcutAction.ToggleChats, model.ToggleChatsShortcut);
            yield return new(ChatShortcutAction.SendMessage, model.SendMessageShortcut);
            yield return new(ChatShortcutAction.QuickSay, model.QuickSayShortcut);
            yield return new(ChatShortcutAction.QuickScreenAnalysis, model.QuickScreenAnalysisShortcut);
            yield return new(ChatShortcutAction.QuickSolveTask, model.QuickSolveTaskShortcut);
            yield return new(ChatShortcutAction.MoveLeft, model.MoveLeftShortcut);
            yield return new(ChatShortcutAction.MoveRight, model.MoveRightShortcut);
            yield return new(ChatShortcutAction.MoveUp, model.MoveUpShortcut);
            yield return new(ChatShortcutAction.MoveDown, model.MoveDownShortcut);
        }

        /// <summary>
        /// When no hook is attached, the previously stored chat handle is reused. It is read into a
        /// local before ConfigureGlobalChatHotkeys unregisters, because unregistering zeroes that
        /// field.
        /// </summary>
        private void RegisterGlobalChatHotkeys()
        {
            var handle = isHotkeyHookAttached ? registeredWindowHandle : chatHotkeyWindowHandle;
            ConfigureGlobalChatHotkeys(handle);
        }

        /// <summary>
        /// Every call starts from scratch: old chat registrations and warnings are dropped, then
        /// every shortcut from GetChatShortcuts is tried in order. A zero handle or missing
        /// capability leaves no chat hotkeys but still refreshes the warnings.
        /// </summary>
        internal void ConfigureGlobalChatHotkeys(IntPtr handle)
        {
            UnregisterGlobalChatHotkeys();
            chatHotkeyWarnings.Clear();
            if (handle == IntPtr.Zero ||
                DataContext is not ShellViewModel model ||
                model.Capabilities is not { GlobalHotkeys: true })
            {
                UpdateGlobalHotkeyWarnings();
                return;
            }

            chatHotkeyWindowHandle = handle;
            // The list is seeded with the toggle shortcut, so a chat shortcut matching it is
            // rejected rather than registered twice.
            var registeredShortcuts = new List<string> { model.ToggleWindowShortcut };
            foreach (var (action, shortcut) in GetChatShortcuts(model))
            {
                // An id is consumed even when the shortcut is later rejected, so rejected entries
                // also advance the counter.
                var id = NextGlobalHotkeyId();
                // The conditions short-circuit: a duplicate never reaches gesture creation or the
                // service. Any failure records a warning. A success snapshots the model and its
                // active session and chat ids, which DispatchGlobalChatShortcut later compares.
                if (!registeredShortcuts.Any(other => ShortcutGesture.Matches(other, shortcut)) &&
                    TryCreateGlobalGesture(shortcut, out var gesture) &&
                    globalHotkeyService?.TryRegister(handle, id, gesture) == true)
                {
                    chatHotkeys.Add(id, new ChatHotkeyRegistration(
                        action,
                        model,
                        model.ActiveSessionId,
                        model.ActiveChatId));
                }
                else
                {
                    chatHotkeyWarnings.Add(UiText.Format($"Сочетание {shortcut} недоступно или занято. Выберите другое сочетание в настройках."));
                }

                // Failed shortcuts are added too, so a later entry matching a failed one is also
                // rejected, each with its own warning.
                registeredShortcuts.Add(shortcut);
            }

            UpdateGlobalHotkeyWarnings();
        }

        /// <summary>
        /// Native registrations are released against chatHotkeyWindowHandle before that field is
        /// zeroed. Held keys are forgotten, so the next key press counts as fresh.
        /// </summary>
        internal void UnregisterGlobalChatHotkeys()
        {
            hotkeyRegistrationRevision++;
            foreach (var id in chatHotkeys.Keys)
            {
                globalHotkeyService?.Unregister(chatHotkeyWindowHandle, id);
            }

            chatHotkeys.Clear();
            chatHotkeyWindowHandle = IntPtr.Zero;
            heldChatShortcutKeys.Clear();
        }

        /// <summary>
        /// Only messages for the window the chat hotkeys were registered on are checked, and the
        /// registrations are scanned linearly for the activating id.
        /// </summary>
        internal bool TryHandleGlobalChatHotkey(IntPtr handle, uint message, IntPtr parameter)
        {
            if (handle != chatHotkeyWindowHandle)
            {
                return false;
            }

            foreach (var (id, registration) in chatHotkeys)
            {
                if (globalHotkeyService?.IsActivationMessage(handle, message, parameter, id) != true)
                {
                    continue;
                }

                DispatchGlobalChatShortcut(registration);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A registration whose owner is no longer the DataContext, or whose session or chat has
        /// changed, is ignored. Example: registered while chat A was active, then the user switches
        /// to chat B, and pressing the hotkey does nothing until re-registration.
        /// </summary>
        private void DispatchGlobalChatShortcut(ChatHotkeyRegistration registration)
        {
            if (!ReferenceEquals(DataContext, registration.Owner) ||
                registration.Owner.ActiveSessionId != registration.SessionId ||
                registration.Owner.ActiveChatId != registration.ChatId)
            {
                return;
            }

            ExecuteChatShortcut(registration.Action, registration.Owner);
        }

        /// <summary>
        /// Returns true for any matching gesture, even when nothing runs, so the key press is
        /// treated as consumed. HashSet.Add returns false while the key is still held, which drops
        /// auto-repeat. An action with a global registration is skipped here because the native
        /// message path runs it.
        /// </summary>
        private bool TryHandleChatShortcut(KeyEventArgs args, ShellViewModel model)
        {
            var gesture = ShortcutGesture.Format(args.Key, args.KeyModifiers);
            foreach (var (action, shortcut) in GetChatShortcuts(model))
            {
                if (!ShortcutGesture.Matches(gesture, shortcut))
                {
                    continue;
                }

                if (heldChatShortcutKeys.Add(args.Key) &&
                    !chatHotkeys.Values.Any(registration => registration.Action == action))
                {
                    ExecuteChatShortcut(action, model);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Releasing the key lets the next press of the same shortcut run again.
        /// </summary>
        private void HandleChatShortcutKeyUp(object? sender, KeyEventArgs args) =>
            heldChatShortcutKeys.Remove(args.Key);

        /// <summary>
        /// Shortcuts do nothing while the window is disabled, a screenshot is being captured, any
        /// owned window is visible, or a mandatory update is pending.
        /// </summary>
        private void ExecuteChatShortcut(ChatShortcutAction action, ShellViewModel model)
        {
            if (IsShortcutInteractionBlocked(model) || model.IsMandatoryUpdateRequired)
            {
                return;
            }

            switch (action)
            {
                case ChatShortcutAction.CaptureRegion:
                    Execute(model.CaptureRegionCommand);
                    break;
                case ChatShortcutAction.CaptureScreen:
                    Execute(model.CaptureScreenCommand);
                    break;
                case ChatShortcutAction.ClearContext:
                    Execute(model.ClearContextCommand);
                    break;
                case ChatShortcutAction.ToggleChats:
                    Execute(model.ToggleChatSidebarCommand);
                    break;
                case ChatShortcutAction.SendMessage:
                    // The message box text is copied into the model first so the command sends
                    // what is typed now; a null Text becomes an empty string.
                    model.MessageText = MessageBox.Text ?? string.Empty;
                    Execute(model.SendMessageCommand);
                    break;
                case ChatShortcutAction.QuickSay:
                    // The prompt comes from the matching button's CommandParameter and is null
                    // when that parameter isn't a string.
                    ExecuteQuickReply(model, QuickSayButton.CommandParameter as string);
                    break;
                case ChatShortcutAction.QuickScreenAnalysis:
                    ExecuteQuickReply(model, QuickScreenAnalysisButton.CommandParameter as string);
                    break;
                case ChatShortcutAction.QuickSolveTask:
                    ExecuteQuickReply(model, QuickSolveTaskButton.CommandParameter as string);
                    break;
                case ChatShortcutAction.MoveLeft:
                    // Each move shifts the window by 50 device pixels, because Position is a
                    // PixelPoint.
                    MoveBy(-50, 0);
                    break;
                case ChatShortcutAction.MoveRight:
                    MoveBy(50, 0);
                    break;
                case ChatShortcutAction.MoveUp:
                    MoveBy(0, -50);
                    break;
                case ChatShortcutAction.MoveDown:
                    MoveBy(0, 50);
                    break;
            }
        }

        /// <summary>
        /// The command runs only when CanExecute accepts the prompt, so a null or disallowed prompt
        /// is dropped quietly.
        /// </summary>
        private static void ExecuteQuickReply(ShellViewModel model, string? prompt)
        {
            if (model.Chat.SendQuickReplyCommand.CanExecute(prompt))
            {
                model.Chat.SendQuickReplyCommand.Execute(prompt);
            }
        }

        private bool IsShortcutInteractionBlocked(ShellViewModel model) =>
            !IsEnabled ||
            model.Chat.IsCapturingScreenshot ||
            OwnedWindows.Any(window => window.IsVisible);

        private void MoveBy(int x, int y)
        {
            Position = new PixelPoint(Position.X + x, Position.Y + y);
        }

        /// <summary>
        /// The menu is cleared and disabled first, so with no subscribed view model it stays empty
        /// and disabled. The "auto" choice comes first, then one submenu per ModelMenuGroups entry
        /// that has at least one available model. The menu is enabled only if some choice was
        /// created.
        /// </summary>
        private void RebuildModelMenu()
        {
            ModelRootMenuItem.Items.Clear();
            modelMenuChoices.Clear();
            ModelRootMenuItem.IsEnabled = false;
            if (subscribedViewModel is not { } viewModel)
            {
                return;
            }

            // Options are keyed by Id with ordinal comparison, and a duplicate Id makes
            // ToDictionary throw.
            var availableOptions = viewModel.ModelOptions.ToDictionary(option => option.Id, StringComparer.Ordinal);
            if (availableOptions.TryGetValue("auto", out var autoOption))
            {
                ModelRootMenuItem.Items.Add(CreateModelChoice(autoOption, viewModel));
            }

            foreach (var (providerClass, label, geometryKey, modelIds) in ModelMenuGroups)
            {
                // Models inside a group follow that group's modelIds order, not ModelOptions
                // order, and ids missing from the view model are skipped.
                var options = modelIds
                    .Where(availableOptions.ContainsKey)
                    .Select(id => availableOptions[id])
                    .ToArray();
                if (options.Length == 0)
                {
                    continue;
                }

                var group = new MenuItem
                {
                    Header = new StackPanel
                    {
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 9,
                        Children =
                        {
                            new Border
                            {
                                Classes = { "providerLogo", providerClass },
                                Child = new PathIcon
                                {
                                    Data = (Geometry)this.FindResource(geometryKey)!
                                }
                            },
                            new TextBlock
                            {
                                Text = label,
                                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                            }
                        }
                    }
                };

                foreach (var option in options)
                {
                    group.Items.Add(CreateModelChoice(option, viewModel));
                }

                ModelRootMenuItem.Items.Add(group);
            }

            ModelRootMenuItem.IsEnabled = modelMenuChoices.Count > 0;
            UpdateModelMenuSelection();
        }

        /// <summary>
        /// Every choice runs SelectModelCommand with the option Id and carries a check icon. It is
        /// recorded in modelMenuChoices so UpdateModelMenuSelection can reach it after the menu is
        /// built. The "auto" choice swaps its plain header for the branding logo plus text and sets
        /// the accessible name, since the header is no longer a string.
        /// </summary>
        private MenuItem CreateModelChoice(AiModelOption option, ShellViewModel viewModel)
        {
            var menuItem = new MenuItem
            {
                Classes = { "modelChoice" },
                Header = option.DisplayName,
                Command = viewModel.SelectModelCommand,
                CommandParameter = option.Id,
                Icon = new PathIcon
                {
                    Classes = { "modelCheck" }
                }
            };
            if (option.Id == "auto")
            {
                menuItem.Header = new StackPanel
                {
                    Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 9,
                    Children =
                    {
                        new Border
                        {
                            Classes = { "providerLogo", "auto" },
                            Child = new Image { Source = ApplicationBranding.Logo }
                        },
                        new TextBlock
                        {
                            Text = option.DisplayName,
                            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                        }
                    }
                };
                AutomationProperties.SetName(menuItem, option.DisplayName);
            }

            modelMenuChoices.Add(menuItem);
            return menuItem;
        }

        /// <summary>
        /// A check is visible only on the choice whose CommandParameter equals SelectedModel, so at
        /// most the matching ids show a check.
        /// </summary>
        private void UpdateModelMenuSelection()
        {
            foreach (var menuItem in modelMenuChoices)
            {
                if (menuItem.Icon is PathIcon check)
                {
                    check.IsVisible = Equals(menuItem.CommandParameter, subscribedViewModel?.SelectedModel);
                }
            }
        }

        /// <summary>
        /// The handler listens for direct and bubbling paints, but not for events already marked
        /// handled. The constructor that takes a callback starts the timer, so it is stopped at
        /// once until UpdateAnswerPresentationObservation turns it on.
        /// </summary>
        private void InitializeAnswerPresentation()
        {
            AddHandler(
                MarkdownMessageView.TextPaintedEvent,
                HandlePerformanceTextPainted,
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                handledEventsToo: false);
            answerPresentationTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => ObserveAnswerPresentations());
            answerPresentationTimer.Stop();
        }

        /// <summary>
        /// A paint is confirmed only when the window is really showing and no mandatory update is
        /// pending. The enclosing view must be visible, bound to a ChatMessage and showing that
        /// message's current text, so stale paints are ignored. The ink bounds must also overlap
        /// the viewport. A confirmed paint is marked handled so ancestors don't process it again.
        /// </summary>
        private void HandlePerformanceTextPainted(object? sender, MessageTextPaintedEventArgs args)
        {
            if (!IsVisible || isShortcutHidden || WindowState == WindowState.Minimized || Opacity <= 0 ||
                subscribedViewModel?.IsMandatoryUpdateRequired == true)
            {
                return;
            }

            var messageView = args.Text.GetVisualAncestors()
                .OfType<MarkdownMessageView>()
                .FirstOrDefault();
            if (messageView?.DataContext is not ChatMessage message ||
                !messageView.IsEffectivelyVisible ||
                !string.Equals(messageView.Text, message.Text, StringComparison.Ordinal))
            {
                return;
            }

            var scrollPresenter = MessageScrollViewer.GetVisualDescendants()
                .OfType<ScrollContentPresenter>()
                .FirstOrDefault();
            // Falls back to the scroll viewer itself when no ScrollContentPresenter exists yet in
            // its visual tree.
            Control viewport = (Control?)scrollPresenter ?? MessageScrollViewer;
            if (!TextIntersectsViewport(args.Text, viewport))
            {
                return;
            }

            // TranslatePoint returns null when the two visuals share no root, and that case counts
            // as not visible.
            var inkOrigin = args.Text.TranslatePoint(args.InkBounds.Position, viewport);
            if (inkOrigin is not { } origin ||
                !new Rect(origin, args.InkBounds.Size).Intersects(new Rect(viewport.Bounds.Size)))
            {
                return;
            }

            subscribedViewModel?.Chat.ConfirmPerformanceTextPaint(
                message,
                messageView.HasRenderedFinalText);
            args.Handled = true;
        }

        /// <summary>
        /// The 250 ms observation timer runs only while ActivationV2Enabled is true; a null view
        /// model stops it. It relies on InitializeAnswerPresentation having created the timer.
        /// </summary>
        private void UpdateAnswerPresentationObservation()
        {
            if (subscribedViewModel?.Chat.ActivationV2Enabled == true)
            {
                answerPresentationTimer!.Start();
                return;
            }

            answerPresentationTimer!.Stop();
        }

        /// <summary>
        /// Every MarkdownMessageView under MessagesList is asked to invalidate its presentation,
        /// not only the visible ones.
        /// </summary>
        private void InvalidateAnswerPresentationPaint()
        {
            foreach (var messageView in MessagesList.GetVisualDescendants()
                         .OfType<MarkdownMessageView>())
            {
                messageView.InvalidatePresentation();
            }
        }
    }
}
