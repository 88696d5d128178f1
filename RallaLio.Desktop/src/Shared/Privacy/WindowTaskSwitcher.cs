using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Platform;
using RallaLio.Platform.Abstractions;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace RallaLio.Desktop.Shared.Privacy;

public static partial class WindowTaskSwitcher
{
    /// <summary>
    /// The keys are weak, so a registration does not keep its window alive and goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Registration> Registrations = new();

    public static readonly AttachedProperty<bool> ExcludeFromTaskSwitcherProperty =
        AvaloniaProperty.RegisterAttached<Window, bool>(
            "ExcludeFromTaskSwitcher", typeof(WindowTaskSwitcher));

    static WindowTaskSwitcher()
    {
        // Changes on windows that were never attached are only stored. Attach reads the current
        // value when it registers.
        ExcludeFromTaskSwitcherProperty.Changed.AddClassHandler<Window>(
            (window, change) =>
            {
                if (Registrations.TryGetValue(window, out var registration))
                {
                    registration.Apply(change.GetNewValue<bool>());
                }
            });
    }

    public static bool GetExcludeFromTaskSwitcher(Window window) =>
        window.GetValue(ExcludeFromTaskSwitcherProperty);

    public static void SetExcludeFromTaskSwitcher(Window window, bool value) =>
        window.SetValue(ExcludeFromTaskSwitcherProperty, value);

    internal static void Attach(
        Window window,
        IWindowTaskSwitcherService service,
        IWindowActivationService? activationService = null,
        ILogger? logger = null)
    {
        // Either service alone is enough. On other platforms nothing is registered, so later
        // property changes have no effect.
        if ((service is null && activationService is null) || !OperatingSystem.IsWindows())
        {
            return;
        }
        // ConditionalWeakTable.Add throws on an existing key. Detach removes the old entry and its
        // style callback before the new one is added.
        if (Registrations.TryGetValue(window, out var existing))
        {
            existing.Detach();
        }

        var registration = new Registration(window, service, activationService, logger);
        Registrations.Add(window, registration);
        registration.Apply(GetExcludeFromTaskSwitcher(window));
    }

    internal static void SetPassiveActivation(Window window, bool passive)
    {
        if (Registrations.TryGetValue(window, out var registration))
        {
            registration.SetPassiveActivation(passive);
        }
    }

    /// <summary>
    /// The body is generated from the LoggerMessage attribute.
    /// </summary>
    [LoggerMessage(EventId = 3203, Level = LogLevel.Warning,
        Message = "Window policy could not be applied: policy={Policy}; nativeError={ErrorCode}; requested={Requested}")]
    private static partial void LogPolicyFailure(ILogger logger, string policy, int errorCode, bool requested);

    internal sealed class Registration
    {
        private readonly Window window;
        private readonly IWindowTaskSwitcherService? service;
        private readonly IWindowActivationService? activationService;
        private readonly ILogger? logger;
        private readonly Func<IntPtr> resolveHandle;
        private readonly Win32Properties.CustomWindowStylesCallback callback;
        private bool attached;
        private bool exclude;
        private bool passive;
        private bool ownsPassivePolicy;
        private bool detached;
        private bool applyingNativePolicies;
        private bool reapplyQueued;
        private int failuresLogged;

        internal Registration(
            Window window,
            IWindowTaskSwitcherService? service,
            IWindowActivationService? activationService,
            ILogger? logger = null,
            Func<IntPtr>? resolveHandle = null)
        {
            this.window = window;
            this.service = service;
            this.activationService = activationService;
            this.logger = logger;
            // The handle resolver can be replaced. By default it reads the HWND from the window.
            this.resolveHandle = resolveHandle ?? ResolveWindowHandle;
            callback = ConfigureStyles;
            // Closing the window detaches the registration automatically, and Detach unsubscribes
            // this handler.
            window.Closed += HandleClosed;
        }

        public void Apply(bool exclude)
        {
            if (detached)
            {
                return;
            }
            this.exclude = exclude;
            ApplyPolicies();
        }

        public void SetPassiveActivation(bool passive)
        {
            // A passive=false request that arrives before any true request is ignored, so default
            // activation styles are left untouched. Once ownership is taken it is never given up,
            // and later false values are applied actively.
            if (detached || activationService is null || (!ownsPassivePolicy && !passive))
            {
                return;
            }
            ownsPassivePolicy = true;
            this.passive = passive;
            ApplyPolicies();
        }

        internal (uint Style, uint ExtendedStyle) ConfigureStyles(uint style, uint extendedStyle)
        {
            if (detached)
            {
                return (style, extendedStyle);
            }

            // Exclusion is applied first, then the passive-activation change is made on top of its
            // result.
            var styles = (style, extendedStyle);
            if (exclude && service is not null)
            {
                styles = service.ExcludeFromTaskSwitcher(styles.Item1, styles.Item2);
            }
            if (ownsPassivePolicy && activationService is not null)
            {
                styles = activationService.ConfigurePassiveActivationStyle(
                    styles.Item1, styles.Item2, passive);
            }
            return styles;
        }

        private void ApplyPolicies(bool allowRetry = true)
        {
            if (detached)
            {
                return;
            }

            // && binds tighter than ||, so this reads (exclude && service is not null) || passive.
            var needsStyleCallback = exclude && service is not null || passive;
            // The callback is added or removed only on a transition, so it is never registered
            // twice.
            if (attached != needsStyleCallback)
            {
                if (needsStyleCallback)
                {
                    Win32Properties.AddWindowStylesCallback(window, callback);
                }
                else
                {
                    Win32Properties.RemoveWindowStylesCallback(window, callback);
                }
                attached = needsStyleCallback;
            }

            // A zero handle (no native window, or not Win32) skips native application, leaving
            // only the style callback.
            ApplyNativePolicies(resolveHandle(), allowRetry);
        }

        private IntPtr ResolveWindowHandle()
        {
            var platformHandle = window.TryGetPlatformHandle();
            return OperatingSystem.IsWindows() &&
                platformHandle?.HandleDescriptor == "HWND" ? platformHandle.Handle : IntPtr.Zero;
        }

        internal void ApplyNativePolicies(IntPtr handle, bool allowRetry = true)
        {
            // applyingNativePolicies drops re-entrant calls made from inside the service calls.
            // The snapshot comparison below catches any state those calls changed.
            if (detached || handle == IntPtr.Zero || applyingNativePolicies)
            {
                return;
            }
            // Apply and observe independently; one rejected SetWindowLong must
            // not strand the opposite policy in an unknown/default state.
            var requestedPassive = passive;
            var requestedTaskSwitcher = exclude;
            var requestedPassiveOwnership = ownsPassivePolicy;
            var failed = false;
            applyingNativePolicies = true;
            try
            {
                try
                {
                    if (requestedPassiveOwnership)
                    {
                        activationService?.ApplyPassiveActivation(handle, requestedPassive);
                    }
                }
                catch (Win32Exception exception)
                {
                    failed = true;
                    RecordFailure("passive-activation", exception.NativeErrorCode, requestedPassive);
                }
                // Detach may have run during the first call. If so, the task-switcher call is
                // skipped.
                if (!detached)
                {
                    try
                    {
                        service?.ApplyExclusion(handle, requestedTaskSwitcher,
                            window.ShowInTaskbar);
                    }
                    catch (Win32Exception exception)
                    {
                        failed = true;
                        RecordFailure("task-switcher", exception.NativeErrorCode,
                            requestedTaskSwitcher);
                    }
                }
            }
            finally
            {
                applyingNativePolicies = false;
            }

            // A failure queues one retry, and that retry runs with allowRetry false so a
            // persistent failure is not retried endlessly. A state change during the pass always
            // queues a reapply, because what was applied may already be stale.
            if ((allowRetry && failed) || requestedPassive != passive ||
                requestedTaskSwitcher != exclude ||
                requestedPassiveOwnership != ownsPassivePolicy)
            {
                QueueReapply();
            }
        }

        private void QueueReapply()
        {
            if (detached || reapplyQueued)
            {
                return;
            }
            // Several requests are coalesced into one Background post. The flag is cleared before
            // reapplying so that pass can queue another.
            reapplyQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                reapplyQueued = false;
                if (!detached)
                {
                    ApplyPolicies(allowRetry: false);
                }
            }, DispatcherPriority.Background);
        }

        private void RecordFailure(string policy, int errorCode, bool requested)
        {
            // At most 8 failures are logged over the life of a registration.
            if (logger is null || failuresLogged >= 8)
            {
                return;
            }
            failuresLogged++;
            try
            {
                LogPolicyFailure(logger, policy, errorCode, requested);
            }
            catch (Exception)
            {
                // Logging must not turn a best-effort window policy into a crash.
            }
        }

        public void Detach()
        {
            if (detached)
            {
                return;
            }
            // The flag is set first, so callbacks and queued reapplies that arrive during teardown
            // do nothing.
            detached = true;
            if (attached)
            {
                Win32Properties.RemoveWindowStylesCallback(window, callback);
            }
            attached = false;
            window.Closed -= HandleClosed;
            // Once removed, property changes and SetPassiveActivation no longer reach this
            // registration, and Attach can add a new one.
            Registrations.Remove(window);
        }

        private void HandleClosed(object? sender, EventArgs eventArgs)
        {
            Detach();
        }
    }
}
