using Microsoft.Extensions.Hosting;

namespace RallaLio.Application.Analytics;

/// <summary>
/// Keeps the probe scheduler active while the app runs and offers it a probe every five minutes;
/// the scheduler itself decides whether one may start.
/// </summary>
public sealed class PerformanceProbeDriver(PerformanceProbeScheduler scheduler, TimeProvider? clock = null)
    : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        scheduler.SetActive(true);
        try
        {
            using var timer = new PeriodicTimer(Interval, clock ?? TimeProvider.System);
            do await scheduler.TickAsync().ConfigureAwait(false);
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            scheduler.SetActive(false);
        }
    }
}
