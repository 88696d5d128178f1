using Microsoft.Extensions.Logging;

namespace RallaLio.Platform.Windows.Telemetry;

/// <summary>
/// Log messages for failed Win32 calls made by the native seams; only the call name and the Win32
/// error code are recorded.
/// </summary>
internal static partial class WindowsNativeTelemetry
{
    [LoggerMessage(EventId = 6001, Level = LogLevel.Warning, Message = "Win32 call {Operation} failed with error {ErrorCode}.")]
    public static partial void NativeCallFailed(ILogger logger, string operation, int errorCode);
}
