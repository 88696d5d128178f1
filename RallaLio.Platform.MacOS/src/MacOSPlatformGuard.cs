/*
 * Throws PlatformNotSupportedException whenever the current process is not running on macOS.
 */
namespace RallaLio.Platform.MacOS;

internal static class MacOSPlatformGuard
{
    public static void EnsureSupported()
    {
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("This operation requires macOS.");
        }
    }
}
