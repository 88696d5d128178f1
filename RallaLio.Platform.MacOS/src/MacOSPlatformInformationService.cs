/*
 * Reports the operating system as the fixed string "macos" and maps the process architecture to a
 * short name.
 */
using System.Runtime.InteropServices;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Platform.MacOS;

internal sealed class MacOSPlatformInformationService : IPlatformInformationService
{
    public string OperatingSystem => "macos";

    public string Architecture => GetArchitecture(RuntimeInformation.ProcessArchitecture);

    /// <summary>
    /// Arm64 gives "arm64" and X64 gives "x64". Any other value, such as X86, gives "unknown". The
    /// enum members are fully qualified because, inside this class, the simple name Architecture
    /// binds to the string property.
    /// </summary>
    internal static string GetArchitecture(Architecture architecture)
    {
        return architecture switch
        {
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            _ => "unknown"
        };
    }
}
