using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RallaLio.Application.SystemDesign;
using RallaLio.Desktop.Shared.Navigation;
using RallaLio.Desktop.Shared.Settings;
using RallaLio.Desktop.Shared.ViewModels;
using RallaLio.Desktop.Views;

namespace RallaLio.Desktop;

public static class PresentationServiceCollectionExtensions
{
    /// <summary>
    /// The shell view model is one object for every window; windows and the design workspace are
    /// made anew each time they open, because a closed window cannot be shown again.
    /// </summary>
    public static IServiceCollection AddRallaLioPresentation(this IServiceCollection services)
    {
        // One design store is shared by the shell, the chat and the design window.
        services.TryAddSingleton<ISystemDesignStore, SystemDesignStore>();
        return services
            .AddSingleton<IWindowCoordinator, WindowCoordinator>()
            .AddSingleton(_ => new LocalUiSettingsStore())
            .AddSingleton<ILocalFileInteraction, StorageProviderLocalFileInteraction>()
            .AddSingleton<IMenuBarIcon, TrayMenuBarIcon>()
            .AddSingleton<SettingsViewModel>()
            .AddSingleton<ShellViewModel>()
            .AddTransient<ShellView>()
            .AddTransient<MainWindow>()
            .AddTransient<InterviewWindow>()
            .AddTransient<SystemDesignWindow>()
            .AddTransient<SystemDesignViewModel>();
    }
}
