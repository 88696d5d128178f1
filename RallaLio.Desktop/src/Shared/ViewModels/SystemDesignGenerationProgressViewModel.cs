/*
 * Turns the latest design generation snapshot and the caller's flags into stage, preview and
 * elapsed-time texts for binding. Update replaces the whole state at once and announces every
 * property as changed. Both Update and SetVisible then decide whether the one-second timer runs.
 * Each tick only re-raises ElapsedText, so the seconds are recomputed from the clock each time
 * rather than counted.
 */
using Avalonia.Threading;
using RallaLio.Application.SystemDesign;
using RallaLio.Desktop.Shared.Localization;

namespace RallaLio.Desktop.Shared.ViewModels;

/// <summary>
/// Stage text of the running design generation, taken from its status and progress event, with the
/// elapsed time ticking once a second while the view is visible.
/// </summary>
public sealed class SystemDesignGenerationProgressViewModel : LocalizedObservableObject, IDisposable
{
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DesignGeneration? generation;
    private bool needsManualCheck, isPollingSlowly, visible;
    private string? error;

    public SystemDesignGenerationProgressViewModel()
    {
        timer.Tick += (_, _) => OnPropertyChanged(nameof(ElapsedText));
    }

    public bool IsActive => generation?.Status is "queued" or "running";
    public bool IsAwaitingRefresh { get; private set; }

    /// <summary>
    /// The first matching case wins: a pending automatic refresh comes before the manual-check
    /// error, and the error comes before the status text. An unknown or null status gives an empty
    /// string.
    /// </summary>
    public string StageText => IsAwaitingRefresh ? UiText.Get("Обновляем результат автоматически…")
        : needsManualCheck ? UiText.Relocalize(error ?? UiText.Get("Не удалось получить состояние генерации."))
        : generation?.Status switch
        {
            "queued" => UiText.Get("Команда в очереди…"),
            "running" when generation.Progress is { } progress => UiText.Format($"Выполняем команду: {progress.Phase}…"),
            "running" => UiText.Get("Выполняем команду…"),
            _ => ""
        };

    public string PreviewText => IsActive ? generation?.Progress?.PreviewText ?? "" : "";

    /// <summary>
    /// Seconds are measured from StartedAt, or from CreatedAt while the generation has not started
    /// yet. For example, a start 75.8 s ago shows 75, because the cast to int truncates.
    /// </summary>
    public string ElapsedText => IsActive && generation is { } current
        ? UiText.Format($"{(int)(DateTimeOffset.UtcNow - (current.StartedAt ?? current.CreatedAt)).TotalSeconds} с")
          + (isPollingSlowly ? UiText.Get(" · проверяем реже, пока окно скрыто") : "")
        : "";

    public void Update(DesignGeneration? value, bool isAwaitingRefresh, bool manualCheck, string? errorMessage, bool pollingSlowly)
    {
        generation = value;
        IsAwaitingRefresh = isAwaitingRefresh;
        needsManualCheck = manualCheck;
        error = errorMessage;
        isPollingSlowly = pollingSlowly;
        UpdateTimer();
        // An empty property name tells bindings that every property may have changed, since all
        // the derived texts read the fields set above.
        OnPropertyChanged(string.Empty);
    }

    public void SetVisible(bool value)
    {
        visible = value;
        UpdateTimer();
    }

    private void UpdateTimer()
    {
        // The clock only runs while someone can see it and a generation is still going.
        if (visible && IsActive) timer.Start();
        else timer.Stop();
    }

    public void Dispose() => timer.Stop();
}
