/*
 * Window-level event handlers for the interview window. Focus changes switch native passive
 * activation and reset held shortcut state. Hiding or minimizing the window stops the
 * scroll-to-latest animation, closes the voice mode menu and reports visibility to the view model.
 * Each paint of the answer shell advances the scroll animation by one step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Platform.Windows;

namespace RallaLio.Desktop.Views;

public partial class InterviewWindow : Window
{
    /// <summary>
    /// Each entry pairs a provider group id and display name with the resource key of its logo
    /// geometry and the model ids listed under that provider, in order.
    /// </summary>
    private static readonly (string GroupId, string ProviderName, string LogoResourceKey, string[] Models)[]
        ModelMenuGroups =
        [
            ("openai", "OpenAI", "OpenAiLogoGeometry", ["gpt-5.6-sol", "gpt-5.6-terra", "gpt-5.6-luna"]),
            ("claude", "Claude", "ClaudeLogoGeometry", ["claude-haiku-4-5", "claude-sonnet-5", "claude-opus-5"]),
            ("deepseek", "DeepSeek", "DeepSeekLogoGeometry", ["deepseek-v4-flash", "deepseek-v4-pro"]),
            ("grok", "Grok", "GrokLogoGeometry", ["grok-4.3", "grok-4.5"])
        ];

    private static readonly TimeSpan ScrollToLatestDuration = TimeSpan.FromMilliseconds(450);

    private void OnWindowActivated(object? sender, EventArgs e) => SetNativePassiveActivation(false);

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == IsVisibleProperty || args.Property == WindowStateProperty)
        {
            InvalidateAnswerPresentationPaint();
            // Only hiding or minimizing cancels the scroll and closes the menu, but the visibility
            // flags below are recomputed on every change, so restoring the window reports true
            // again.
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                CancelScrollToLatest();
                CloseVoiceModeMenu();
            }

            subscribedViewModel?.SetDesignWindowVisible(IsVisible && WindowState != WindowState.Minimized);
            subscribedViewModel?.Chat.SetPerformanceWindowVisible(IsVisible && WindowState != WindowState.Minimized);
        }
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        SetNativePassiveActivation(true);
        // Key releases made while another window has focus do not arrive here, so held-key state
        // is dropped to keep a shortcut from staying held.
        isVoiceShortcutHeld = false;
        heldChatShortcutKeys.Clear();
    }

    private void OnAnswerPresentationShellPaint(object? sender, EventArgs e) => AdvanceScrollToLatest();
}
