namespace RallaLio.Application.SystemDesign;

/// <summary>
/// Reads the running generation until it ends: every second while it is watched, every five seconds
/// while hidden. After three failures in a row it stops and asks for a manual check.
/// </summary>
public sealed class SystemDesignGenerationPoller(ISystemDesignStore store) : IDisposable
{
    private const int FailuresBeforeManualCheck = 3;
    private CancellationTokenSource? polling;
    private bool visible = true;
    private int failures;

    public event EventHandler? Changed;

    public bool NeedsManualCheck { get; private set; }
    public string? ErrorMessage { get; private set; }
    public bool IsPollingSlowly => !visible;

    public async Task StartAsync(CancellationToken token = default)
    {
        Stop();
        using var source = CancellationTokenSource.CreateLinkedTokenSource(token);
        polling = source;
        try
        {
            while (store.HasActiveGeneration && !NeedsManualCheck)
            {
                await Task.Delay(visible ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(5), source.Token);
                if (!await PollAsync(source.Token)) return;
            }
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested) { }
        finally
        {
            if (ReferenceEquals(polling, source)) polling = null;
        }
    }

    /// <summary>One read now; a success clears the manual-check state and polling resumes.</summary>
    public async Task CheckNowAsync(CancellationToken token = default)
    {
        failures = 0;
        NeedsManualCheck = false;
        ErrorMessage = null;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            await store.RefreshGenerationAsync(token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Fail(exception, manual: true);
            throw;
        }
        if (polling is null && store.Generation is { IsTerminal: false }) _ = StartAsync(token);
    }

    public void Stop()
    {
        polling?.Cancel();
        polling = null;
    }

    public void SetVisible(bool value)
    {
        if (visible == value) return;
        visible = value;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>False when there is nothing left to read (the send is unconfirmed or the generation ended).</summary>
    private async Task<bool> PollAsync(CancellationToken token)
    {
        try
        {
            var generation = await store.RefreshGenerationAsync(token);
            if (failures > 0 || ErrorMessage is not null)
            {
                failures = 0;
                ErrorMessage = null;
                Changed?.Invoke(this, EventArgs.Empty);
            }
            return generation is { IsTerminal: false };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Fail(exception, manual: false);
            return !NeedsManualCheck;
        }
    }

    private void Fail(Exception exception, bool manual)
    {
        failures++;
        ErrorMessage = exception is Common.ApiException { StatusCode: 429 }
            ? "Сервер просит проверять реже. Проверьте состояние команды вручную."
            : "Не удалось получить состояние генерации.";
        NeedsManualCheck = manual || failures >= FailuresBeforeManualCheck;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => Stop();
}
