/*
 * Contract for navigating between login and sessions, resetting the workspace, and preparing
 * sign-out with a boolean result. It also covers activating an account and loading the workspace,
 * both cancellable and both taking a numeric owner value.
 */
namespace RallaLio.Desktop.Shared.ViewModels;

public interface IAuthenticationWorkspace
{
    void NavigateToLogin();
    void NavigateToSessions();
    void ResetWorkspace();
    Task<bool> PrepareSignOutAsync();
    Task ActivateAccountAsync(string? accountId, bool loginCompleted, long owner, CancellationToken token);
    Task<bool> LoadWorkspaceAsync(long owner, CancellationToken token);
}
