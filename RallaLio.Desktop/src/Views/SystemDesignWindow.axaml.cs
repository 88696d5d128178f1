/*
 * Hosts a system-design canvas bound to a view model given through Attach. Canvas selection and
 * node moves go to the model, and graph or layout events from the model redraw or refit the
 * canvas. When capture protection is supported and a privacy service exists, the window and its
 * delete-confirmation dialog register their native handles on open and unregister on close.
 * Closing is cancelled until the model's flush succeeds, then the window closes itself again.
 * Without Attach, the capture check uses only the constructor's capabilities and closing is not
 * intercepted.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using RallaLio.Application.SystemDesign;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Views;

public partial class SystemDesignWindow : Window
{
    /// <summary>
    /// Null when built through the parameterless constructor, in which case no window is ever
    /// registered.
    /// </summary>
    private readonly IWindowPrivacyService? privacy;
    private readonly IPlatformCapabilities? platformCapabilities;
    /// <summary>
    /// True only after RegisterWindow succeeded, so Closed unregisters just a handle that was
    /// actually registered.
    /// </summary>
    private bool isPrivacyRegistered;
    /// <summary>
    /// Set after a successful flush or by CloseForSignOut so the next Closing passes straight
    /// through.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Marks a flush in progress; close requests arriving meanwhile are cancelled without starting
    /// a second flush.
    /// </summary>
    private bool closingInProgress;
    /// <summary>
    /// Kept from Opened so Closed unregisters the same handle; IntPtr.Zero when no platform handle
    /// was available.
    /// </summary>
    private IntPtr windowHandle;
    private SystemDesignViewModel? viewModel;

    /// <summary>
    /// Passes no privacy service and no capabilities, so no window handle is ever registered.
    /// </summary>
    public SystemDesignWindow() : this(null, null)
    {
    }

    public SystemDesignWindow(IWindowPrivacyService? privacy,
        IPlatformCapabilities? platformCapabilities = null)
    {
        this.privacy = privacy;
        this.platformCapabilities = platformCapabilities;
        InitializeComponent();
        Opened += (_, _) =>
        {
            windowHandle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (SupportsCaptureProtection && privacy is not null)
            {
                isPrivacyRegistered = privacy.RegisterWindow(windowHandle);
                // A failed registration is reported only through an attached model's Error; with
                // no model it stays silent.
                if (!isPrivacyRegistered && viewModel is not null)
                {
                    viewModel.Error = RallaLio.Desktop.Shared.Localization.UiText.Get(
                        "Не удалось скрыть это окно при захвате экрана. Проверьте настройку защиты.");
                }
            }
        };
        Closing += HandleClosing;
        // Release the privacy registration and detach from the view model.
        Closed += (_, _) =>
        {
            if (isPrivacyRegistered)
            {
                privacy?.UnregisterWindow(windowHandle);
            }

            // Cleared so a repeated Closed cannot unregister the handle twice.
            isPrivacyRegistered = false;
            if (viewModel is not null)
            {
                // Detached before disposal so the model no longer calls back into this window.
                viewModel.GraphChanged -= HandleGraphChanged;
                viewModel.LayoutArranged -= HandleLayoutArranged;
                viewModel.Dispose();
            }
        };
        // Push visibility and window-state changes into the view model.
        PropertyChanged += (_, args) =>
        {
            if (args.Property == IsVisibleProperty
                || args.Property == Window.WindowStateProperty)
            {
                // Minimized counts as hidden, e.g. IsVisible true with WindowState Minimized sends
                // false.
                viewModel?.SetVisible(IsVisible && WindowState != global::Avalonia.Controls.WindowState.Minimized);
            }
        };
        DesignCanvas.SelectionChanged += (_, _) => viewModel?.Select(
            DesignCanvas.SelectedNodeIds,
            DesignCanvas.SelectedEdgeId);
        DesignCanvas.NodesMoved += (_, positions) => viewModel?.MoveNodes(positions);
    }

    /// <summary>
    /// An attached model's capabilities take precedence; otherwise the constructor's value is used,
    /// and false when both are absent.
    /// </summary>
    private bool SupportsCaptureProtection =>
        viewModel?.PlatformCapabilities.CaptureProtection ?? platformCapabilities?.CaptureProtection == true;

    /// <summary>
    /// Replaces DataContext and subscribes to the model's events; the Closed handler undoes the
    /// subscriptions and disposes the model.
    /// </summary>
    public void Attach(SystemDesignViewModel model)
    {
        viewModel = model;
        DataContext = model;
        model.GraphChanged += HandleGraphChanged;
        model.LayoutArranged += HandleLayoutArranged;
    }

    private void HandleGraphChanged(object? sender, EventArgs args)
    {
        if (viewModel is not null)
        {
            DesignCanvas.SetGraph(viewModel.Graph, viewModel.Layout);
        }
    }

    private void HandleFit(object? sender, RoutedEventArgs args)
    {
        DesignCanvas.FitToContent();
    }

    /// <summary>
    /// Refits the view after the model rearranges node positions, as the Fit button does.
    /// </summary>
    private void HandleLayoutArranged(object? sender, EventArgs args)
    {
        DesignCanvas.FitToContent();
    }

    /// <summary>
    /// Shows a modal confirmation and runs DeleteDocumentCommand only when it returns true.
    /// </summary>
    private async void HandleDeleteDocument(object? sender, RoutedEventArgs args)
    {
        if (viewModel is null)
        {
            return;
        }

        var dialog = new Window
        {
            Title = RallaLio.Desktop.Shared.Localization.UiText.Get("Удалить документ?"),
            Width = 370,
            Height = 170,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var delete = new Button
        {
            Content = RallaLio.Desktop.Shared.Localization.UiText.Get("Удалить")
        };
        var cancel = new Button
        {
            Content = RallaLio.Desktop.Shared.Localization.UiText.Get("Отмена")
        };
        var explanation = new TextBlock
        {
            Text = RallaLio.Desktop.Shared.Localization.UiText.Get(
                "Документ будет удалён с сервера.")
        };
        // The value passed to Close becomes the ShowDialog result; closing from the title bar
        // yields false.
        delete.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                explanation,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children = { cancel, delete }
                }
            }
        };
        // Protect the dialog window.
        var dialogHandle = IntPtr.Zero;
        // Local to this dialog and captured by its Opened and Closed handlers, separate from the
        // main window's state.
        var dialogPrivacyRegistered = false;
        dialog.Opened += (_, _) =>
        {
            dialogHandle = dialog.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (SupportsCaptureProtection && privacy is not null)
            {
                dialogPrivacyRegistered = privacy.RegisterWindow(dialogHandle);
            }
        };
        // Release the dialog handle after it closes.
        dialog.Closed += (_, _) =>
        {
            if (dialogPrivacyRegistered)
            {
                privacy?.UnregisterWindow(dialogHandle);
            }

            dialogPrivacyRegistered = false;
        };
        // Rebuilds every visible string when the UI language changes while the dialog is open;
        // SetLanguage raises a change with no property name.
        void HandleLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // A null or empty property name means every property changed, which covers
            // SetLanguage.
            if (args.PropertyName is null or ""
                or nameof(RallaLio.Desktop.Shared.Localization.UiText.LanguageCode))
            {
                dialog.Title = RallaLio.Desktop.Shared.Localization.UiText.Get("Удалить документ?");
                explanation.Text = RallaLio.Desktop.Shared.Localization.UiText.Get(
                    "Документ будет удалён с сервера.");
                delete.Content = RallaLio.Desktop.Shared.Localization.UiText.Get("Удалить");
                cancel.Content = RallaLio.Desktop.Shared.Localization.UiText.Get("Отмена");
            }
        }

        // Removed in finally so the language source stops referencing this dialog once it closes,
        // even if deletion throws.
        RallaLio.Desktop.Shared.Localization.UiText.Current.PropertyChanged += HandleLanguageChanged;
        try
        {
            if (await dialog.ShowDialog<bool>(this))
            {
                await viewModel.DeleteDocumentCommand.ExecuteAsync(null);
            }
        }
        finally
        {
            RallaLio.Desktop.Shared.Localization.UiText.Current.PropertyChanged -= HandleLanguageChanged;
        }
    }

    /// <summary>
    /// Cancel is set before the first await because the close decision is read when the handler
    /// returns. If the flush succeeds, Close re-enters this handler, sees allowClose and lets the
    /// window close. If it fails, the window stays open and a later close retries.
    /// </summary>
    private async void HandleClosing(object? sender, WindowClosingEventArgs args)
    {
        if (allowClose || viewModel is null)
        {
            return;
        }

        args.Cancel = true;
        if (closingInProgress)
        {
            return;
        }

        closingInProgress = true;
        try
        {
            if (await viewModel.FlushBeforeLeavingAsync())
            {
                allowClose = true;
                Close();
            }
        }
        finally
        {
            // Reset even if the flush throws, so a later close attempt can start a new flush.
            closingInProgress = false;
        }
    }

    /// <summary>
    /// Skips the pre-close flush by setting allowClose before closing.
    /// </summary>
    public void CloseForSignOut()
    {
        allowClose = true;
        Close();
    }
}
