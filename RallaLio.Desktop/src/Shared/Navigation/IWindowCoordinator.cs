using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.Navigation;

public interface IWindowCoordinator
{
    global::Avalonia.Controls.Window CreateMainWindow();
    void OpenInterviewWindow();
    void CloseInterviewWindow();
    void ShutdownApplication();
    Task<ScreenRegion?> SelectScreenRegionAsync();
    Task OpenSystemDesignAsync(string sessionId) => Task.CompletedTask;
    void CloseSystemDesignForSignOut() { }
    Task<bool> PrepareSystemDesignCloseAsync() => Task.FromResult(true);
    /// <summary>
    /// By default, preparing for shutdown only asks the system design view to close, and completing
    /// it calls ShutdownApplication.
    /// </summary>
    Task<bool> PrepareApplicationShutdownAsync(CancellationToken token = default) =>
        PrepareSystemDesignCloseAsync();
    void CompleteApplicationShutdown() => ShutdownApplication();
    void CancelApplicationShutdown() { }
}
