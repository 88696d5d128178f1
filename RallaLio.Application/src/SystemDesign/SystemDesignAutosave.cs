namespace RallaLio.Application.SystemDesign;

/// <summary>
/// Saves local edits of the store a moment after the last change; FlushAsync saves at once and
/// waits. A save runs on the context of the edit that scheduled it (the UI thread for the views).
/// </summary>
public sealed class SystemDesignAutosave : IDisposable
{
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(1.5);
    private readonly ISystemDesignStore store;
    private SynchronizationContext? context;
    private readonly Timer timer;
    private bool disposed;

    public SystemDesignAutosave(ISystemDesignStore store)
    {
        this.store = store;
        timer = new Timer(_ => Post(), null, Timeout.Infinite, Timeout.Infinite);
        store.Changed += HandleChanged;
    }

    public Task FlushAsync(CancellationToken token = default)
    {
        timer.Change(Timeout.Infinite, Timeout.Infinite);
        return store.SaveAsync(token);
    }

    private void HandleChanged(object? sender, EventArgs args)
    {
        // Every change while dirty restarts the wait; a conflict waits for the user instead, and a
        // failed save for the next edit (which clears its message).
        if (disposed || !store.IsDirty || store.IsSaving || store.HasConflict || store.ErrorMessage is not null) return;
        context = SynchronizationContext.Current;
        timer.Change(Delay, Timeout.InfiniteTimeSpan);
    }

    private void Post()
    {
        if (disposed) return;
        if (context is null) _ = SaveInBackgroundAsync();
        else context.Post(_ => _ = SaveInBackgroundAsync(), null);
    }

    private async Task SaveInBackgroundAsync()
    {
        if (disposed) return;
        // The store keeps the failure in ErrorMessage and the edits in the draft.
        try { await store.SaveAsync(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        store.Changed -= HandleChanged;
        timer.Dispose();
    }
}
