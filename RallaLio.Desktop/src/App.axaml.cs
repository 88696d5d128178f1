using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RallaLio.Desktop.Shared.Localization;
using RallaLio.Desktop.Shared.Navigation;
using RallaLio.Desktop.Shared.Settings;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop;

/// <summary>
/// Starts the UI from the host's services. Without services (the previewer) only the XAML loads.
/// The activation coordinator is owned by Program and is not disposed here.
/// </summary>
public partial class App : global::Avalonia.Application
{
    private readonly IServiceProvider? services;
    private readonly IApplicationActivationCoordinator? activationCoordinator;
    private IMenuBarIcon? menuBarIcon;

    public App(IServiceProvider? services, IApplicationActivationCoordinator? activationCoordinator)
    {
        this.services = services;
        this.activationCoordinator = activationCoordinator;
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (services is not null && ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The language is set before any view model is built, because their field
            // initialisers already read UiText.
            var uiSettings = services.GetRequiredService<LocalUiSettingsStore>().LoadForStartup();
            UiText.Current.InitializeLanguage(uiSettings.InterfaceLanguage);

            var windows = services.GetRequiredService<IWindowCoordinator>();
            var mainWindow = windows.CreateMainWindow();
            desktop.MainWindow = mainWindow;
            var shell = services.GetRequiredService<ShellViewModel>();

            // A close requested by the system goes through the same two-step shutdown as the
            // close button, so unsaved design work can flush first.
            desktop.ShutdownRequested += (_, args) =>
            {
                args.Cancel = true;
                windows.ShutdownApplication();
            };
            desktop.Exit += (_, _) => menuBarIcon?.Dispose();

            // Links queued before this point (e.g. the launch link) are delivered at Subscribe.
            activationCoordinator?.Subscribe(link => Dispatcher.UIThread.Post(() =>
            {
                BringForward(mainWindow);
                if (!string.IsNullOrWhiteSpace(link))
                {
                    _ = shell.HandleAuthCallbackAsync(link);
                }
            }));

            if (OperatingSystem.IsMacOS() && services.GetService<IMenuBarIcon>() is { IsAvailable: true } icon)
            {
                menuBarIcon = icon;
                icon.SetLabels(UiText.Get("Показать"), UiText.Get("Закрыть"));
                icon.ShowRequested += (_, _) => Dispatcher.UIThread.Post(() => BringForward(mainWindow));
                icon.CloseRequested += (_, _) => Dispatcher.UIThread.Post(windows.ShutdownApplication);
            }

            _ = shell.RestoreSessionAsync();
            _ = shell.LoadSocialProvidersAsync();
            _ = shell.CheckForUpdatesInBackgroundAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void BringForward(Window window)
    {
        // A hidden main window stays hidden while the interview window is shown.
        if (!window.IsVisible)
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }
}
