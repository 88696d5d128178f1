using CommunityToolkit.Mvvm.ComponentModel;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// State shared by the shell, authentication and chat view models: the busy flag, the shown error,
/// the authentication revision that owns running work, and the window lifetime token.
/// </summary>
public sealed partial class DesktopSessionContext : ObservableObject, IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    private long authenticationRevision;
    private int busyOperations;
    private long busyGeneration;
    private bool isDisposed;

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    public long AuthenticationRevision => Interlocked.Read(ref authenticationRevision);

    /// <summary>
    /// Cancelled when the context is disposed, i.e. when the window goes away.
    /// </summary>
    public CancellationToken Lifetime => lifetime.Token;

    /// <summary>
    /// Starts a new authentication revision; work captured under an older one stops applying.
    /// </summary>
    public long AdvanceAuthentication()
    {
        var revision = Interlocked.Increment(ref authenticationRevision);
        OnPropertyChanged(nameof(AuthenticationRevision));
        return revision;
    }

    public bool IsCurrentAuthentication(long revision) => revision == AuthenticationRevision;

    /// <summary>
    /// Busy operations are counted, so IsBusy stays true until the last one is disposed.
    /// </summary>
    public IDisposable BeginBusyOperation()
    {
        busyOperations++;
        IsBusy = true;
        return new BusyOperation(this, busyGeneration);
    }

    /// <summary>
    /// Clears the busy state at once; operations begun earlier no longer count when they end.
    /// </summary>
    public void InvalidateBusyOperations()
    {
        busyGeneration++;
        busyOperations = 0;
        IsBusy = false;
    }

    private void EndBusyOperation(long generation)
    {
        if (generation != busyGeneration || busyOperations == 0)
        {
            return;
        }

        busyOperations--;
        IsBusy = busyOperations > 0;
    }

    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
        // Not disposed, so Lifetime stays readable (and cancelled) afterwards.
        lifetime.Cancel();
    }

    private sealed class BusyOperation(DesktopSessionContext owner, long generation) : IDisposable
    {
        private bool ended;

        public void Dispose()
        {
            if (ended)
            {
                return;
            }

            ended = true;
            owner.EndBusyOperation(generation);
        }
    }
}
