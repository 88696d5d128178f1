/*
 * Reports the level of one audio endpoint by polling an IWindowsAudioLevelSource on a periodic
 * timer, smoothing each reading with AudioInputLevelMeter and raising LevelChanged. A failed read
 * reports level 0, raises Failed with a mapped exception, and stops the session. Stop and
 * AbortStart each run at most once, through isStopped, and dispose the timer, cancellation
 * registration and source before calling release so the owning service can clear its slot.
 */
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.Windows.AudioCapture;

internal sealed class WindowsAudioInputLevelMonitorSession : IAudioInputLevelMonitorSession
{
    private readonly IWindowsAudioLevelSource levelSource;
    private readonly Action<WindowsAudioInputLevelMonitorSession> release;
    private readonly TimeSpan pollingInterval;
    private readonly Lock syncRoot = new();
    private readonly AudioInputLevelMeter levelMeter = new();
    private CancellationTokenRegistration cancellationRegistration;
    private Timer? pollingTimer;
    private int isStopped;

    public WindowsAudioInputLevelMonitorSession(
        IWindowsAudioLevelSource levelSource,
        Action<WindowsAudioInputLevelMonitorSession> release,
        TimeSpan pollingInterval)
    {
        // The same interval is used as both the first delay and the period of the timer, so it
        // must be positive.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(pollingInterval, TimeSpan.Zero);
        this.levelSource = levelSource;
        this.release = release;
        this.pollingInterval = pollingInterval;
    }

    public event EventHandler<AudioInputLevelChangedEventArgs>? LevelChanged;

    public event EventHandler<AudioInputLevelMonitoringFailedEventArgs>? Failed;

    /// <summary>
    /// Registration happens before the lock. An already-cancelled token runs Stop inside Register
    /// and sets isStopped, so the check below disposes the registration and never creates the
    /// timer.
    /// </summary>
    internal void Start(CancellationToken cancellationToken)
    {
        var registration = cancellationToken.Register(
            static state => ((WindowsAudioInputLevelMonitorSession)state!).Stop(),
            this);
        lock (syncRoot)
        {
            if (Volatile.Read(ref isStopped) != 0)
            {
                registration.Dispose();
                return;
            }

            cancellationRegistration = registration;
            pollingTimer = new Timer(
                static state => ((WindowsAudioInputLevelMonitorSession)state!).Poll(),
                this,
                pollingInterval,
                pollingInterval);
        }
    }

    internal void AbortStart(Exception startException)
    {
        if (Interlocked.Exchange(ref isStopped, 1) != 0)
        {
            return;
        }

        DisposeSafely(cancellationRegistration, startException);
        DisposeSafely(pollingTimer, startException);
        DisposeSafely(levelSource, startException);
        ExecuteSafely(() => release(this), startException);
    }

    /// <summary>
    /// Only the first call does work. Taking the lock waits for any Poll in progress, and release
    /// runs after this session's lock is released.
    /// </summary>
    public void Stop()
    {
        if (Interlocked.Exchange(ref isStopped, 1) != 0)
        {
            return;
        }

        lock (syncRoot)
        {
            try { pollingTimer?.Dispose(); } catch { }
            try { cancellationRegistration.Dispose(); } catch { }
            try { levelSource.Dispose(); } catch { }
        }

        release(this);
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The unlocked check is a cheap early exit. The check under the lock repeats it because Stop
    /// may have won in between, and the lock also serializes timer callbacks that overlap.
    /// </summary>
    internal void Poll()
    {
        if (Volatile.Read(ref isStopped) != 0)
        {
            return;
        }

        lock (syncRoot)
        {
            if (Volatile.Read(ref isStopped) != 0)
            {
                return;
            }

            try
            {
                NotifyLevel(levelMeter.Observe(levelSource.ReadLevel()));
            }
            catch (Exception exception)
            {
                // Handlers receive a final level of 0 before Failed. Both are still delivered
                // because isStopped is only set by the Stop call that follows.
                NotifyLevel(0);
                NotifyFailure(WindowsAudioCaptureService.MapException(exception));
                Stop();
            }
        }
    }

    private void NotifyFailure(AudioCaptureException exception)
    {
        var handlers = Failed;
        if (handlers is null)
        {
            return;
        }

        var eventArgs = new AudioInputLevelMonitoringFailedEventArgs(exception);
        // Handlers are invoked one at a time, so one that throws does not block the rest. The loop
        // ends early once the session stops, for example when a handler calls Stop.
        foreach (var handler in handlers.GetInvocationList())
        {
            if (Volatile.Read(ref isStopped) != 0)
            {
                break;
            }

            try
            {
                ((EventHandler<AudioInputLevelMonitoringFailedEventArgs>)handler)(this, eventArgs);
            }
            catch
            {
            }
        }
    }

    private void NotifyLevel(double level)
    {
        var handlers = LevelChanged;
        if (handlers is null)
        {
            return;
        }

        var eventArgs = new AudioInputLevelChangedEventArgs(level);
        foreach (var handler in handlers.GetInvocationList())
        {
            if (Volatile.Read(ref isStopped) != 0)
            {
                break;
            }

            try
            {
                ((EventHandler<AudioInputLevelChangedEventArgs>)handler)(this, eventArgs);
            }
            catch
            {
            }
        }
    }

    private static void DisposeSafely(IDisposable? resource, Exception startException) =>
        ExecuteSafely(() => resource?.Dispose(), startException);

    private static void ExecuteSafely(Action action, Exception startException)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            startException.Data["AudioCaptureCleanupException"] = exception;
        }
    }
}

/// <summary>
/// Keeps one smoothed level per monitor, starting at 0. A rising level is taken immediately; a
/// falling one decays as 0.75 × old + 0.25 × new, so a drop from 1.0 to silence reads 0.75, then
/// 0.5625.
/// </summary>
internal sealed class AudioInputLevelMeter
{
    private const double MeterFloorDecibels = -60;
    private const double ReleaseSmoothing = 0.75;

    private double level;

    public double Observe(double rawLevel)
    {
        var current = ToPerceptualLevel(rawLevel);
        level = current >= level
            ? current
            : (level * ReleaseSmoothing) + (current * (1 - ReleaseSmoothing));
        return level;
    }

    /// <summary>
    /// Non-finite or non-positive input gives 0. Otherwise the value is clamped to 1, converted to
    /// dB, and −60..0 dB is mapped linearly onto 0..1: raw 0.1 is −20 dB, and (−20 + 60) / 60 ≈
    /// 0.667; anything at or below 0.001 gives 0.
    /// </summary>
    private static double ToPerceptualLevel(double rawLevel)
    {
        if (!double.IsFinite(rawLevel) || rawLevel <= 0)
        {
            return 0;
        }

        var linear = Math.Clamp(rawLevel, 0, 1);
        var decibels = 20 * Math.Log10(linear);
        return Math.Clamp((decibels - MeterFloorDecibels) / -MeterFloorDecibels, 0, 1);
    }
}
