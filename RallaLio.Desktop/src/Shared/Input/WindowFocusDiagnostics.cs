/*
 * Writes a capped number of window-focus diagnostics to a logger, and only when the environment
 * variable is exactly "1" and a logger is supplied. Native window messages are first filtered to a
 * fixed set of activation, focus, capture, size-move, pointer and mouse-button messages.
 * Focus-navigation events skip that filter. Both kinds check enablement, reserve a slot from one
 * shared counter capped at MaximumEvents, normalize their enum values, and write through
 * source-generated LoggerMessage methods. Any exception thrown while recording is caught and
 * dropped, so logging failures never reach the caller.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace RallaLio.Desktop.Shared.Input;

internal sealed partial class WindowFocusDiagnostics
{
    internal const string EnvironmentVariable = "RALLALIO_FOCUS_DIAGNOSTICS";
    internal const int MaximumEvents = 200;

    private readonly ILogger? _logger;
    private readonly bool _enabled;
    /// <summary>
    /// Events reserved so far by both record methods together. It only ever increases, so once it
    /// reaches MaximumEvents this instance stops logging for good.
    /// </summary>
    private int _reservedEvents;

    public WindowFocusDiagnostics(ILogger? logger, bool enabled)
    {
        _logger = logger;
        _enabled = enabled;
    }

    internal static WindowFocusDiagnostics FromEnvironment(ILogger? logger)
    {
        return new WindowFocusDiagnostics(
            logger,
            IsOptedIn(Environment.GetEnvironmentVariable(EnvironmentVariable)));
    }

    /// <summary>
    /// Only the exact ordinal string "1" opts in. Null, "true", "01" and " 1" all leave diagnostics
    /// off.
    /// </summary>
    internal static bool IsOptedIn(string? value)
    {
        return string.Equals(value, "1", StringComparison.Ordinal);
    }

    /// <summary>
    /// This is a cheap early exit. The volatile read can be stale under concurrency, so
    /// TryReserveEvent enforces the cap again.
    /// </summary>
    internal bool IsEnabled =>
        _enabled && _logger is not null && Volatile.Read(ref _reservedEvents) < MaximumEvents;

    internal static bool IsRelevantNativeMessage(uint message)
    {
        return message switch
        {
            0x0006 or 0x0007 or 0x0008 => true, // Activate, set focus, kill focus
            0x001C => true, // Activate app
            0x001F => true, // Cancel mode
            0x0021 => true, // Mouse activate
            0x0086 => true, // NC activate
            >= 0x00A1 and <= 0x00A9 => true, // NC left, right and middle buttons
            >= 0x00AB and <= 0x00AD => true, // NC X buttons
            >= 0x0201 and <= 0x0209 => true, // Client left, right and middle buttons
            >= 0x020B and <= 0x020D => true, // Client X buttons
            0x0215 => true, // Capture changed
            0x0231 or 0x0232 => true, // Enter or exit size move
            0x0246 or 0x0247 => true, // Pointer down or up
            0x024B => true, // Pointer activate
            _ => false
        };
    }

    internal void RecordNativeMessage(uint message, bool handled, nint result, WindowFocusSnapshot snapshot)
    {
        if (!IsEnabled || !IsRelevantNativeMessage(message))
        {
            return;
        }

        try
        {
            // Checking the Information level before reserving means a logger that filters
            // Information out uses up no slots. The log methods set SkipEnabledCheck, so they rely
            // on this check.
            if (_logger?.IsEnabled(LogLevel.Information) != true || !TryReserveEvent())
            {
                return;
            }

            // An enum value outside the known members, such as a cast integer, is logged as
            // Unavailable rather than as a raw number.
            var target = Normalize(snapshot.Target);
            // The nint result is widened to the long parameter, so it logs the same on 32- and
            // 64-bit processes.
            LogNativeMessage(
                _logger,
                message,
                handled,
                result,
                snapshot.WindowIsActive,
                snapshot.WindowIsEnabled,
                snapshot.PassiveActivationSupported,
                target,
                snapshot.NativePassiveProtectionRequested);
        }
        catch (Exception)
        {
        }
    }

    internal void RecordGettingFocus(WindowFocusNavigation navigation, bool cancelled, WindowFocusSnapshot snapshot)
    {
        if (!IsEnabled)
        {
            return;
        }

        try
        {
            if (_logger?.IsEnabled(LogLevel.Information) != true || !TryReserveEvent())
            {
                return;
            }

            // A navigation value outside the four known members is logged as Other.
            var bounded = Normalize(navigation);
            var target = Normalize(snapshot.Target);
            LogGettingFocus(
                _logger,
                bounded,
                cancelled,
                snapshot.WindowIsActive,
                snapshot.WindowIsEnabled,
                snapshot.PassiveActivationSupported,
                target,
                snapshot.NativePassiveProtectionRequested);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The loop reads the count, gives up at the cap, and otherwise tries to increment it
    /// atomically; if another thread changed the count first, it retries with the new value. For
    /// example, if two threads both read 199, one moves it to 200 and the other re-reads 200 and
    /// returns false. So no more than 200 events are ever logged.
    /// </summary>
    private bool TryReserveEvent()
    {
        while (true)
        {
            var current = Volatile.Read(ref _reservedEvents);
            if (current >= MaximumEvents)
            {
                return false;
            }

            if (Interlocked.CompareExchange(ref _reservedEvents, current + 1, current) == current)
            {
                return true;
            }
        }
    }

    private static WindowFocusTargetCategory Normalize(WindowFocusTargetCategory value)
    {
        return value is WindowFocusTargetCategory.Editable
            or WindowFocusTargetCategory.Passive
            or WindowFocusTargetCategory.Outside
            ? value
            : WindowFocusTargetCategory.Unavailable;
    }

    private static WindowFocusNavigation Normalize(WindowFocusNavigation value)
    {
        return value is WindowFocusNavigation.Unspecified
            or WindowFocusNavigation.Directional
            or WindowFocusNavigation.Tab
            or WindowFocusNavigation.Pointer
            ? value
            : WindowFocusNavigation.Other;
    }

    /// <summary>
    /// The X4 format pads the message to four hex digits, so message 6 prints as 0x0006, matching
    /// the values matched in IsRelevantNativeMessage.
    /// </summary>
    [LoggerMessage(
        EventId = 3201,
        Level = LogLevel.Information,
        SkipEnabledCheck = true,
        Message = "Window focus diagnostic: event=Native; message=0x{NativeMessage:X4}; handled={Handled}; result={Result}; active={WindowIsActive}; enabled={WindowIsEnabled}; passiveSupported={PassiveActivationSupported}; target={Target}; nativePassiveProtectionRequested={NativePassiveProtectionRequested}")]
    private static partial void LogNativeMessage(
        ILogger logger,
        uint nativeMessage,
        bool handled,
        long result,
        bool windowIsActive,
        bool windowIsEnabled,
        bool passiveActivationSupported,
        WindowFocusTargetCategory target,
        bool nativePassiveProtectionRequested);

    [LoggerMessage(
        EventId = 3202,
        Level = LogLevel.Information,
        SkipEnabledCheck = true,
        Message = "Window focus diagnostic: event=GettingFocus; navigation={Navigation}; cancelled={Cancelled}; active={WindowIsActive}; enabled={WindowIsEnabled}; passiveSupported={PassiveActivationSupported}; target={Target}; nativePassiveProtectionRequested={NativePassiveProtectionRequested}")]
    private static partial void LogGettingFocus(
        ILogger logger,
        WindowFocusNavigation navigation,
        bool cancelled,
        bool windowIsActive,
        bool windowIsEnabled,
        bool passiveActivationSupported,
        WindowFocusTargetCategory target,
        bool nativePassiveProtectionRequested);
}
